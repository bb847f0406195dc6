/*
 * Exercises the payment workspace of ObbeLioApi against the in-process ObbeLioServer stub. Each
 * test signs in through Harness, moves the stub's clock or settles money itself with SendPayment
 * and PayCollection, and reads balances back through DalnomexWorkspaceAsync. A payment runs
 * through review, then a command under a caller-chosen operation id, then settlement or
 * cancellation. The tests check how Available, Reserved and Pending move at each of those steps.
 * Salary payments draw only on locked payroll payslips, which the Locked helper produces through
 * the payroll write actions before any salary review.
 */
using ObbeLio.Core;
using ObbeLio.Stubs;

namespace ObbeLio.Core.Tests;

/// <summary>Dalnomex Pay as the app's ReviewMoney and NativeCommands.SendMoney/CheckMoney call it.</summary>
public class MoneyTests
{
    /// <summary>Prepares June's payslips and locks each, as the payroll home's "Prepare payroll" and "Lock payslip" forms send them.</summary>
    private static async Task Locked(ObbeLioApi api)
    {
        // The month is read first because the prepare body echoes its period, its eligible
        // employee ids and its current run revision.
        var month = await api.PayrollWorkspaceAsync("2025-06", "", 1, default);
        // At most the first 500 eligible ids are sent. Expense claims are included; attendance and
        // approved time logs are not.
        await api.PayrollWriteAsync("prepare-month", new { period = month.Period, employee_ids = month.EligibleEmployeeIds.Take(500).ToArray(), revision = month.RunRevision,
            include_expense_claims = true, use_attendance = false, include_approved_time_logs = false }, Guid.NewGuid(), default);
        // The workspace is read again after preparing so that the new payslips are listed. Each
        // payslip is then locked by its own write under a fresh operation id.
        foreach (var slip in (await api.PayrollWorkspaceAsync("2025-06", "", 1, default)).Payslips)
            await api.PayrollWriteAsync("payslip-state", new { payslip_ids = new[] { slip.Id }, status = "locked", revision = true, paid = false, paid_at = "2025-06-25", paid_reference = "" }, Guid.NewGuid(), default);
    }

    [Fact]
    public async Task A_salary_payment_pays_the_locked_payslips_of_payroll_and_marks_them_paid()
    {
        // The stub's clock starts in the evening, so adding six hours later crosses midnight. The
        // settled payslips then read as paid on the next calendar day, not the payment day.
        var server = new ObbeLioServer { Now = new DateTimeOffset(2025, 6, 25, 20, 0, 0, TimeSpan.Zero) };
        var (api, _) = await Harness.SignedIn(server);
        // Before anything is locked the payable list is empty, so only locked payslips are offered
        // for a salary payment.
        Assert.Empty((await api.DalnomexWorkspaceAsync(default)).Payslips);
        await Locked(api);
        var workspace = await api.DalnomexWorkspaceAsync(default);
        // These are the conditions a salary review needs: prepare permission, ready pricing and a
        // salary wallet that is not frozen.
        Assert.True(workspace.Permissions.Prepare && workspace.Salary is { PricingReady: true, Frozen: false });
        // The two locked payslips come back with nets of 12000 and 15000, which sum to the 27000
        // net the review reports.
        Assert.Equal([("Chanda Mwale", "2025-06", 12000m), ("Mutale Zulu", "2025-06", 15000m)], workspace.Payslips.Select(p => (p.Name, p.Period, p.Net)));
        var slips = workspace.Payslips.Select(p => p.Id).Order().ToList();

        // ConfirmSalaryPaymentAsync with every payslip chosen.
        var review = await api.DalnomexReviewAsync(new DalnomexReviewRequest("salary", null, null, null, null, slips, null), default);
        // The 27000 net plus a fee of 5 gives the 27005 total, and that total is what is reserved
        // and later settled.
        Assert.Equal((27000m, 5m, 27005m), (review.Net, review.Fee, review.Total));
        // Each chosen payslip becomes one review item with its own destination string, in the
        // order listed here.
        Assert.Equal(["Airtel · 0971234501", "MTN · 0961234502"], review.Items.Select(i => i.Destination));

        // The caller picks the operation id. The command sends it as the Idempotency-Key header,
        // which the next assertion reads from the stub's last recorded request.
        var operation = Guid.NewGuid();
        var receipt = await api.DalnomexCommandAsync(review.Quote, true, server.PaymentPassword, operation, default);
        Assert.Equal(operation.ToString(), server.Requests.Last().Headers["Idempotency-Key"]);
        // Nothing has left the account yet, so the app keeps its pending marker.
        Assert.Equal((false, "PENDING"), (receipt.Confirmed, receipt.State));
        // Polling the operation by its id keeps reporting it unconfirmed until the stub sends it.
        Assert.False((await api.DalnomexOperationAsync(operation, default)).Confirmed);
        // The unsent payment is held back from the salary money.
        var held = (await api.DalnomexWorkspaceAsync(default)).Salary;
        // Available drops at once by the full 27005 total, starting from a balance of 48000, and
        // the same amount is held in Reserved.
        Assert.Equal((48000m - 27005m, 27005m), (held.Available, held.Reserved));

        // Dalnomex Pay sends it after midnight.
        server.Now = server.Now.AddHours(6);
        // SendPayment settles the operation inside the stub. The clock was moved first so that the
        // settlement carries the later time.
        server.SendPayment(operation);
        var sent = await api.DalnomexOperationAsync(operation, default);
        // A salary payment settles as kind batch, and the operation's id then opens the batch
        // detail.
        Assert.Equal((true, "SETTLED", "batch"), (sent.Confirmed, sent.State, sent.Kind));
        var batch = await api.DalnomexBatchAsync(sent.Id, default);
        Assert.Equal(review.Total, batch.Total);
        Assert.All(batch.Items, item => Assert.Equal("SETTLED", item.State));
        var after = await api.DalnomexWorkspaceAsync(default);
        // The batch keeps the day it was created, while the payslips checked below carry the
        // settlement day.
        Assert.Equal((batch.Reference, "2025-06-25"), (Assert.Single(after.Batches).Reference, after.Batches[0].CreatedAt));
        // Payslips that have been paid leave the payable list.
        Assert.Empty(after.Payslips);
        // Settlement releases the reservation without lowering Available a second time. Available
        // stays at 48000 − 27005 = 20995 and Reserved returns to 0.
        Assert.Equal((48000m - 27005m, 0m), (after.Salary.Available, after.Salary.Reserved));
        // Each payslip of the payroll month now reads paid, dated on the day the payment settled.
        Assert.All((await api.PayrollWorkspaceAsync("2025-06", "", 1, default)).Payslips, p => Assert.Equal(("paid", "2025-06-26"), (p.Status, p.PaidOn)));
    }

    [Fact]
    public async Task A_wrong_payment_password_is_refused_and_an_unsent_payment_is_cancelled()
    {
        var server = new ObbeLioServer();
        var (api, _) = await Harness.SignedIn(server);
        await Locked(api);
        // A withdrawal review takes an amount, a destination network, a number and a name.
        var review = await api.DalnomexReviewAsync(new DalnomexReviewRequest("withdraw", 1500m, "MTN MoMo", "0961234567", "Ada Banda"), default);

        // A wrong payment password fails with status 422 and code invalid_payment_password, and no
        // withdrawal is recorded.
        var refused = await Assert.ThrowsAsync<ApiException>(() => api.DalnomexCommandAsync(review.Quote, true, "guess", Guid.NewGuid(), default));
        Assert.Equal((422, "invalid_payment_password"), (refused.StatusCode, refused.Code));
        Assert.Empty((await api.DalnomexWorkspaceAsync(default)).Withdrawals);

        var operation = Guid.NewGuid();
        // After the refused attempt the same quote still works with the right password. It comes
        // back unconfirmed because nothing has been sent yet.
        Assert.False((await api.DalnomexCommandAsync(review.Quote, true, server.PaymentPassword, operation, default)).Confirmed);
        // Cancelling an operation that has not been sent is confirmed at once, with state
        // CANCELLED.
        var cancelled = await api.DalnomexCancelUnsentAsync(operation, default);
        Assert.Equal((true, "CANCELLED"), (cancelled.Confirmed, cancelled.State));
        var workspace = await api.DalnomexWorkspaceAsync(default);
        Assert.Equal("CANCELLED", Assert.Single(workspace.Withdrawals).State);
        // The cancelled withdrawal leaves the retail wallet at its full 12500, with nothing
        // reserved.
        Assert.Equal((12500m, 0m), (workspace.Retail.Available, workspace.Retail.Reserved));
        // The stub refuses to send a cancelled operation, so a cancelled payment can never settle
        // later.
        Assert.Throws<InvalidOperationException>(() => server.SendPayment(operation));

        // A salary payment cancelled unsent gives its payslips back.
        var salary = await api.DalnomexReviewAsync(new DalnomexReviewRequest("salary", Slips: workspace.Payslips.Select(p => p.Id).ToList()), default);
        var paying = Guid.NewGuid();
        await api.DalnomexCommandAsync(salary.Quote, true, server.PaymentPassword, paying, default);
        // While the salary payment is pending, its payslips are out of the payable list.
        Assert.Empty((await api.DalnomexWorkspaceAsync(default)).Payslips);
        await api.DalnomexCancelUnsentAsync(paying, default);
        var after = await api.DalnomexWorkspaceAsync(default);
        // After the cancel, the payslip count and the salary Available balance match their values
        // from before the payment, so the reservation has been undone.
        Assert.Equal((workspace.Payslips.Count, workspace.Salary.Available), (after.Payslips.Count, after.Salary.Available));
    }

    [Fact]
    public async Task A_funding_waits_for_the_payer_and_a_withdrawal_waits_for_its_approval()
    {
        var server = new ObbeLioServer();
        var (api, _) = await Harness.SignedIn(server);
        // As MoveMoneyAsync asks: funding never pays at once; a withdrawal does only for an approver.
        var fund = await api.DalnomexReviewAsync(new DalnomexReviewRequest("fund", 20000m, "Airtel Money", "0971234567", "Ada Banda"), default);
        // Funding carries no fee, so its total equals the 20000 asked for.
        Assert.Equal((20000m, 0m), (fund.Total, fund.Fee));
        var funding = Guid.NewGuid();
        // Passing false as the second argument asks not to pay at once. Funding then comes back
        // unconfirmed, with kind funding, until the payer pays.
        var added = await api.DalnomexCommandAsync(fund.Quote, false, server.PaymentPassword, funding, default);
        Assert.Equal((false, "funding"), (added.Confirmed, added.Kind));

        var withdraw = await api.DalnomexReviewAsync(new DalnomexReviewRequest("withdraw", 800m, "MTN MoMo", "0961234567", "Ada Banda"), default);
        var requested = await api.DalnomexCommandAsync(withdraw.Quote, false, server.PaymentPassword, Guid.NewGuid(), default);
        // A withdrawal sent without paying at once is confirmed as a request and waits in state
        // AWAITING_APPROVAL.
        Assert.Equal((true, "AWAITING_APPROVAL"), (requested.Confirmed, requested.State));
        var workspace = await api.DalnomexWorkspaceAsync(default);
        Assert.Equal((20000m, "PENDING"), (Assert.Single(workspace.Funding).Amount, workspace.Funding[0].State));
        var waiting = Assert.Single(workspace.Withdrawals);
        Assert.Equal(withdraw.Total, waiting.Total);
        // Funding still waiting shows in the salary wallet's Pending, not its Available. The
        // waiting withdrawal already reserves its whole total in the retail wallet.
        Assert.Equal((20000m, withdraw.Total), (workspace.Salary.Pending, workspace.Retail.Reserved));
        // Ada asked for it, so she may not approve it.
        Assert.False(waiting.CanApprove);
        // When the requester asks to review the withdrawal by id with type WITHDRAWAL, the call
        // fails with code not_approvable.
        Assert.Equal("not_approvable", (await Assert.ThrowsAsync<ApiException>(() => api.DalnomexReviewAsync(new DalnomexReviewRequest("WITHDRAWAL", Id: waiting.Id), default))).Code);

        // Ben Phiri may: the workspace's Review button asks for the withdrawal by its id.
        var (ben, _) = await Harness.SignedIn(server, 8);
        // A second user signed into the same stub sees the withdrawal as approvable.
        Assert.True(Assert.Single((await ben.DalnomexWorkspaceAsync(default)).Withdrawals).CanApprove);
        var approval = await ben.DalnomexReviewAsync(new DalnomexReviewRequest("WITHDRAWAL", Id: waiting.Id), default);
        Assert.Equal(waiting.Total, approval.Total);
        var approved = Guid.NewGuid();
        // The approval runs under its own operation id, and that id, not the request's, is the one
        // the stub is told to send.
        await ben.DalnomexCommandAsync(approval.Quote, false, server.PaymentPassword, approved, default);
        server.SendPayment(approved);
        // Funding settles only when the stub sends its operation id.
        server.SendPayment(funding);
        workspace = await api.DalnomexWorkspaceAsync(default);
        Assert.Equal(("SETTLED", "SETTLED"), (workspace.Withdrawals[0].State, workspace.Funding[0].State));
        // Settled movements change the balances.
        Assert.Equal((48000m + 20000m, 12500m - withdraw.Total), (workspace.Salary.Available, workspace.Retail.Available));
        // Once sent, the funding operation reads as confirmed.
        Assert.True((await api.DalnomexOperationAsync(funding, default)).Confirmed);
    }

    [Fact]
    public async Task A_till_collection_raises_the_retail_wallet_and_a_withdrawal_beyond_it_is_refused()
    {
        var server = new ObbeLioServer();
        var (api, _) = await Harness.SignedIn(server);
        // The till sequence used here is: open a shift, quote a basket, then begin a collection
        // for that quote.
        await api.OpenRetailShiftAsync(1, 200m, default);
        RetailLine[] basket = [new(101, 2)];
        var quote = await api.QuoteRetailAsync(basket, default);
        var collection = Guid.NewGuid();
        // The collection starts under its own operation id; the customer has not paid yet.
        await api.BeginRetailCollectionAsync(new(quote.Quote, basket, null, "", "0971234567"), collection, default);
        var retail = (await api.DalnomexWorkspaceAsync(default)).Retail;
        // An unpaid collection counts in retail Pending and leaves Available at 12500.
        Assert.Equal((12500m, quote.Total), (retail.Available, retail.Pending));

        // As MoveMoneyAsync sends a withdrawal of 12,500.00, paid at once by a company admin: with its fee it is more than the wallet holds.
        var withdraw = new DalnomexReviewRequest("withdraw", 12500m, "Airtel Money", "0971234567", "Ada Banda");
        // Pending money does not count, so 12500 plus its fee exceeds the 12500 available. The
        // refusal carries status 422 and a message, with no code checked.
        var refused = await Assert.ThrowsAsync<ApiException>(async () => await api.DalnomexCommandAsync((await api.DalnomexReviewAsync(withdraw, default)).Quote, true, server.PaymentPassword, Guid.NewGuid(), default));
        Assert.Equal((422, "The available balance does not cover this payment and its fees."), (refused.StatusCode, refused.Message));
        Assert.Empty((await api.DalnomexWorkspaceAsync(default)).Withdrawals);

        // PayCollection marks the customer's payment as received, which moves the quoted total
        // from Pending into Available.
        server.PayCollection(collection);
        retail = (await api.DalnomexWorkspaceAsync(default)).Retail;
        Assert.Equal((12500m + quote.Total, 0m), (retail.Available, retail.Pending));
        // The same request is reviewed again for a fresh quote, and this time the command passes.
        var receipt = await api.DalnomexCommandAsync((await api.DalnomexReviewAsync(withdraw, default)).Quote, true, server.PaymentPassword, Guid.NewGuid(), default);
        Assert.Equal("PENDING", receipt.State);
        // Available is 12500 + quote.Total − 12500 − 2.50. The fee on this withdrawal is therefore
        // 2.50, and the whole total leaves Available while the payment is pending.
        Assert.Equal(quote.Total - 2.50m, (await api.DalnomexWorkspaceAsync(default)).Retail.Available);
    }
}
