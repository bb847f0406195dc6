/*
 * Tests for the till client against the stub server: opening and closing shifts, product lookup,
 * quoting and money rules, idempotent checkout, returns, mobile payment collections, phone
 * scanners, receipts and retail and product administration. Most tests open a shift on till 1 with
 * 200.00 and sell a fixed basket, so the amounts that recur are derived from that basket. Writes
 * carry an operation Guid, and a later lookup by that Guid confirms the write, replays its result
 * or cancels it if it was never sent. Edits carry a revision, and the server refuses one whose
 * revision has gone stale with 409.
 */
using System.Text;
using System.Text.Json;
using ObbeLio.Core;
using ObbeLio.Stubs;

namespace ObbeLio.Core.Tests;

public class RetailTests
{
    /// <summary>
    /// Product 101 twice, and 1.5 of product 102 with a 1000 basis point (10%) line discount. The
    /// quote for this basket totals 541.42.
    /// </summary>
    private static readonly RetailLine[] Basket = [new(101, 2), new(102, 1.5m, 1000)];

    /// <summary>A signed-in till with a shift opened on the front till with 200.00.</summary>
    private static async Task<ObbeLioApi> Till(ObbeLioServer server)
    {
        var (api, _) = await Harness.SignedIn(server);
        await api.OpenRetailShiftAsync(1, 200m, default);
        return api;
    }

    /// <summary>
    /// Quotes the basket, then pays cash with 1000 tendered, so change is 1000 − 541.42 = 458.58.
    /// Passing the same operation twice replays the same checkout.
    /// </summary>
    private static async Task<RetailSaleReceipt> Sell(ObbeLioApi api, Guid operation)
    {
        var quote = await api.QuoteRetailAsync(Basket, default);
        return await api.CompleteRetailAsync(new RetailCheckoutRequest(quote.Quote, Basket, "cash", 1000m, ""), operation, default);
    }

    /// <summary>
    /// Awaits the call, requires it to throw ApiException and returns its HTTP status code. The
    /// test fails if the call succeeds or throws something else.
    /// </summary>
    private static async Task<int> Status(Task call) => (await Assert.ThrowsAsync<ApiException>(() => call)).StatusCode;

    [Fact]
    public async Task The_retail_workspace_shows_the_open_shift_its_tills_and_customers()
    {
        var server = new ObbeLioServer();
        var (api, _) = await Harness.SignedIn(server);
        Assert.Null((await api.RetailAsync(default)).Shift);
        await api.OpenRetailShiftAsync(2, 150.50m, default);
        var retail = await api.RetailAsync(default);
        Assert.Equal(150.50m, retail.Shift.OpeningCash);
        Assert.Equal(["Front till", "Back till"], retail.Terminals.Select(t => t.Name));
        Assert.Equal("Mwila Stores", Assert.Single(retail.Customers!).Name);
        // A second shift cannot be opened while one is open; the server answers 409 Conflict.
        Assert.Equal(409, await Status(api.OpenRetailShiftAsync(1, 0, default)));
    }

    [Fact]
    public async Task Products_are_searched_and_indexed_by_barcode_and_sku()
    {
        var server = new ObbeLioServer();
        var (api, _) = await Harness.SignedIn(server);
        var index = new RetailProductIndex((await api.ProductsAsync("", 1, default)).Data);
        // Exact lookup trims surrounding whitespace before matching a barcode.
        Assert.Equal(101, index.Exact(" 6001234500011 ")!.Id);
        // SKUs match regardless of case: the stored SKU is upper case, as the scanner test sends
        // it.
        Assert.Equal(102, index.Exact("oil-2")!.Id);
        // Two products claim this code, so neither is picked.
        Assert.Null(index.Exact("6001234500042"));
        Assert.Equal([104, 105], index.Suggest("SUG-2").Select(p => p.Id));
        Assert.Equal([101], index.Suggest("maize").Select(p => p.Id));
        // A one-letter query yields no suggestions.
        Assert.Empty(index.Suggest("s"));
        // The server search still returns both products for the shared barcode, unlike the index's
        // exact lookup.
        Assert.Equal([104, 105], (await api.ProductsAsync("6001234500042", 1, default)).Data.Select(p => p.Id));
    }

    [Fact]
    public async Task A_basket_is_totalled_as_the_server_quotes_it()
    {
        var server = new ObbeLioServer();
        var api = await Till(server);
        var quote = await api.QuoteRetailAsync(Basket, default);
        // 2 x 189.50 + 1.5 x 64.99 (97.485 -> 97.49, less 10% = 9.75), then 16% tax.
        Assert.Equal((476.49m, 9.75m, 74.68m, 541.42m), (quote.Subtotal, quote.Discount, quote.Tax, quote.Total));
    }

    /// <summary>
    /// Refused lines: zero quantity, a quantity with more than three decimals, a quantity above
    /// 100000, a negative price, a price with more than two decimals, and a discount above 10000
    /// basis points.
    /// </summary>
    [Theory]
    [InlineData(0, 10, 0)]
    [InlineData(1.0005, 10, 0)]
    [InlineData(100000.001, 10, 0)]
    [InlineData(1, -1, 0)]
    [InlineData(1, 1.005, 0)]
    [InlineData(1, 10, 10001)]
    public void Money_refuses_an_invalid_basket_line(decimal quantity, decimal price, int discount) =>
        Assert.Throws<ArgumentException>(() => Money.Calculate([new BasketLine(1, "Item", "I", price, quantity, discount, "v1")], 0));

    /// <summary>
    /// The quantity may come as a JSON number or string and is written back as a number with
    /// trailing zeros dropped. Zero, more than three decimals, above 100000 or negative are
    /// refused.
    /// </summary>
    [Theory]
    [InlineData("1.25", "1.25")]
    [InlineData("\"2.000\"", "2")]
    [InlineData("100000", "100000")]
    [InlineData("0", null)]
    [InlineData("1.2345", null)]
    [InlineData("100000.5", null)]
    [InlineData("\"-1\"", null)]
    public void Basket_quantities_keep_three_decimals_within_limits(string quantity, string? written)
    {
        var json = $$"""{"product_id":1,"name":"Item","sku":"I","unit_price":"1","quantity":{{quantity}},"discount_basis_points":0,"product_version":"v1"}""";
        // A null expected output means deserializing must throw.
        if (written is null) { Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<BasketLine>(json, ApiJson.Options)); return; }
        var line = JsonSerializer.Deserialize<BasketLine>(json, ApiJson.Options)!;
        Assert.Contains($"\"quantity\":{written},", JsonSerializer.Serialize(line, ApiJson.Options));
    }

    [Fact]
    public async Task A_checkout_carries_its_operation_and_a_replay_is_not_charged_twice()
    {
        var server = new ObbeLioServer();
        var api = await Till(server);
        var operation = Guid.NewGuid();
        var receipt = await Sell(api, operation);
        // The operation Guid travels as the Idempotency-Key header of the checkout request.
        Assert.Equal(operation.ToString(), server.Requests.Last().Headers["Idempotency-Key"]);
        Assert.Equal(1000m - 541.42m, receipt.Change);
        // Replaying the same operation returns the first receipt. Only one sale is recorded, and
        // expected cash is 200 + 541.42 = 741.42, not charged twice.
        Assert.Equal(receipt, await Sell(api, operation));
        Assert.Single((await api.RetailSalesAsync("", 1, null, null, default)).Data);
        Assert.Equal(200m + 541.42m, (await api.RetailShiftAsync(default)).Shift.ExpectedCash);
        Assert.Equal((true, receipt), ((await api.RetailOperationAsync(operation, default)).Confirmed, (await api.RetailOperationAsync(operation, default)).Sale));
    }

    [Fact]
    public async Task A_checkout_is_refused_when_the_basket_changed_or_its_unsent_operation_was_cancelled()
    {
        var server = new ObbeLioServer();
        var api = await Till(server);
        var quote = await api.QuoteRetailAsync(Basket, default);
        // Lines that differ from the quoted basket are refused with 409; 500 tendered against
        // 541.42 is refused with 422.
        Assert.Equal(409, await Status(api.CompleteRetailAsync(new(quote.Quote, [new RetailLine(101, 3)], "cash", 1000m, ""), Guid.NewGuid(), default)));
        Assert.Equal(422, await Status(api.CompleteRetailAsync(new(quote.Quote, Basket, "cash", 500m, ""), Guid.NewGuid(), default)));
        var operation = Guid.NewGuid();
        // Cancelling an operation never sent records it as confirmed and cancelled with no sale,
        // so a later checkout under that Guid gets 409 and no sale appears.
        var cancelled = await api.CancelRetailOperationAsync(operation, default);
        Assert.True(cancelled is { Confirmed: true, Cancelled: true, Sale: null });
        Assert.Equal(409, await Status(Sell(api, operation)));
        Assert.Empty((await api.RetailSalesAsync("", 1, null, null, default)).Data);
    }

    [Fact]
    public async Task A_quote_beyond_stock_needs_a_manager_and_a_sale_on_credit_shows_on_the_customer_account()
    {
        var server = new ObbeLioServer();
        var api = await Till(server);
        RetailLine[] lines = [new(105, 7)];
        var quote = await api.QuoteRetailAsync(lines, default);
        // Seven units against a stock of six need a manager; six units quote without a status.
        Assert.Equal("manager_required", quote.Status);
        Assert.Contains("has 6 in stock", quote.Message);
        Assert.Null((await api.QuoteRetailAsync([new(105, 6)], default)).Status);
        // Recorded anyway on the customer's account, as the payment step sends it.
        var sale = await api.CompleteRetailAsync(new RetailCheckoutRequest(quote.Quote, lines, "customer_credit", quote.Total, "", 501), Guid.NewGuid(), default);
        var account = await api.RecordAsync("customers", 501, default);
        // The credit sale raises the customer's account balance by the sale total, rounded to
        // cash.
        Assert.Equal(sale.Total, Rules.RoundCash(Money.Amount(account.Record.Values, "account_balance")));
    }

    [Fact]
    public async Task A_sale_detail_names_its_own_cashier_and_till()
    {
        var server = new ObbeLioServer();
        var api = Harness.Api(server);
        // Signs in through the device flow approved for user 8 on till 2. The sale detail then
        // reports that user and the back till, not the harness's default user.
        var device = await api.StartSignInAsync("Till 2", default);
        server.ApproveDevice(device.UserCode, 8);
        api.SetAccessToken((await api.PollSignInAsync(device.DeviceCode, default)).AccessToken);
        await api.OpenRetailShiftAsync(2, 0m, default);
        var sale = await api.RetailSaleAsync((await Sell(api, Guid.NewGuid())).Id, default);
        Assert.Equal(("Ben Phiri", "Back till"), (sale.Cashier, sale.Terminal));
    }

    [Fact]
    public async Task A_sale_is_listed_with_its_detail_and_a_verified_pdf_receipt()
    {
        var server = new ObbeLioServer();
        var api = await Till(server);
        var receipt = await Sell(api, Guid.NewGuid());
        var today = server.Now.ToString("O");
        // Filtered by reference and by a window from a day earlier to now, the sale is found; a
        // window starting tomorrow finds nothing.
        var row = Assert.Single((await api.RetailSalesAsync(receipt.Reference, 1, server.Now.AddDays(-1).ToString("O"), today, default)).Data);
        Assert.Equal((receipt.Id, 541.42m, "Walk-in customer"), (row.Id, row.Total, row.Customer));
        Assert.Empty((await api.RetailSalesAsync("", 1, server.Now.AddDays(1).ToString("O"), null, default)).Data);
        var sale = await api.RetailSaleAsync(receipt.Id, default);
        Assert.Equal(["Maize meal 25kg", "Cooking oil 2L"], sale.Items.Select(i => i.Name));
        var payment = Assert.Single(sale.Payments);
        Assert.Equal(("cash", 1000m, 458.58m), (payment.Method, payment.Tendered, payment.Change));
        Assert.True(sale.CanRefund);
        // VerifiedBytes decodes the base64 content only after the file checks pass.
        var pdf = (await api.RetailReceiptAsync(receipt.Id, default)).VerifiedBytes();
        Assert.Contains("Receipt " + receipt.Reference, Encoding.ASCII.GetString(pdf));
    }

    /// <summary>
    /// Refused files: a non-PDF content type, a non-PDF extension, a name with a parent-folder
    /// segment, and content that does not begin with the PDF marker.
    /// </summary>
    [Theory]
    [InlineData("receipt.pdf", "text/html", "%PDF-1.4")]
    [InlineData("receipt.exe", "application/pdf", "%PDF-1.4")]
    [InlineData("../receipt.pdf", "application/pdf", "%PDF-1.4")]
    [InlineData("receipt.pdf", "application/pdf", "<html>")]
    public void A_receipt_that_is_not_a_named_pdf_is_refused(string name, string type, string content) =>
        Assert.Throws<InvalidDataException>(() => new RetailReceiptFile(name, type, Convert.ToBase64String(Encoding.ASCII.GetBytes(content))).VerifiedBytes());

    [Fact]
    public async Task A_Dalnomex_Pay_collection_stays_unpaid_until_the_customer_pays_then_completes_the_sale()
    {
        var server = new ObbeLioServer();
        var api = await Till(server);
        var quote = await api.QuoteRetailAsync(Basket, default);
        var operation = Guid.NewGuid();
        var collection = await api.BeginRetailCollectionAsync(new(quote.Quote, Basket, 501, "", "0971234567"), operation, default);
        // Verify checks the collection against the operation and quoted total before its status is
        // trusted.
        collection.Verify(operation, quote.Total);
        Assert.Equal("pending", collection.Status);
        // Completing while the payment is still pending is refused with 409.
        Assert.Equal(409, await Status(api.CompleteRetailCollectionAsync(operation, default)));
        Assert.Equal("pending", (await api.RetailCollectionAsync(operation, true, default)).Status);

        // The stub marks the collection paid, standing in for the customer approving it on the
        // phone.
        server.PayCollection(operation);
        var paid = await api.RetailCollectionAsync(operation, false, default);
        paid.Verify(operation, quote.Total);
        Assert.Equal("paid", paid.Status);
        var sale = await api.CompleteRetailCollectionAsync(operation, default);
        // The paid amount equals the total, so no change is due.
        Assert.Equal((quote.Total, 0m), (sale.Total, sale.Change));
        var settled = await api.RetailCollectionAsync(operation, true, default);
        settled.Verify(operation, quote.Total);
        Assert.Equal(sale, settled.Sale);
        Assert.Equal("Mwila Stores", (await api.RetailSaleAsync(sale.Id, default)).Customer);
    }

    [Theory]
    [InlineData("operation")]
    [InlineData("amount")]
    [InlineData("currency")]
    [InlineData("status")]
    [InlineData("sale total")]
    [InlineData("sale change")]
    [InlineData("lines")]
    public void A_collection_that_does_not_match_its_request_is_refused(string mismatch)
    {
        var operation = Guid.NewGuid();
        var sale = new RetailSaleReceipt(9, "S9", "completed", 100m, 0m, "pi_1");
        var good = new RetailCollection(operation, "pi_1", "consumed", 100m, "ZMW", null, null, false, sale, [new(1, "A", 1, 40m), new(2, "B", 2, 60m)]);
        good.Verify(operation, 100m);
        // Each case breaks one field. The last changes a line to 50, so the lines add up to 90
        // instead of 100.
        var bad = mismatch switch
        {
            "operation" => good with { Operation = Guid.NewGuid() },
            "amount" => good with { Amount = 99.99m },
            "currency" => good with { Currency = "USD" },
            "status" => good with { Status = "refunded" },
            "sale total" => good with { Sale = sale with { Total = 90m } },
            "sale change" => good with { Sale = sale with { Change = 1m } },
            _ => good with { Items = [new(1, "A", 1, 40m), new(2, "B", 2, 50m)] }
        };
        Assert.Throws<InvalidDataException>(() => bad.Verify(operation, 100m));
    }

    [Fact]
    public async Task A_paired_phone_scanner_is_read_in_sequence_until_it_is_closed()
    {
        var server = new ObbeLioServer();
        var api = await Till(server);
        var shift = (await api.RetailShiftAsync(default)).Shift.Id;
        Assert.False((await api.RetailScannerAsync(shift, default)).Active);
        var pair = await api.PairRetailScannerAsync(shift, false, default);
        Assert.StartsWith("https://pairing.example/", pair.Url);
        // The cursor starts from the session's last sequence and advances one accepted scan at a
        // time.
        var cursor = new RetailScannerCursor(pair.SessionId, pair.LastSequence);
        server.Scan(pair.SessionId, "6001234500011");
        server.Scan(pair.SessionId, "OIL-2");
        // Accept returns a new cursor rather than changing the old one, so the loop reassigns it.
        foreach (var scan in (await api.RetailScansAsync(cursor, default)).Events) cursor = cursor.Accept(scan);
        // Two scans after pairing move the sequence to 2.
        Assert.Equal(2, cursor.Sequence);
        Assert.Empty((await api.RetailScansAsync(cursor, default)).Events);
        Assert.Equal((true, 2L), ((await api.RetailScannerAsync(shift, default)) is var state ? (state.Active, state.LastSequence) : default));
        // Pairing again while a session is active reuses that session.
        Assert.True((await api.PairRetailScannerAsync(shift, false, default)).Reused);
        await api.CloseRetailScannerAsync(pair.SessionId, default);
        // Once the session is closed, reading scans answers 410 Gone.
        Assert.Equal(410, await Status(api.RetailScansAsync(cursor, default)));
    }

    /// <summary>
    /// From sequence 5 only 6 is accepted: 7 skips a scan and 5 repeats one. A blank code or one
    /// holding a line break is refused even at 6.
    /// </summary>
    [Theory]
    [InlineData(7, "6001234500011")]
    [InlineData(5, "6001234500011")]
    [InlineData(6, " ")]
    [InlineData(6, "6001\n234")]
    public void The_scanner_cursor_refuses_a_gap_a_repeat_or_a_bad_code(long sequence, string barcode) =>
        Assert.Throws<InvalidDataException>(() => new RetailScannerCursor("scan-1", 5).Accept(new RetailScanEvent(sequence, barcode)));

    [Fact]
    public async Task A_return_is_previewed_then_recorded_against_the_sale_it_was_previewed_for()
    {
        var server = new ObbeLioServer();
        var api = await Till(server);
        var receipt = await Sell(api, Guid.NewGuid());
        var sale = await api.RetailSaleAsync(receipt.Id, default);
        // One of the two units on the first line is returned to stock and refunded in cash.
        var values = new Dictionary<string, object?> { ["reason"] = "Damaged bag", ["refund_method"] = "cash", ["refund_reference"] = null,
            ["items"] = new[] { new RetailReturnLine(sale.Items[0].Id, 1, Restock: true) } };
        var preview = await api.PreviewRetailReturnAsync(sale.Id, values, default);
        // One of two units is half the line total.
        Assert.Equal(sale.Items[0].Total / 2, preview.Total);
        // The preview's revision and total go back with the return, so the server can refuse it if
        // the sale or amount changed since.
        values["revision"] = preview.Revision;
        values["expected_total"] = preview.Total;
        var shift = (await api.RetailShiftAsync(default)).Shift;
        var done = await api.RetailTaskAsync(new RetailTaskRequest("return", shift.Id, values, sale.Id), Guid.NewGuid(), default);
        Assert.Equal(("return", sale.Id, preview.Total), (done.Kind, done.SubjectId, done.Total));
        var after = await api.RetailSaleAsync(sale.Id, default);
        Assert.Equal(1m, after.Items[0].QuantityRefunded);
        Assert.Equal(preview.Total, Assert.Single(after.Returns).Total);
        // The cash refund lowers the shift's expected cash by the return total.
        Assert.Equal(shift.ExpectedCash - preview.Total, (await api.RetailShiftAsync(default)).Shift.ExpectedCash);
        // Two sold, one returned to stock.
        Assert.Equal(39m, Assert.Single((await api.ProductsAsync("MM-25", 1, default)).Data).Stock);
        // The same return against the preview's old revision is refused.
        Assert.Equal(409, await Status(api.RetailTaskAsync(new RetailTaskRequest("return", shift.Id, values, sale.Id), Guid.NewGuid(), default)));
    }

    [Fact]
    public async Task A_cash_return_after_the_shift_closed_is_refused_and_leaves_the_sale_unchanged()
    {
        var server = new ObbeLioServer();
        var api = await Till(server);
        var sale = await api.RetailSaleAsync((await Sell(api, Guid.NewGuid())).Id, default);
        var values = new Dictionary<string, object?> { ["reason"] = "Damaged bag", ["refund_method"] = "cash", ["refund_reference"] = null,
            ["items"] = new[] { new RetailReturnLine(sale.Items[0].Id, 1, Restock: true) } };
        var preview = await api.PreviewRetailReturnAsync(sale.Id, values, default);
        (values["revision"], values["expected_total"]) = (preview.Revision, preview.Total);
        var shift = (await api.RetailShiftAsync(default)).Shift.Id;
        // Closing with a counted amount of 0 ends the shift, so a later cash return has no open
        // shift to pay from.
        await api.RetailTaskAsync(new RetailTaskRequest("close", shift, new() { ["amount"] = 0m, ["reason"] = "" }), Guid.NewGuid(), default);
        // The return is refused with 409 and nothing changes. Stock stays at 38, the starting 40
        // less the two sold.
        Assert.Equal(409, await Status(api.RetailTaskAsync(new RetailTaskRequest("return", 0, values, sale.Id), Guid.NewGuid(), default)));
        var after = await api.RetailSaleAsync(sale.Id, default);
        Assert.Equal((0m, 0), (after.Items[0].QuantityRefunded, after.Returns.Count));
        Assert.Equal(38m, Assert.Single((await api.ProductsAsync("MM-25", 1, default)).Data).Stock);
    }

    [Fact]
    public async Task A_shift_is_opened_with_cash_moved_and_closed_and_each_action_can_be_checked()
    {
        var server = new ObbeLioServer();
        var api = await Till(server);
        var shift = (await api.RetailShiftAsync(default)).Shift;
        Assert.Equal((200m, 200m, "open"), (shift.OpeningCash, shift.ExpectedCash, shift.Status));
        var operation = Guid.NewGuid();
        var moved = await api.RetailTaskAsync(new RetailTaskRequest("cash_in", shift.Id, new() { ["amount"] = 50m, ["reason"] = "Float" }), operation, default);
        // The amount is accepted as a number or as a string.
        await api.RetailTaskAsync(new RetailTaskRequest("cash_out", shift.Id, new() { ["amount"] = "20.00", ["reason"] = "Bank" }), Guid.NewGuid(), default);
        // Expected cash is 200 + 50 − 20 = 230.
        Assert.Equal((50m, 20m, 230m), (await api.RetailShiftAsync(default)).Shift is var s ? (s.CashIn, s.CashOut, s.ExpectedCash) : default);
        Assert.Equal(moved, (await api.RetailTaskOperationAsync(operation, false, default)).Receipt);
        // Asking about an unknown operation with cancel set records it as cancelled with no
        // receipt.
        var unsent = await api.RetailTaskOperationAsync(Guid.NewGuid(), true, default);
        Assert.True(unsent is { Confirmed: true, Cancelled: true, Receipt: null });
        // The counted 230 matches expected cash; after closing, no shift is open.
        await api.RetailTaskAsync(new RetailTaskRequest("close", shift.Id, new() { ["amount"] = 230m, ["reason"] = "" }), Guid.NewGuid(), default);
        Assert.Null((await api.RetailShiftAsync(default)).Shift);
    }

    [Fact]
    public async Task A_barcode_linked_in_retail_settings_finds_its_product_and_stale_settings_are_refused()
    {
        var server = new ObbeLioServer();
        var (api, _) = await Harness.SignedIn(server);
        var admin = await api.RetailAdministrationAsync("", 1, default);
        var operation = Guid.NewGuid();
        var linked = await api.RetailAdminCommandAsync(new("link-barcode", 103, new() { ["barcode"] = "2000000000015", ["symbology"] = "ean_13", ["primary"] = true }), operation, default);
        Assert.Equal("link-barcode", linked.Kind);
        // The operation lookup replays the receipt of the barcode link.
        Assert.Equal(linked, (await api.RetailAdminOperationAsync(operation, false, default)).Receipt);
        // The admin barcode search matches on a prefix of the new code.
        Assert.Equal("Phone repair", Assert.Single((await api.RetailAdministrationAsync("2000", 1, default)).Barcodes.Data).Product);
        Assert.Equal(103, Assert.Single((await api.ProductsAsync("2000000000015", 1, default)).Data).Id);
        // The settings carry the revision read before; the threshold is sent as a string and read
        // back as 3.
        var settings = new Dictionary<string, object> { ["revision"] = admin.Settings.Revision, ["default_low_stock_threshold"] = "3",
            ["allow_negative_stock"] = true, ["zra_auto_submit"] = false, ["receipt_footer"] = "Come again" };
        await api.RetailAdminCommandAsync(new("settings", 0, settings), Guid.NewGuid(), default);
        Assert.Equal((3m, "Come again"), (await api.RetailAdministrationAsync("", 1, default)).Settings is var saved ? (saved.DefaultLowStockThreshold, saved.ReceiptFooter) : default);
        // Saving again with the old revision, now stale after the first save, is refused with 409.
        Assert.Equal(409, await Status(api.RetailAdminCommandAsync(new("settings", 0, settings), Guid.NewGuid(), default)));
    }

    [Fact]
    public async Task A_product_is_created_with_a_photo_and_read_back()
    {
        var server = new ObbeLioServer();
        var (api, _) = await Harness.SignedIn(server);
        var setup = await api.ProductSetupAsync(default);
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");
        var photo = await api.UploadProductFileAsync(Guid.NewGuid(), "image", "photos/rice.png", "image/png", png, default);
        // The folder part of the file name is dropped, and the size equals the uploaded byte
        // count.
        Assert.Equal(("rice.png", png.Length), (photo.Name, (int)photo.Size));
        var values = new CatalogueProductValues { Name = "Rice 5kg", Sku = "RICE-5", Price = 99.90m, CategoryId = setup.Categories[0].Value,
            Taxes = [setup.Taxes[0].Value], TrackInventory = true, OpeningStock = 12, ImageUploads = [photo.Token], CoverUpload = photo.Token };
        var operation = Guid.NewGuid();
        // A null product id creates a product.
        var saved = await api.SaveProductAsync(null, new CatalogueSave(values), operation, default);
        Assert.True((await api.ProductOperationAsync(operation, false, default)) is { Confirmed: true, Product.Id: var id } && id == saved.Id);
        var product = (await api.EditProductAsync(saved.Id, default)).Product;
        Assert.Equal(("Rice 5kg", 99.90m, 12m), (product.Name, product.Price, product.OpeningStock));
        Assert.True(Assert.Single(product.Images).Cover);
        Assert.NotNull(Assert.Single((await api.ProductsAsync("RICE", 1, default)).Data).ImageUrl);
        // A kind other than image is refused, and so is an empty file, before anything is sent.
        await Assert.ThrowsAsync<ArgumentException>(() => api.UploadProductFileAsync(Guid.NewGuid(), "video", "a.mp4", "video/mp4", png, default));
        await Assert.ThrowsAsync<ArgumentException>(() => api.UploadProductFileAsync(Guid.NewGuid(), "image", "a.png", "image/png", [], default));
    }

    [Fact]
    public async Task A_till_product_is_edited_in_the_stock_module_keeping_its_stock_and_barcodes()
    {
        var server = new ObbeLioServer();
        var (api, _) = await Harness.SignedIn(server);
        var stock = (await api.WorkspaceCatalogAsync(default)).Resources.Single(r => r.Module == "stock");
        Assert.True(stock is { Key: "products", Permissions.Create: true });
        var product = (await api.EditProductAsync(104, default)).Product;
        // A saved product's opening stock can no longer be edited.
        Assert.False(product.OpeningStockEditable);
        // The editor sends no opening stock for a saved product.
        var values = new CatalogueProductValues { Name = "Sugar 2kg bag", Sku = product.Sku!, Price = 43.50m, UnitId = product.UnitId, CategoryId = product.CategoryId,
            Taxes = product.Taxes, TrackInventory = true };
        var saved = await api.SaveProductAsync(104, new CatalogueSave(values, product.Revision), Guid.NewGuid(), default);
        var row = Assert.Single((await api.ProductsAsync("6001234500035", 1, default)).Data);
        // The edit changes name, price and revision but keeps stock at 12 and the product's
        // barcode.
        Assert.Equal(("Sugar 2kg bag", 43.50m, 12m, saved.Revision, "6001234500042"), (row.Name, row.Price, row.Stock, row.Version, Assert.Single(row.Barcodes!)));
        // Saving again with the revision read before the edit is refused with 409.
        Assert.Equal(409, await Status(api.SaveProductAsync(104, new CatalogueSave(values, product.Revision), Guid.NewGuid(), default)));
        Assert.Equal(104, (await api.ConnectionsAsync("products", 104, default)).Id);
    }
}
