// STAND-IN (part of the ObbeLio server stand-in): point of sale. Products and their barcodes, the
// cashier's shift, server-side quotes, checkouts recorded as sales (with receipts as a small PDF),
// returns and cash movements, the phone scanner, Dalnomex Pay collections, retail settings, the
// customers' accounts and the catalogue editor with its uploads; the till, the editor and the stock
// module share one product list. A collection stays unpaid until the test itself pays it with
// PayCollection, as the customer would on their phone; Scan stands for the phone scanning a code.
using System.Globalization;
using System.Text;
using System.Text.Json;
using ObbeLio.Core;

namespace ObbeLio.Stubs;

public sealed partial class ObbeLioServer
{
    private const int TaxBasisPoints = 1600;

    private sealed class Sale
    {
        public required long Id;
        public required string Reference, Method, CompletedAt, Customer, Cashier, Till;
        public required BasketTotals Totals;
        public required decimal Paid, Change;
        public required List<RetailSaleItem> Items;
        public required List<RetailSalePayment> Payments;
        public List<RetailReturnRow> Returns = [];
        public string Note = "";
        public string Revision => $"{Id}-{Returns.Count}";
        public string Status => Returns.Count == 0 ? "completed" : Items.All(i => i.QuantityRefunded >= i.Quantity) ? "refunded" : "partly_refunded";
        public RetailSaleReceipt Receipt => new(Id, Reference, "completed", Totals.Total, Change, Payments.FirstOrDefault()?.Reference ?? "");
    }

    private sealed class Collection
    {
        public required Guid Operation;
        public required string Intent;
        public required RetailCollectionRequest Request;
        public required decimal Total;
        public required List<RetailCollectionItem> Items;
        public string Status = "pending";
        public Sale? Sale;
    }

    private sealed class Scanner
    {
        public required string Id;
        public required long Shift;
        public bool Active = true;
        public List<string> Codes = [];
    }

    private readonly List<ProductRow> products =
    [
        new(101, "Maize meal 25kg", "MM-25", "6001234500011", 189.50m, 40, "Groceries", "v1"),
        new(102, "Cooking oil 2L", "OIL-2", "6001234500028", 64.99m, 25, "Groceries", "v1"),
        new(103, "Phone repair", "SRV-REP", "", 150.00m, null, "Services", "v1"),
        new(104, "Sugar 2kg", "SUG-2", "6001234500035", 42.00m, 12, "Groceries", "v1", ["6001234500042"]),
        new(105, "Sugar 2kg promotion pack", "SUG-2P", "6001234500059", 40.00m, 6, "Groceries", "v1", ["6001234500042"])
    ];
    private readonly List<CatalogueCategory> categories = [new(1, "Groceries"), new(2, "Services")];
    private readonly List<RetailTill> tills = [new(1, "Front till", "T1", true), new(2, "Back till", "T2", true)];
    private readonly List<RetailCustomer> customers = [new(501, "Mwila Stores", "Mwila Stores Ltd")];
    private readonly List<RetailBarcode> barcodes = [];
    private RetailSettings retailSettings = new("s1", "ZMW", "Africa/Lusaka", 5, false, false, "Thank you for shopping with us.");
    private readonly Dictionary<string, (IReadOnlyList<RetailLine> Lines, BasketTotals Totals)> retailQuotes = [];
    private readonly List<Sale> sales = [];
    private readonly Dictionary<Guid, Sale?> checkouts = [];
    private readonly Dictionary<Guid, Collection> collections = [];
    private readonly Dictionary<string, Scanner> scanners = [];
    private readonly Dictionary<Guid, RetailTaskReceipt?> tasks = [];
    private readonly Dictionary<Guid, RetailAdminReceipt?> adminActions = [];
    /// <summary>The editor's own details of products on the list (type, unit, taxes, photos…), by product id.</summary>
    private readonly Dictionary<long, CatalogueProduct> catalogue = [];
    private readonly Dictionary<string, CatalogueUpload> catalogueUploads = [];
    private readonly Dictionary<Guid, CatalogueSaved?> productSaves = [];
    private RetailShiftSummary? shift;

    /// <summary>The customer pays the Dalnomex Pay request on their phone.</summary>
    public void PayCollection(Guid operation) { lock (gate) collections[operation].Status = "paid"; }

    /// <summary>The paired phone scans a code.</summary>
    public void Scan(string session, string barcode) { lock (gate) scanners[session].Codes.Add(barcode); }

    private static Guid RetailOperationId(Call call) =>
        call.Message.Headers.TryGetValues("Idempotency-Key", out var keys) && Guid.TryParse(keys.First(), out var key)
            ? key : throw new Fail(422, "validation_failed", "An Idempotency-Key is required.");

    private static decimal Number(JsonElement value) => value.ValueKind == JsonValueKind.Number ? value.GetDecimal()
        : decimal.TryParse(value.GetString(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var n) ? n
        : throw new Fail(422, "validation_failed", "Enter a valid amount.");

    private static JsonElement Field(JsonElement values, string name) =>
        values.ValueKind == JsonValueKind.Object && values.TryGetProperty(name, out var v) ? v : throw new Fail(422, "validation_failed", $"The {name} field is required.");

    private ProductRow Product(long id) => products.FirstOrDefault(p => p.Id == id) ?? throw new Fail(422, "validation_failed", "A product is no longer sold.");

    private static string Png => "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==";

    /// <summary>The till's products as workspace records, for the stock module's list, lookups and connected work.</summary>
    private List<StoredRecord> ProductRecords() =>
        products.Select(p => new StoredRecord { Id = p.Id, Values = new() { ["name"] = J(p.Name), ["sku"] = J(p.Sku), ["price"] = J(p.Price), ["stock"] = J(p.Stock) } }).ToList();

    /// <summary>A customer's account as a record: what the customer owes from sales on credit, less refunds to that credit.</summary>
    [Route("GET", "workspaces/customers/{id}")]
    private ResourceDetail CustomerAccount(Call call)
    {
        var c = customers.FirstOrDefault(x => x.Id == call.Id("id")) ?? throw new Fail(404, "not_found", "No such record.");
        var balance = sales.Where(s => s.Customer == c.Name).Sum(s => s.Payments.Where(p => p.Method == "customer_credit").Sum(p => p.Amount)
            - s.Returns.Where(r => r.Method == "customer_credit").Sum(r => r.Total));
        return new(new("customers", "Customers", "Customer", "sales", new(false, false, false, false), [new("name", "Name"), new("account_balance", "Balance", "money")],
            [new("name", "Name"), new("company_name", "Company"), new("account_balance", "Balance", "money", Editable: false)]),
            new(c.Id, c.Name, "r1", new() { ["name"] = J(c.Name), ["company_name"] = J(c.CompanyName), ["account_balance"] = J(balance) }));
    }

    // Products and quotes.

    [Route("GET", "products")]
    private PageResult<ProductRow> Products(Call call)
    {
        var search = call.Q("search").Trim();
        var category = long.TryParse(call.Q("category_id"), out var c) ? categories.FirstOrDefault(x => x.Id == c)?.Name : null;
        var rows = products.Where(p => (category is null || p.Category == category) && (search.Length == 0
            || p.Name.Contains(search, StringComparison.OrdinalIgnoreCase) || p.Sku.Contains(search, StringComparison.OrdinalIgnoreCase)
            || p.Barcode == search || p.Barcodes?.Contains(search) == true)).ToList();
        return new(rows.Skip((call.Page - 1) * 200).Take(200).ToList(), call.Page, 200, rows.Count, categories);
    }

    private (IReadOnlyList<RetailLine> Lines, BasketTotals Totals, List<BasketLine> Basket) Price(IReadOnlyList<RetailLine> lines)
    {
        if (lines.Count == 0) throw new Fail(422, "validation_failed", "Add an item to the basket.");
        var basket = lines.Select(l => { var p = Product(l.ProductId); return new BasketLine(p.Id, p.Name, p.Sku, p.Price, l.Quantity, l.DiscountBasisPoints, p.Version); }).ToList();
        try { return (lines, Money.Calculate(basket, TaxBasisPoints), basket); }
        catch (ArgumentException error) { throw new Fail(422, "validation_failed", error.Message); }
    }

    [Route("POST", "retail/quote")]
    private RetailQuote RetailQuote(Call call)
    {
        var (lines, totals, basket) = Price(Field(call.Body, "lines").Deserialize<RetailLine[]>(ApiJson.Options)!);
        var token = "q-" + NextId();
        retailQuotes[token] = (lines, totals);
        // Selling more than a product has in stock needs a manager, unless the settings allow sales below zero stock.
        var low = retailSettings.AllowNegativeStock ? null : basket.GroupBy(l => l.ProductId).Select(g => (Product: Product(g.Key), Quantity: g.Sum(l => l.Quantity)))
            .FirstOrDefault(x => x.Product.Stock < x.Quantity).Product;
        return low is null ? new(token, totals.Subtotal, totals.Discount, totals.Tax, totals.Total)
            : new(token, totals.Subtotal, totals.Discount, totals.Tax, totals.Total, "manager_required", $"{low.Name} has {low.Stock:0.###} in stock. Selling below zero stock needs a manager's approval.");
    }

    /// <summary>The quote the request names, refused when the basket changed since it was given.</summary>
    private BasketTotals Quoted(string token, IReadOnlyList<RetailLine> lines) =>
        retailQuotes.TryGetValue(token, out var quote) && quote.Lines.SequenceEqual(lines) ? quote.Totals
            : throw new Fail(409, "quote_changed", "The basket changed. Review the payment again.");

    // The workspace and the shift.

    [Route("GET", "retail")]
    private RetailWorkspace Retail(Call call) =>
        new(shift is null ? null! : new RetailShift(shift.Id, shift.Reference, shift.OpenedAt, shift.OpeningCash),
            tills.Where(t => t.Active).Select(t => new RetailTerminal(t.Id, t.Name)).ToList(), customers, true);

    [Route("POST", "retail/shift")]
    private PayrollReceipt OpenShift(Call call)
    {
        if (shift is not null) throw new Fail(409, "shift_open", "A shift is already open on this account.");
        var till = tills.FirstOrDefault(t => t.Id == (long)Number(Field(call.Body, "terminal")) && t.Active) ?? throw new Fail(422, "validation_failed", "Choose a till.");
        var opening = Number(Field(call.Body, "opening_cash"));
        if (opening < 0) throw new Fail(422, "validation_failed", "Enter a valid opening cash amount.");
        var id = NextId();
        shift = new(id, $"{till.Code}-S{id}", "open", till.Id, Now.ToString("O"), opening, 0, 0, 0, 0, opening, null, null);
        return new("Shift opened.", true);
    }

    [Route("GET", "retail/shift/current")]
    private RetailShiftWorkspace CurrentShift(Call call) => new(shift!, Can("pos.shifts"), Can("pos.manage"), Can("pos.checkout"));

    private RetailShiftSummary OpenShift() => shift ?? throw new Fail(409, "shift_closed", "Open a shift first.");

    private void Cash(decimal sales = 0, decimal refunds = 0, decimal cashIn = 0, decimal cashOut = 0)
    {
        var s = OpenShift();
        shift = s with { CashSales = s.CashSales + sales, CashRefunds = s.CashRefunds + refunds, CashIn = s.CashIn + cashIn, CashOut = s.CashOut + cashOut,
            ExpectedCash = s.ExpectedCash + sales - refunds + cashIn - cashOut };
    }

    // Checkout, sales and receipts.

    private Sale Record(Call call, List<BasketLine> basket, BasketTotals totals, string method, decimal paid, string customer, IReadOnlyList<RetailSalePayment> payments)
    {
        var id = NextId();
        var items = basket.Select((l, i) => { var t = Money.Calculate([l], TaxBasisPoints); return new RetailSaleItem(id * 10 + i, l.ProductId, l.Name, l.Sku, l.Quantity, 0, l.UnitPrice, t.Discount, t.Tax, t.Total); }).ToList();
        var sale = new Sale { Id = id, Reference = $"S{id}", Method = method, CompletedAt = Now.ToString("O"), Customer = customer, Totals = totals,
            Cashier = call.Session!.User.Name, Till = tills.FirstOrDefault(t => t.Id == shift?.TerminalId)?.Name ?? "", Paid = paid, Change = paid - totals.Total, Items = items, Payments = payments.ToList() };
        sales.Add(sale);
        foreach (var line in basket)
        {
            var i = products.FindIndex(p => p.Id == line.ProductId);
            if (products[i].Stock is { } stock) products[i] = products[i] with { Stock = stock - line.Quantity };
        }
        return sale;
    }

    [Route("POST", "retail/checkout")]
    private RetailSaleReceipt Checkout(Call call)
    {
        var operation = RetailOperationId(call);
        if (checkouts.ContainsKey(operation)) throw new Fail(409, "operation_closed", "This sale was already settled.");
        var request = call.Read<RetailCheckoutRequest>();
        OpenShift();
        var totals = Quoted(request.Quote, request.Lines);
        var (_, _, basket) = Price(request.Lines);
        var payments = request.Payments?.ToList() ?? [new RetailPayment(request.Method, totals.Total, request.Method == "cash" ? request.Tendered : null)];
        if (payments.Sum(p => p.Amount) != totals.Total) throw new Fail(422, "validation_failed", "The payments must add up to the sale total.");
        if (payments.Any(p => p.Method == "cash" && (p.TenderedAmount ?? p.Amount) < p.Amount)) throw new Fail(422, "validation_failed", "Cash received is less than the amount due.");
        if (payments.Any(p => p.Method is "card" or "bank_transfer" && string.IsNullOrWhiteSpace(p.Reference))) throw new Fail(422, "validation_failed", "Enter the confirmed transaction reference.");
        if (payments.Any(p => p.Method == "customer_credit") && customers.All(c => c.Id != request.CustomerId)) throw new Fail(422, "validation_failed", "Choose a customer for customer credit.");
        var cash = payments.Where(p => p.Method == "cash").ToList();
        var paid = totals.Total + cash.Sum(p => (p.TenderedAmount ?? p.Amount) - p.Amount);
        var sale = Record(call, basket, totals, payments.Count > 1 ? "split" : payments[0].Method, paid, customers.FirstOrDefault(c => c.Id == request.CustomerId)?.Name ?? "Walk-in customer",
            payments.Select(p => new RetailSalePayment(p.Method, p.Amount, p.TenderedAmount, p.Method == "cash" ? (p.TenderedAmount ?? p.Amount) - p.Amount : 0, p.Reference, "completed")).ToList());
        sale.Note = request.Note;
        checkouts[operation] = sale;
        Cash(sales: cash.Sum(p => p.Amount));
        return sale.Receipt;
    }

    [Route("GET", "retail/operation/{operation}")]
    private RetailOperation CheckoutOperation(Call call) =>
        Guid.TryParse(call.Value("operation"), out var op) && checkouts.TryGetValue(op, out var sale) ? new(true, sale?.Receipt, sale is null) : new(false, null);

    /// <summary>Cancelling an unsent checkout closes its operation, so a late copy is refused.</summary>
    [Route("POST", "retail/operation/{operation}")]
    private RetailOperation CancelCheckout(Call call)
    {
        var op = Guid.Parse(call.Value("operation"));
        if (!checkouts.TryGetValue(op, out var sale)) checkouts[op] = null;
        return new(true, sale?.Receipt, sale is null);
    }

    private Sale FindSale(Call call) => sales.FirstOrDefault(s => s.Id == call.Id("id")) ?? throw new Fail(404, "not_found", "No such sale.");

    [Route("GET", "retail/sales")]
    private PageResult<RetailSaleRow> Sales(Call call)
    {
        var search = call.Q("search").Trim();
        DateTimeOffset? from = DateTimeOffset.TryParse(call.Q("from"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var f) ? f : null;
        DateTimeOffset? to = DateTimeOffset.TryParse(call.Q("to"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : null;
        var rows = sales.Where(s => (search.Length == 0 || s.Reference.Contains(search, StringComparison.OrdinalIgnoreCase) || s.Customer.Contains(search, StringComparison.OrdinalIgnoreCase)
                || s.Cashier.Contains(search, StringComparison.OrdinalIgnoreCase) || s.Payments.Any(p => p.Reference?.Contains(search, StringComparison.OrdinalIgnoreCase) == true))
                && (from is null || DateTimeOffset.Parse(s.CompletedAt, CultureInfo.InvariantCulture) >= from) && (to is null || DateTimeOffset.Parse(s.CompletedAt, CultureInfo.InvariantCulture) <= to))
            .OrderByDescending(s => s.Id).ToList();
        return new(rows.Skip((call.Page - 1) * 20).Take(20).Select(s => new RetailSaleRow(s.Id, s.Reference, s.CompletedAt, s.Totals.Total, "ZMW",
            s.Status, s.Customer)).ToList(), call.Page, 20, rows.Count);
    }

    [Route("GET", "retail/sales/{id}")]
    private RetailSaleDetail SaleDetail(Call call)
    {
        var s = FindSale(call);
        return new(s.Id, s.Reference, s.Status, "ZMW", s.CompletedAt, s.Customer, s.Cashier,
            s.Till, s.Totals.Subtotal, -s.Totals.Discount, s.Totals.Tax, s.Totals.Total, s.Paid, s.Change, s.Note, s.Items, s.Payments, s.Returns,
            s.Items.Any(i => i.Quantity > i.QuantityRefunded));
    }

    /// <summary>A one-page PDF naming the sale and its total.</summary>
    [Route("GET", "retail/sales/{id}/receipt")]
    private RetailReceiptFile Receipt(Call call)
    {
        var s = FindSale(call);
        var text = $"BT /F1 12 Tf 40 780 Td (Receipt {s.Reference} - Total ZMW {s.Totals.Total:0.00}) Tj ET";
        var pdf = "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n" +
            "3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 595 842]/Contents 4 0 R/Resources<</Font<</F1 5 0 R>>>>>>endobj\n" +
            $"4 0 obj<</Length {text.Length}>>stream\n{text}\nendstream endobj\n5 0 obj<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n";
        return new($"receipt-{s.Reference}.pdf", "application/pdf", Convert.ToBase64String(Encoding.ASCII.GetBytes(pdf)));
    }

    // Returns and till commands.

    /// <summary>The refund for the returned quantities, each line's share of its paid total.</summary>
    private RetailReturnPreview ReturnFor(Sale sale, JsonElement values)
    {
        var lines = Field(values, "items").Deserialize<RetailReturnLine[]>(ApiJson.Options)!;
        if (lines.Length == 0) throw new Fail(422, "validation_failed", "Choose at least one quantity to return.");
        var items = lines.Select(l =>
        {
            var item = sale.Items.FirstOrDefault(i => i.Id == l.SaleItemId) ?? throw new Fail(422, "validation_failed", "That item is not on this sale.");
            if (l.Quantity <= 0 || l.Quantity > item.Quantity - item.QuantityRefunded) throw new Fail(422, "validation_failed", "Return no more than the remaining quantity.");
            return (item, line: new RetailReturnPreviewLine(item.Id, item.Name, l.Quantity, decimal.Round(item.Total * l.Quantity / item.Quantity, 2, MidpointRounding.AwayFromZero)));
        }).ToList();
        var total = items.Sum(x => x.line.Total);
        var tax = items.Sum(x => decimal.Round(x.item.Tax * x.line.Quantity / x.item.Quantity, 2, MidpointRounding.AwayFromZero));
        return new(sale.Id, sale.Revision, total - tax, tax, total, items.Select(x => x.line).ToList());
    }

    [Route("POST", "retail/sales/{id}/return-preview")]
    private RetailReturnPreview ReturnPreview(Call call) => ReturnFor(FindSale(call), call.Body);

    [Route("POST", "retail/commands")]
    private RetailTaskReceipt Command(Call call)
    {
        var operation = RetailOperationId(call);
        if (tasks.ContainsKey(operation)) throw new Fail(409, "operation_closed", "This action was already settled.");
        var request = call.Read<RetailTaskRequest>();
        var values = Field(call.Body, "values");
        RetailTaskReceipt receipt;
        if (request.Kind == "return")
        {
            var sale = sales.FirstOrDefault(s => s.Id == request.SaleId) ?? throw new Fail(404, "not_found", "No such sale.");
            var preview = ReturnFor(sale, values);
            if (Field(values, "revision").GetString() != sale.Revision || Number(Field(values, "expected_total")) != preview.Total)
                throw new Fail(409, "sale_changed", "The sale changed since the preview. Review the return again.");
            var method = Field(values, "refund_method").GetString() ?? "cash";
            // A cash refund is drawn from the open shift, checked before the sale changes.
            if (method == "cash") OpenShift();
            var restocked = Field(values, "items").Deserialize<RetailReturnLine[]>(ApiJson.Options)!.Where(l => l.Restock).Select(l => l.SaleItemId).ToHashSet();
            foreach (var line in preview.Items)
            {
                var i = sale.Items.FindIndex(x => x.Id == line.SaleItemId);
                sale.Items[i] = sale.Items[i] with { QuantityRefunded = sale.Items[i].QuantityRefunded + line.Quantity };
                // A restocked line's quantity goes back into its product's stock.
                var p = products.FindIndex(x => x.Id == sale.Items[i].ProductId);
                if (restocked.Contains(line.SaleItemId) && p >= 0 && products[p].Stock is { } stock) products[p] = products[p] with { Stock = stock + line.Quantity };
            }
            var id = NextId();
            sale.Returns.Add(new(id, $"R{id}", preview.Total, method, values.TryGetProperty("refund_reference", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString()! : "",
                "completed", Field(values, "reason").GetString() ?? "", Now.ToString("O")));
            if (method == "cash") Cash(refunds: preview.Total);
            receipt = new(id, "return", $"R{id}", "Return recorded.", sale.Id, preview.Total);
        }
        else
        {
            var s = OpenShift();
            if (s.Id != request.ShiftId) throw new Fail(409, "shift_changed", "This shift is no longer open.");
            var amount = Number(Field(values, "amount"));
            if (amount < 0 || (amount == 0 && request.Kind != "close")) throw new Fail(422, "validation_failed", "Enter a valid amount.");
            switch (request.Kind)
            {
                case "cash_in": Cash(cashIn: amount); break;
                case "cash_out": Cash(cashOut: amount); break;
                case "close": shift = null; break;
                default: throw new Fail(422, "validation_failed", "Unknown till action.");
            }
            receipt = new(NextId(), request.Kind, s.Reference, request.Kind == "close" ? $"Shift closed · variance {amount - s.ExpectedCash:0.00}" : "Cash movement recorded.", s.Id);
        }
        tasks[operation] = receipt;
        return receipt;
    }

    [Route("GET", "retail/tasks/{operation}")]
    private RetailTaskOperation TaskOperation(Call call) =>
        tasks.TryGetValue(Guid.Parse(call.Value("operation")), out var receipt) ? new(true, receipt is null, receipt) : new(false, false, null);

    [Route("POST", "retail/tasks/{operation}/cancel")]
    private RetailTaskOperation CancelTask(Call call)
    {
        var op = Guid.Parse(call.Value("operation"));
        if (!tasks.TryGetValue(op, out var receipt)) tasks[op] = null;
        return new(true, receipt is null, receipt);
    }

    // Phone scanner.

    [Route("POST", "retail/scanner")]
    private RetailScannerPair Pair(Call call)
    {
        var shiftId = (long)Number(Field(call.Body, "shift_id"));
        if (shift?.Id != shiftId) throw new Fail(409, "shift_closed", "Open a shift first.");
        var current = scanners.Values.FirstOrDefault(s => s.Shift == shiftId && s.Active);
        var reused = current is not null && !(Field(call.Body, "replace").ValueKind == JsonValueKind.True);
        if (!reused)
        {
            if (current is not null) current.Active = false;
            current = new Scanner { Id = "scan-" + NextId(), Shift = shiftId };
            scanners[current.Id] = current;
        }
        return new(current!.Id, current.Codes.Count, $"https://pairing.example/s/{current.Id}", Png, reused, Now.AddHours(12).ToString("O"));
    }

    [Route("GET", "retail/scanner")]
    private RetailScannerState ScannerState(Call call) =>
        scanners.Values.FirstOrDefault(s => s.Shift.ToString(CultureInfo.InvariantCulture) == call.Q("shift_id") && s.Active) is { } s
            ? new(true, s.Id, s.Codes.Count, Now.AddHours(12).ToString("O")) : new(false);

    [Route("GET", "retail/scanner/{session}/events")]
    private RetailScanEvents ScanEvents(Call call)
    {
        var s = scanners.GetValueOrDefault(call.Value("session")) ?? throw new Fail(404, "not_found", "No such scanner.");
        if (!s.Active) throw new Fail(410, "scanner_closed", "The phone was disconnected.");
        var after = long.TryParse(call.Q("after"), out var a) ? a : 0;
        return new(true, s.Codes.Count, s.Codes.Select((code, i) => new RetailScanEvent(i + 1, code)).Where(e => e.Sequence > after).ToList());
    }

    [Route("POST", "retail/scanner/{session}/close")]
    private object CloseScanner(Call call)
    {
        if (scanners.GetValueOrDefault(call.Value("session")) is { } s) s.Active = false;
        return new { closed = true };
    }

    // Dalnomex Pay collections.

    private RetailCollection View(Collection c) =>
        new(c.Operation, c.Intent, c.Status, c.Total, "ZMW", $"https://checkout.example/pay/{c.Intent}", Png, false, c.Sale?.Receipt, c.Items);

    private Collection FindCollection(Call call) =>
        collections.GetValueOrDefault(Guid.Parse(call.Value("operation"))) ?? throw new Fail(404, "not_found", "No such payment request.");

    [Route("POST", "retail/collections")]
    private RetailCollection BeginCollection(Call call)
    {
        var operation = RetailOperationId(call);
        var request = call.Read<RetailCollectionRequest>();
        OpenShift();
        if (string.IsNullOrWhiteSpace(request.Phone)) throw new Fail(422, "validation_failed", "Enter the customer's mobile number.");
        var totals = Quoted(request.Quote, request.Lines);
        var (_, _, basket) = Price(request.Lines);
        // Each line carries its share of the total; the last absorbs the rounding so they add up.
        var items = basket.Select(l => new RetailCollectionItem(l.ProductId, l.Name, l.Quantity, Money.Calculate([l], TaxBasisPoints).Total)).ToList();
        items[^1] = items[^1] with { Total = items[^1].Total + totals.Total - items.Sum(i => i.Total) };
        var collection = new Collection { Operation = operation, Intent = "pi_" + NextId(), Request = request, Total = totals.Total, Items = items };
        collections[operation] = collection;
        return View(collection);
    }

    [Route("GET", "retail/collections/{operation}")]
    private RetailCollection CollectionState(Call call) => View(FindCollection(call));

    [Route("POST", "retail/collections/{operation}/recover")]
    private RetailCollection RecoverCollection(Call call) => View(FindCollection(call));

    [Route("POST", "retail/collections/{operation}/complete")]
    private RetailSaleReceipt CompleteCollection(Call call)
    {
        var c = FindCollection(call);
        if (c.Sale is not null) return c.Sale.Receipt;
        if (c.Status != "paid") throw new Fail(409, "payment_pending", "The customer has not paid yet.");
        var (_, totals, basket) = Price(c.Request.Lines);
        c.Sale = Record(call, basket, totals, "melopay", totals.Total, customers.FirstOrDefault(x => x.Id == c.Request.CustomerId)?.Name ?? "Walk-in customer",
            [new RetailSalePayment("melopay", totals.Total, null, 0, c.Intent, "completed")]);
        c.Status = "consumed";
        return c.Sale.Receipt;
    }

    // Retail settings.

    [Route("GET", "retail/settings")]
    private RetailAdministration RetailAdministration(Call call)
    {
        var search = call.Q("search").Trim();
        var rows = barcodes.Where(b => search.Length == 0 || b.Barcode.Contains(search, StringComparison.OrdinalIgnoreCase) || b.Product.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
        return new(retailSettings, tills, new PageResult<RetailBarcode>(rows.Skip((call.Page - 1) * 20).Take(20).ToList(), call.Page, 20, rows.Count));
    }

    [Route("POST", "retail/settings/actions")]
    private RetailAdminReceipt RetailAdminAction(Call call)
    {
        var operation = RetailOperationId(call);
        if (adminActions.ContainsKey(operation)) throw new Fail(409, "operation_closed", "This action was already settled.");
        var request = call.Read<RetailAdminRequest>();
        var values = Field(call.Body, "values");
        string Text(string name) => Field(values, name).GetString()?.Trim() is { Length: > 0 } text ? text : throw new Fail(422, "validation_failed", $"Enter the {name.Replace('_', ' ')}.");
        RetailAdminReceipt receipt;
        switch (request.Kind)
        {
            case "settings":
                if (Text("revision") != retailSettings.Revision) throw new Fail(409, "settings_changed", "Someone saved these settings first.");
                var next = int.Parse(retailSettings.Revision[1..], CultureInfo.InvariantCulture) + 1;
                retailSettings = retailSettings with { Revision = "s" + next, DefaultLowStockThreshold = Number(Field(values, "default_low_stock_threshold")),
                    AllowNegativeStock = Field(values, "allow_negative_stock").GetBoolean(), ZraAutoSubmit = Field(values, "zra_auto_submit").GetBoolean(), ReceiptFooter = Text("receipt_footer") };
                receipt = new("settings", next, "Retail settings saved.");
                break;
            case "create-terminal":
                var till = new RetailTill(NextId(), Text("name"), Text("code"), true);
                if (tills.Any(t => t.Code == till.Code)) throw new Fail(422, "validation_failed", "That till code is in use.");
                tills.Add(till);
                receipt = new("create-terminal", till.Id, $"{till.Name} added.");
                break;
            case "link-barcode":
                var product = Product(request.Id);
                var code = Text("barcode");
                if (products.Any(p => p.Barcode == code || p.Barcodes?.Contains(code) == true)) throw new Fail(422, "validation_failed", "That barcode is already linked.");
                var barcode = new RetailBarcode(NextId(), product.Id, product.Name, code, Text("symbology"), Field(values, "primary").GetBoolean());
                barcodes.Add(barcode);
                products[products.IndexOf(product)] = product with { Barcodes = [.. product.Barcodes ?? [], code] };
                receipt = new("link-barcode", barcode.Id, $"{code} linked to {product.Name}.");
                break;
            case "remove-barcode":
                var removed = barcodes.FirstOrDefault(b => b.Id == request.Id) ?? throw new Fail(404, "not_found", "No such barcode.");
                barcodes.Remove(removed);
                var owner = products.FindIndex(p => p.Id == removed.ProductId);
                products[owner] = products[owner] with { Barcodes = products[owner].Barcodes?.Where(b => b != removed.Barcode).ToList() };
                receipt = new("remove-barcode", removed.Id, $"{removed.Barcode} removed.");
                break;
            default: throw new Fail(422, "validation_failed", "Unknown retail settings action.");
        }
        adminActions[operation] = receipt;
        return receipt;
    }

    [Route("GET", "retail/settings/actions/{operation}")]
    private RetailAdminOperation AdminOperation(Call call) =>
        adminActions.TryGetValue(Guid.Parse(call.Value("operation")), out var receipt) ? new(true, receipt is null, receipt!) : new(false, false, null!);

    [Route("POST", "retail/settings/actions/{operation}/cancel")]
    private RetailAdminOperation CancelAdmin(Call call)
    {
        var op = Guid.Parse(call.Value("operation"));
        if (!adminActions.TryGetValue(op, out var receipt)) adminActions[op] = null;
        return new(true, receipt is null, receipt!);
    }

    // Catalogue editor.

    private CatalogueSetup Setup => new("ZMW", true, true, categories.Select(c => new CatalogueOption(c.Id.ToString(CultureInfo.InvariantCulture), c.Name)).ToList(),
        [new("11", "Flour", "1"), new("12", "Oils", "1")], [new("1", "Each", null, true), new("2", "Kilogram")], [new("vat", "VAT 16%")],
        [new("origin", "Country of origin", "text", false, [])]);

    [Route("GET", "catalogue/setup")]
    private CatalogueSetup CatalogueSetup(Call call) => Setup;

    /// <summary>
    /// A product of the till's list as the editor shows it: the details the editor saved, with the list's
    /// name, SKU, price, category, stock tracking and revision. Opening stock is set only when a product is created.
    /// </summary>
    private CatalogueProduct Catalogued(ProductRow row) =>
        (catalogue.GetValueOrDefault(row.Id) ?? new CatalogueProduct { Type = row.Stock is null ? "service" : "goods", UnitId = "1", Taxes = ["vat"], OpeningStock = row.Stock }) with
        {
            Id = row.Id, Revision = row.Version, CanEdit = true, Name = row.Name, Sku = row.Sku, Price = row.Price, TrackInventory = row.Stock is not null,
            CategoryId = categories.FirstOrDefault(c => c.Name == row.Category)?.Id.ToString(CultureInfo.InvariantCulture), InventoryEditable = true, OpeningStockEditable = false
        };

    [Route("GET", "catalogue/products/{id}")]
    private CatalogueEditor EditProduct(Call call) =>
        new(Setup, call.Value("id") == "new" ? null! : Catalogued(products.FirstOrDefault(p => p.Id == call.Id("id")) ?? throw new Fail(404, "not_found", "No such product.")));

    [Route("POST", "catalogue/uploads")]
    private CatalogueUpload CatalogueFileUpload(Call call)
    {
        if (call.Message.Content is not MultipartFormDataContent form) throw new Fail(415, "unsupported_media_type", "Send the file as a form.");
        var parts = form.ToDictionary(p => p.Headers.ContentDisposition?.Name?.Trim('"') ?? "");
        var kind = parts["kind"].ReadAsStringAsync().Result;
        var file = parts["file"];
        var bytes = file.ReadAsByteArrayAsync().Result;
        if (kind == "image" && file.Headers.ContentType?.MediaType is not ("image/png" or "image/jpeg" or "image/webp")) throw new Fail(422, "validation_failed", "Choose a JPEG, PNG or WebP photo.");
        var upload = new CatalogueUpload("up-" + NextId(), file.Headers.ContentDisposition?.FileName?.Trim('"') ?? "file", kind, bytes.Length);
        catalogueUploads[upload.Token] = upload;
        return upload;
    }

    private CatalogueSaved SaveProduct(Call call, long? id)
    {
        var operation = RetailOperationId(call);
        var save = call.Read<CatalogueSave>();
        var v = save.Values;
        if (string.IsNullOrWhiteSpace(v.Name) || v.Price < 0) throw new Fail(422, "validation_failed", "Enter the product name and a price.");
        var row = id is null ? null : products.FirstOrDefault(p => p.Id == id) ?? throw new Fail(404, "not_found", "No such product.");
        var existing = row is null ? null : Catalogued(row);
        if (existing is not null && save.Revision != existing.Revision) throw new Fail(409, "version_conflict", "Someone saved this product first.");
        var images = (existing?.Images ?? []).Where(i => !v.RemoveImageIds.Contains(i.Id)).ToList();
        foreach (var token in v.ImageUploads)
        {
            var upload = catalogueUploads.GetValueOrDefault(token) is { Kind: "image" } u ? u : throw new Fail(422, "validation_failed", "A photo upload has expired.");
            images.Add(new(NextId(), upload.Name, $"https://obbelio.example/media/{upload.Token}", v.CoverUpload == token));
        }
        if (images.Count > 3) throw new Fail(422, "validation_failed", "A product can have up to 3 images.");
        if (v.CoverImageId is { } cover) images = images.Select(i => i with { Cover = i.Id == cover }).ToList();
        var productId = id ?? NextId();
        var revision = "p" + NextId();
        catalogue[productId] = new CatalogueProduct
        {
            Id = productId, Revision = revision, CanEdit = true, Name = v.Name.Trim(), Type = v.Type, Sku = v.Sku, Price = v.Price, UnitId = v.UnitId,
            CategoryId = v.CategoryId, SubCategoryId = v.SubCategoryId, Taxes = v.Taxes, HsnSacCode = v.HsnSacCode, Description = v.Description,
            PurchaseInformation = v.PurchaseInformation, PurchasePrice = v.PurchasePrice, AllowPurchase = v.AllowPurchase, TrackInventory = v.TrackInventory,
            OpeningStock = existing is null ? v.OpeningStock : existing.OpeningStock, InventoryEditable = true, Downloadable = v.Downloadable,
            HasDownload = v.DownloadUpload is not null || existing?.HasDownload == true, Images = images, CustomFields = v.CustomFields
        };
        var category = categories.FirstOrDefault(c => c.Id.ToString(CultureInfo.InvariantCulture) == v.CategoryId)?.Name ?? "";
        // An edit keeps the product's place on the list, its stock and its barcodes.
        var entry = new ProductRow(productId, v.Name.Trim(), v.Sku, row?.Barcode ?? "", v.Price, v.TrackInventory ? row?.Stock ?? v.OpeningStock ?? 0 : null, category, revision,
            row?.Barcodes, ImageUrl: images.FirstOrDefault(i => i.Cover)?.Url);
        if (row is null) products.Add(entry); else products[products.IndexOf(row)] = entry;
        var saved = new CatalogueSaved(productId, revision, "Product saved.");
        productSaves[operation] = saved;
        return saved;
    }

    [Route("POST", "catalogue/products")]
    private CatalogueSaved CreateProduct(Call call) => SaveProduct(call, null);

    [Route("PUT", "catalogue/products/{id}")]
    private CatalogueSaved UpdateProduct(Call call) => SaveProduct(call, call.Id("id"));

    [Route("GET", "catalogue/operations/{operation}")]
    private CatalogueOperation ProductOperation(Call call) =>
        productSaves.TryGetValue(Guid.Parse(call.Value("operation")), out var saved) ? new(true, saved, saved is null) : new(false, null);

    [Route("POST", "catalogue/operations/{operation}")]
    private CatalogueOperation CancelProductSave(Call call)
    {
        var op = Guid.Parse(call.Value("operation"));
        if (!productSaves.TryGetValue(op, out var saved)) productSaves[op] = null;
        return new(true, saved, saved is null);
    }
}
