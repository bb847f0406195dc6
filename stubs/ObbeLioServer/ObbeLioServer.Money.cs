// STAND-IN (part of the ObbeLio server stand-in): Dalnomex Pay, the company's money. It prices a
// request as a quote, takes a confirmed quote with the payment password as a command under its
// operation id, and keeps the resulting batches, fundings and withdrawals. It moves no money: a
// payment stays unsent until the test's own call (SendPayment) sends it, and an unsent one can be
// cancelled. Salaries pay the payroll's locked payslips, which are marked paid when their payment is
// sent. The wallet balances follow the settled movements, with unsent payments reserved; the till's
// Dalnomex Pay collections come into the retail wallet. A payment beyond the available balance is
// refused, and a request waits for someone other than its requester to approve it.
using ObbeLio.Core;

namespace ObbeLio.Stubs;

public sealed partial class ObbeLioServer
{
    private sealed record Quote(string Action, long? Id, IReadOnlyList<(long Id, DalnomexReviewItem Item)> Items, DalnomexReviewRequest Request);
    private sealed record Operation(string Action, string Kind, long Id, string Reference, bool Payment);

    /// <summary>The company's payment password, which every money command must carry.</summary>
    public string PaymentPassword { get; set; } = "kwacha-2468";
    /// <summary>The fee Dalnomex Pay charges per payment sent out.</summary>
    public decimal TransferFee { get; set; } = 2.50m;

    /// <summary>What the salary and retail wallets held before any movement here.</summary>
    private readonly (decimal Salary, decimal Retail) openingMoney = (48000m, 12500m);
    /// <summary>The mobile-money number each employee's salary is paid to, by employee id.</summary>
    private readonly Dictionary<long, string> mobileMoney = new() { [1] = "Airtel · 0971234501", [2] = "MTN · 0961234502", [3] = "Zamtel · 0951234503", [51] = "Airtel · 0971234551" };
    /// <summary>Who asked for each withdrawal and salary payment, and on what date, by id.</summary>
    private readonly Dictionary<long, (long By, string On)> requested = [];
    private readonly Dictionary<string, Quote> quotes = [];
    private readonly Dictionary<Guid, Operation> operations = [];
    private readonly List<DalnomexBatch> batches = [];
    private readonly List<DalnomexFunding> fundings = [];
    private readonly List<DalnomexWithdrawal> withdrawals = [];

    /// <summary>What Dalnomex Pay does on its own: the unsent payment of this operation is sent.</summary>
    public void SendPayment(Guid operation)
    {
        lock (gate)
        {
            if (!operations.TryGetValue(operation, out var op) || State(op) != "PENDING") throw new InvalidOperationException("No unsent payment has this operation.");
            SetState(op, "SETTLED");
        }
    }

    /// <summary>A wallet from its settled movements; money on its way out is reserved, money on its way in pending.</summary>
    private static DalnomexBalance Wallet(decimal opening, IEnumerable<(decimal Amount, string State)> movements)
    {
        var all = movements.ToList();
        var reserved = -all.Where(m => m.Amount < 0 && m.State is "PENDING" or "AWAITING_APPROVAL").Sum(m => m.Amount);
        return new(opening + all.Where(m => m.State == "SETTLED").Sum(m => m.Amount) - reserved, reserved, all.Where(m => m.Amount > 0 && m.State == "PENDING").Sum(m => m.Amount), false, true);
    }

    private DalnomexBalance SalaryWallet => Wallet(openingMoney.Salary, fundings.Select(f => (f.Amount, f.State)).Concat(batches.Select(b => (-b.Total, b.State))));
    /// <summary>The retail wallet: withdrawals go out, and the till's collections come in once the customer has paid.</summary>
    private DalnomexBalance RetailWallet => Wallet(openingMoney.Retail, withdrawals.Select(w => (-w.Total, w.State))
        .Concat(collections.Values.Select(c => (c.Total, c.Status == "pending" ? "PENDING" : "SETTLED"))));

    /// <summary>Every user here holds the workspace's approval permissions; the Core's rule keeps a request from its own requester.</summary>
    private bool Approvable(Call call, long id, string state) =>
        PaymentPolicy.CanApprove(requested[id].By, call.Session!.User.Id, true, state == "AWAITING_APPROVAL" ? "requested" : state);

    /// <summary>The payroll's locked payslips that no standing salary payment holds.</summary>
    private List<(DalnomexSlip Slip, string Destination)> UnpaidSlips => slips.Where(s => s.Status == "locked" && !batches.Any(b => b.State != "CANCELLED" && b.Items.Any(i => i.Id == s.Id)))
        .Select(s => (new DalnomexSlip(s.Id, EmployeeName(s.EmployeeId), s.Period, s.Net), mobileMoney.GetValueOrDefault(s.EmployeeId, ""))).ToList();

    [Route("GET", "dalnomex-pay")]
    private DalnomexWorkspace MoneyWorkspace(Call call) => new(true, "APPROVED", new(true, true, true, true, true, true),
        SalaryWallet, RetailWallet,
        fundings.AsEnumerable().Reverse().ToList(),
        batches.AsEnumerable().Reverse().Select(b => new DalnomexBatchSummary(b.Id, b.Reference, requested[b.Id].On)).ToList(),
        withdrawals.AsEnumerable().Reverse().Select(w => w with { CanApprove = Approvable(call, w.Id, w.State) }).ToList(),
        UnpaidSlips.Select(s => s.Slip).ToList(), "", "");

    [Route("POST", "dalnomex-pay/quote")]
    private DalnomexReview PriceMoney(Call call)
    {
        var request = call.Read<DalnomexReviewRequest>();
        DalnomexReviewItem transfer(decimal fee) => request.Amount is > 0 && !string.IsNullOrWhiteSpace(request.Network) && !string.IsNullOrWhiteSpace(request.Phone)
            ? new(request.AccountName ?? "", request.Amount.Value, fee, request.Network + " · " + request.Phone)
            : throw new Fail(422, "validation_failed", "Enter an amount, a network and a mobile-money number.");
        IReadOnlyList<(long, DalnomexReviewItem)> items = request.Action switch
        {
            "fund" => [(0, transfer(0m))],
            "withdraw" => [(0, transfer(TransferFee))],
            "salary" => request.Slips is { Count: > 0 } slips && slips.All(id => UnpaidSlips.Any(s => s.Slip.Id == id))
                ? UnpaidSlips.Where(s => slips.Contains(s.Slip.Id)).Select(s => (s.Slip.Id, new DalnomexReviewItem(s.Slip.Name, s.Slip.Net, TransferFee, s.Destination))).ToList()
                : throw new Fail(422, "validation_failed", "Choose payslips that are ready for payment."),
            "WITHDRAWAL" => withdrawals.SingleOrDefault(w => w.Id == request.Id && Approvable(call, w.Id, w.State)) is { } w
                ? [(w.Id, new DalnomexReviewItem(w.AccountName, w.Net, w.Fee, w.Destination))] : throw new Fail(422, "not_approvable", "This withdrawal cannot be approved."),
            "BATCH" => batches.SingleOrDefault(b => b.Id == request.Id && Approvable(call, b.Id, b.State)) is { } batch
                ? batch.Items.Select(i => (i.Id, new DalnomexReviewItem(i.Name, i.Net, i.Fee, i.Destination))).ToList() : throw new Fail(422, "not_approvable", "This salary payment cannot be approved."),
            _ => throw new Fail(422, "validation_failed", "Unknown money action.")
        };
        var quote = "q-" + NextId();
        quotes[quote] = new(request.Action, request.Id, items, request);
        var net = items.Sum(i => i.Item2.Net);
        var fee = items.Sum(i => i.Item2.Fee);
        return new(request.Action, quote, net, fee, net + fee, items.Select(i => i.Item2).ToList());
    }

    [Route("POST", "dalnomex-pay/commands")]
    private DalnomexReceipt MoneyCommand(Call call)
    {
        if (!Guid.TryParse(call.Message.Headers.TryGetValues("Idempotency-Key", out var keys) ? keys.First() : "", out var operation))
            throw new Fail(422, "validation_failed", "A money command needs its operation id.");
        if (!call.Body.TryGetProperty("confirm", out var confirm) || !confirm.GetBoolean()) throw new Fail(422, "validation_failed", "Confirm the reviewed amounts.");
        if (!quotes.TryGetValue(call.Text("quote"), out var quote)) throw new Fail(422, "quote_expired", "Review the payment again.");
        if (call.Text("payment_password") != PaymentPassword) throw new Fail(422, "invalid_payment_password", "The payment password is not correct.");
        if (quote.Action is "withdraw" or "salary" && quote.Items.Sum(i => i.Item.Net + i.Item.Fee) > (quote.Action == "salary" ? SalaryWallet : RetailWallet).Available)
            throw new Fail(422, "insufficient_funds", "The available balance does not cover this payment and its fees.");
        // A quote is used once; a wrong password leaves it for another try.
        quotes.Remove(call.Text("quote"));
        var payNow = call.Body.TryGetProperty("pay_now", out var now) && now.GetBoolean();
        var id = NextId();
        var net = quote.Items.Sum(i => i.Item.Net);
        var fee = quote.Items.Sum(i => i.Item.Fee);
        var r = quote.Request;
        Operation op;
        switch (quote.Action)
        {
            case "fund":
                // Money comes in from the payer's phone, which the stand-in leaves unpaid.
                fundings.Add(new(id, "FND-" + id, net, "PENDING", Now.ToString("yyyy-MM-dd")));
                op = new(quote.Action, "funding", id, "FND-" + id, true);
                break;
            case "withdraw":
                withdrawals.Add(new(id, "WDR-" + id, payNow ? "PENDING" : "AWAITING_APPROVAL", 1, "", net, fee, net + fee, r.Network + " · " + r.Phone, r.AccountName ?? "", false));
                requested[id] = (call.Session!.User.Id, Now.ToString("yyyy-MM-dd"));
                op = new(quote.Action, "withdrawal", id, "WDR-" + id, payNow);
                break;
            case "salary":
                var state = payNow ? "PENDING" : "AWAITING_APPROVAL";
                batches.Add(new(id, 0, "PAY-" + id, state, 1, "", net, fee, net + fee,
                    quote.Items.Select(i => new DalnomexPaymentItem(i.Id, i.Item.Name, i.Item.Net, i.Item.Fee, i.Item.Destination, state)).ToList(), false));
                requested[id] = (call.Session!.User.Id, Now.ToString("yyyy-MM-dd"));
                op = new(quote.Action, "batch", id, "PAY-" + id, payNow);
                break;
            default:
                // An approval sends the withdrawal or batch that was waiting for it, if this user may still approve it.
                var kind = quote.Action == "BATCH" ? "batch" : "withdrawal";
                var reference = kind == "batch" ? batches.Single(b => b.Id == quote.Id).Reference : withdrawals.Single(w => w.Id == quote.Id).Reference;
                op = new(quote.Action, kind, quote.Id!.Value, reference, true);
                if (!Approvable(call, op.Id, State(op))) throw new Fail(422, "not_approvable", "This request cannot be approved.");
                break;
        }
        operations[operation] = op;
        if (op.Payment) SetState(op, "PENDING");
        return Receipt(op);
    }

    [Route("GET", "dalnomex-pay/operation/{operation}")]
    private DalnomexReceipt MoneyOperation(Call call) =>
        Guid.TryParse(call.Value("operation"), out var id) && operations.TryGetValue(id, out var op) ? Receipt(op) : throw new Fail(404, "not_found", "Dalnomex Pay has no request with this operation.");

    [Route("POST", "dalnomex-pay/operation/{operation}/cancel-unsent")]
    private DalnomexReceipt CancelUnsentMoney(Call call)
    {
        // An operation the server never took has nothing to send, so the cancellation is final.
        if (!Guid.TryParse(call.Value("operation"), out var id) || !operations.TryGetValue(id, out var op)) return new(true, null, null, 0, null, "CANCELLED", "Nothing was sent.");
        if (State(op) == "PENDING") SetState(op, op.Action is "WITHDRAWAL" or "BATCH" ? "AWAITING_APPROVAL" : "CANCELLED");
        return Receipt(op);
    }

    [Route("GET", "dalnomex-pay/batches/{id}")]
    private DalnomexBatch MoneyBatch(Call call) => batches.SingleOrDefault(b => b.Id == call.Id("id")) is { } b
        ? b with { CanApprove = Approvable(call, b.Id, b.State) } : throw new Fail(404, "not_found", "No such salary payment.");

    private string State(Operation op) => op.Kind switch
    {
        "funding" => fundings.Single(f => f.Id == op.Id).State,
        "withdrawal" => withdrawals.Single(w => w.Id == op.Id).State,
        _ => batches.Single(b => b.Id == op.Id).State
    };

    private void SetState(Operation op, string state)
    {
        if (op.Kind == "funding") fundings[fundings.FindIndex(f => f.Id == op.Id)] = fundings.Single(f => f.Id == op.Id) with { State = state };
        else if (op.Kind == "withdrawal") { var i = withdrawals.FindIndex(w => w.Id == op.Id); withdrawals[i] = withdrawals[i] with { State = state }; }
        else { var i = batches.FindIndex(b => b.Id == op.Id); batches[i] = batches[i] with { State = state, Items = batches[i].Items.Select(x => x with { State = state }).ToList() }; }
        // A sent salary payment pays its payslips on the day it is sent.
        if (op.Kind == "batch" && state == "SETTLED")
            foreach (var item in batches.Single(b => b.Id == op.Id).Items) { var slip = FindSlip(item.Id); slips[slips.IndexOf(slip)] = slip with { Status = "paid", Revision = slip.Revision + 1, PaidOn = Now.ToString("yyyy-MM-dd") }; }
    }

    /// <summary>A payment still waiting to be sent is not final; anything else is.</summary>
    private DalnomexReceipt Receipt(Operation op)
    {
        var state = State(op);
        var message = state switch
        {
            "PENDING" => "Dalnomex Pay has the request and has not sent it yet.",
            "SETTLED" => "Dalnomex Pay has sent the payment.",
            "CANCELLED" => "The payment was cancelled before it was sent.",
            _ => "The request is waiting for approval."
        };
        return new(!op.Payment || state != "PENDING", op.Action, op.Kind, op.Id, op.Reference, state, message);
    }
}
