/*
 * Exercises ObbeLioApi's workspace calls against the stub ObbeLioServer: home context and
 * sections, the catalogue, paged lists, record reads, creates and updates, operation checks,
 * drafts that link one record to another, previews, file transfers, accounts lists and table
 * sorting. Tests that reach the server first sign in through Harness.SignedIn, then check results
 * and, where it matters, the method and path of the last recorded request. Each save carries a
 * fresh Guid as its operation id, and an update also carries a revision read earlier. Reusing an
 * old revision is how the tests reach the 409 refusals. The builders shape values the way the
 * app's editors send them.
 */
using System.Text.Json;
using ObbeLio.Core;
using ObbeLio.Stubs;

namespace ObbeLio.Core.Tests;

public class RecordsTests
{
    /// <summary>
    /// The first constructor argument is null and the third is empty. Taxes are given as keys such
    /// as "VAT".
    /// </summary>
    private static QuotationLine Line(string name, decimal quantity, decimal price, params string[] taxes) => new(null, name, "", quantity, price, Taxes: taxes);

    /// <summary>
    /// A null id and revision make SaveRecordAsync create the record. Every call gets a new
    /// operation Guid, so repeated quotes never collide.
    /// </summary>
    private static Task<ResourceSaved> Quote(ObbeLioApi api, string customer, params QuotationLine[] lines) =>
        api.SaveRecordAsync("quotations", null, null, new Dictionary<string, object?> { ["customer"] = customer, ["line_items"] = lines }, Guid.NewGuid(), default);

    /// <summary>A new invoice as its editor sends it: every field, with no date, discount or status chosen.</summary>
    private static Dictionary<string, object?> Invoice(string customer, params QuotationLine[] lines) =>
        new() { ["customer"] = customer, ["date"] = null, ["discount"] = "", ["line_items"] = lines, ["status"] = null };

    [Fact]
    public async Task Home_loads_its_context_then_each_section_and_drill_down_with_the_applied_filter()
    {
        var server = new ObbeLioServer();
        var (api, _) = await Harness.SignedIn(server);
        var context = await api.CommandContextAsync(new CommandFilter(), default);
        // With an empty filter, the context comes back with the 30-day period and ZMW.
        Assert.Equal(("30d", "ZMW"), (context.Period.Key, context.Currency));
        Assert.Equal(["attention", "people", "sales", "activity"], context.Sections.Select(s => s.Key));
        // As Home applies it: the context's currency, a branch and a custom period.
        var applied = new CommandFilter("custom", "2025-01-01", "2025-01-31", 1, context.Currency, "week");
        var people = await api.CommandSectionAsync("people", applied, default);
        // The query string carries the filter's fields in the order period, from, to, branch_id,
        // currency, grain.
        Assert.Equal("command-center/sections/people?period=custom&from=2025-01-01&to=2025-01-31&branch_id=1&currency=ZMW&grain=week", server.Requests.Last().Path);
        Assert.Equal("2", Assert.Single(people.Metrics).Value);
        // A copy of the applied filter with no branch.
        var everywhere = applied with { BranchId = null };
        var alert = Assert.Single((await api.CommandSectionAsync("attention", everywhere, default)).Alerts);
        var detail = await api.CommandDetailAsync(alert.Drilldown, everywhere, 1, default);
        Assert.EndsWith("&page=1", server.Requests.Last().Path);
        // The drill-down's Total must match the count shown on the alert that led to it.
        Assert.Equal(alert.Count, detail.Total);
        Assert.Equal("Natasha Tembo", Assert.Single(detail.Rows).Title);
    }

    [Fact]
    public async Task The_catalogue_lists_modules_and_a_module_overview_links_its_own_resources()
    {
        var (api, _) = await Harness.SignedIn(new ObbeLioServer());
        var catalog = await api.WorkspaceCatalogAsync(default);
        var people = catalog.Modules.Single(m => m.Key == "people");
        // Every resource key the people module lists must resolve in the catalogue to a resource
        // that names people as its module.
        Assert.All(people.Resources, key => Assert.Equal("people", catalog.Resources.Single(r => r.Key == key).Module));
        var overview = await api.WorkspaceOverviewAsync("people", default);
        var metric = Assert.Single(overview.Metrics);
        Assert.Equal(("3", "employees"), (metric.Value, metric.Resource));
        // The overview's series values add up to the same 3 that its single metric reports.
        Assert.Equal(3, overview.Series.Sum(point => point.Value));
        // An unknown module key comes back as an ApiException carrying the server's 404.
        Assert.Equal(404, (await Assert.ThrowsAsync<ApiException>(() => api.WorkspaceOverviewAsync("nowhere", default))).StatusCode);
    }

    [Fact]
    public async Task A_resource_list_pages_and_searches_records()
    {
        var (api, _) = await Harness.SignedIn(new ObbeLioServer());
        // Quotation i has one desk at price i, so its total is i. With 20 per page, page 2 holds
        // only the 21st quotation.
        for (var i = 1; i <= 21; i++) await Quote(api, "Customer " + i, Line("Desk", 1, i));
        var second = await api.ResourceAsync("quotations", "", 2, default);
        Assert.Equal((2, 20, 21), (second.Page, second.PerPage, second.Total));
        Assert.Equal("Customer 21", RecordValues.Text(Assert.Single(second.Data), "customer"));
        // The lower-case query must still find exactly one of the 21 quotations.
        var found = await api.ResourceAsync("quotations", "customer 7", 1, default);
        // Customer 21's only line is 1 × 21 with no tax, which gives "21.00".
        Assert.Equal("21.00", RecordValues.Text((await api.ResourceAsync("quotations", "customer 21", 1, default)).Data.Single(), "total"));
        Assert.Equal(1, found.Total);
    }

    [Fact]
    public async Task A_record_reads_with_its_lines_and_connected_work()
    {
        var (api, _) = await Harness.SignedIn(new ObbeLioServer());
        // The desk is 3 × 0.335 = 1.005, stored as 1.01, so the half cent rounds up, not to even.
        // Adding the chair's 100 and 0.16 VAT on the desk gives 101.17.
        var saved = await Quote(api, "Acme", Line("Desk", 3, 0.335m, "VAT"), Line("Chair", 2, 50));
        var detail = await api.RecordAsync("quotations", saved.Id, default);
        // The title is "QUO-" followed by the id, and the read returns the same revision the save
        // reported.
        Assert.Equal(("QUO-" + saved.Id, saved.Revision), (detail.Record.Title, detail.Record.Revision));
        var lines = detail.Record.Values["line_items"].EnumerateArray().ToArray();
        Assert.Equal(["Desk", "Chair"], lines.Select(line => line.GetProperty("item_name").GetString()));
        Assert.Equal("1.01", lines[0].GetProperty("amount").GetString());
        Assert.Equal("101.17", RecordValues.Text(detail.Record, "total"));
        var connections = await api.ConnectionsAsync("quotations", saved.Id, default);
        var convert = Assert.Single(connections.Actions);
        // A fresh quotation offers one action, converting it, keyed to its own id. It has no
        // groups because nothing has been made from it yet.
        Assert.Equal(("convert-quotation", saved.Id), (convert.Kind, convert.Id));
        Assert.Empty(connections.Groups);
    }

    [Fact]
    public async Task A_record_is_created_with_POST_then_updated_with_PUT_and_its_revision_while_an_employee_is_always_POSTed()
    {
        var server = new ObbeLioServer();
        var (api, _) = await Harness.SignedIn(server);
        var manager = Assert.Single((await api.LookupAsync("employees", "tembo", default)).Options);
        // Passing ["1"] as the extra argument turns the single match for "tembo" into two options.
        Assert.Equal(2, (await api.LookupAsync("employees", "tembo", default, ["1"])).Options.Count);
        var created = await api.SaveRecordAsync("projects", null, null, new Dictionary<string, object?> { ["name"] = "Depot fit-out", ["manager"] = manager.Value }, Guid.NewGuid(), default);
        // Creating a record sends POST to the resource path. Updating sends PUT to the path with
        // the id.
        Assert.Equal((HttpMethod.Post, "workspaces/projects"), (server.Requests.Last().Method, server.Requests.Last().Path));
        var updated = await api.SaveRecordAsync("projects", created.Id, created.Revision, new Dictionary<string, object?> { ["name"] = "Depot fit-out phase 2" }, Guid.NewGuid(), default);
        Assert.Equal((HttpMethod.Put, "workspaces/projects/" + created.Id), (server.Requests.Last().Method, server.Requests.Last().Path));
        // Every successful update yields a new revision, which is why the next line can reuse the
        // old one to provoke a conflict.
        Assert.NotEqual(created.Revision, updated.Revision);
        var record = (await api.RecordAsync("projects", created.Id, default)).Record;
        Assert.Equal(("Depot fit-out phase 2", manager.Value), (record.Title, RecordValues.Text(record, "manager")));
        // The created revision has been replaced, so this save is refused with 409 stale_revision.
        var stale = await Assert.ThrowsAsync<ApiException>(() => api.SaveRecordAsync("projects", created.Id, created.Revision, new Dictionary<string, object?> { ["name"] = "Lost edit" }, Guid.NewGuid(), default));
        Assert.Equal((409, "stale_revision"), (stale.StatusCode, stale.Code));

        var employee = (await api.RecordAsync("employees", 2, default)).Record;
        await api.SaveRecordAsync("employees", 2, employee.Revision, new Dictionary<string, object?> { ["department"] = "Audit" }, Guid.NewGuid(), default);
        // Employees differ from other resources: even an update with a revision is POSTed to the
        // id path.
        Assert.Equal((HttpMethod.Post, "workspaces/employees/2"), (server.Requests.Last().Method, server.Requests.Last().Path));
        Assert.Equal("Audit", (await api.EmployeesAsync("Mutale", default)).Data.Single().Department);

        var review = await api.QuotationPreviewAsync(null, new Dictionary<string, object?> { ["discount"] = "1.00", ["line_items"] = new[] { Line("Desk", 3, 0.335m, "VAT"), Line("Chair", 2, 50) } }, default);
        // 101.01 is 1.01 + 100, and the tax is 16% of the taxed desk line: 1.01 × 0.16 = 0.1616,
        // which rounds to 0.16. The total is 101.01 − 1 + 0.16 = 100.17, so the discount comes off
        // after tax is worked out, not before.
        Assert.Equal((101.01m, 1m, 0.16m, 100.17m), (review.Subtotal, review.Discount, review.Tax, review.Total));
        // The generic preview for quotations must give the same totals record as the
        // quotation-specific preview.
        Assert.Equal(review, await api.BusinessDocumentPreviewAsync("quotations", new Dictionary<string, object?> { ["discount"] = "1.00", ["line_items"] = new[] { Line("Desk", 3, 0.335m, "VAT"), Line("Chair", 2, 50) } }, default));
    }

    [Fact]
    public async Task An_unfinished_record_save_is_checked_then_stopped_or_kept_through_its_operation()
    {
        var (api, _) = await Harness.SignedIn(new ObbeLioServer());
        var values = ProjectForm("Depot fit-out");
        // A save that never reached the server is not confirmed; stopping it confirms that, and it can't arrive later.
        var lost = Guid.NewGuid();
        // The two arguments after the id choose between only checking the operation (false) and
        // stopping it (true).
        Assert.Equal(new ResourceOperation(false, null), await api.RecordOperationAsync(lost, false, default));
        Assert.Equal(new ResourceOperation(true, null, true), await api.RecordOperationAsync(lost, true, default));
        Assert.Equal((409, "operation_stopped"), await Refused(() => api.SaveRecordAsync("projects", null, "", values, lost, default)));
        // A save that arrived is confirmed with its receipt, and stopping it keeps it.
        var sent = Guid.NewGuid();
        // A revision of "" also creates a record, since no id is given.
        var saved = await api.SaveRecordAsync("projects", null, "", values, sent, default);
        Assert.Equal(new ResourceOperation(true, saved), await api.RecordOperationAsync(sent, false, default));
        // Stopping an operation that already saved still reports its receipt and does not set the
        // stopped flag.
        Assert.Equal(new ResourceOperation(true, saved), await api.RecordOperationAsync(sent, true, default));
    }

    [Fact]
    public async Task A_save_refused_with_409_is_stopped_and_the_next_save_goes_through()
    {
        var (api, _) = await Harness.SignedIn(new ObbeLioServer());
        var created = await api.SaveRecordAsync("projects", null, "", ProjectForm("Depot"), Guid.NewGuid(), default);
        await api.SaveRecordAsync("projects", created.Id, created.Revision, ProjectForm("Depot phase 2"), Guid.NewGuid(), default);
        var stale = Guid.NewGuid();
        // The revision is already two saves old, so the server refuses with stale_revision.
        Assert.Equal((409, "stale_revision"), await Refused(() => api.SaveRecordAsync("projects", created.Id, created.Revision, ProjectForm("Depot phase 3"), stale, default)));
        // As the app does after a refusal: stopping the operation confirms nothing was saved, which clears its pending marker.
        Assert.Equal(new ResourceOperation(true, null, true), await api.RecordOperationAsync(stale, true, default));
        // The save is retried with the revision read back now, not the one the failed save used.
        var current = (await api.RecordAsync("projects", created.Id, default)).Record;
        await api.SaveRecordAsync("projects", created.Id, current.Revision, ProjectForm("Depot phase 3"), Guid.NewGuid(), default);
        Assert.Equal("Depot phase 3", (await api.RecordAsync("projects", created.Id, default)).Record.Title);
    }

    [Fact]
    public async Task A_project_names_its_manager_by_the_employee_chosen_in_the_lookup()
    {
        var (api, _) = await Harness.SignedIn(new ObbeLioServer());
        var values = ProjectForm("Depot fit-out");
        // The lookup option's Value, not its label, is what the form stores for the manager.
        values["manager"] = Assert.Single((await api.LookupAsync("employees", "mutale", default)).Options).Value;
        var project = await api.SaveRecordAsync("projects", null, null, values, Guid.NewGuid(), default);
        var record = (await api.RecordAsync("projects", project.Id, default)).Record;
        // The record keeps the employee id in "manager" and the display name in "manager__label".
        Assert.Equal(("2", "Mutale Zulu"), (RecordValues.Text(record, "manager"), RecordValues.Text(record, "manager__label")));
        var list = await api.ResourceAsync("projects", "", 1, default);
        // The list's column labels show the manager's name, not the stored id.
        Assert.Equal(["Depot fit-out", "Mutale Zulu"], list.ColumnLabels(Assert.Single(list.Data)));
    }

    /// <summary>The project editor's values as its form sends them: every field, an empty text as "" and an unset lookup as null.</summary>
    private static Dictionary<string, object?> ProjectForm(string name) => new() { ["name"] = name, ["manager"] = null, ["customer"] = "", ["hours"] = "", ["rate"] = "" };

    /// <summary>
    /// Returns the status and code of the ApiException the save throws. The assertion fails if the
    /// save succeeds.
    /// </summary>
    private static async Task<(int, string)> Refused(Func<Task> save)
    {
        var refused = await Assert.ThrowsAsync<ApiException>(save);
        return (refused.StatusCode, refused.Code);
    }

    [Fact]
    public async Task A_quotation_becomes_a_linked_invoice_draft_that_is_refused_once_the_quotation_changes()
    {
        var (api, _) = await Harness.SignedIn(new ObbeLioServer());
        var quotation = await Quote(api, "Acme", Line("Desk", 2, 100));
        var draft = await api.InvoiceDraftAsync(quotation.Id, default);
        // The draft's source pins the quotation at the revision it had when drafted.
        Assert.Equal(("invoices", new RecordSource("quotations", quotation.Id, quotation.Revision)), (draft.Definition.Key, draft.Source));
        var values = draft.Values.ToDictionary(v => v.Key, v => (object?)v.Value);
        // Passing the draft's source links the new invoice to the quotation. It then appears as
        // the quotation's single connection group.
        var invoice = await api.SaveRecordAsync("invoices", null, null, values, Guid.NewGuid(), default, draft.Source);
        var group = Assert.Single((await api.ConnectionsAsync("quotations", quotation.Id, default)).Groups);
        Assert.Equal(("invoices", invoice.Id), (group.Resource, Assert.Single(group.Items).Id));
        // One line of 2 × 100 with no tax gives 200.00.
        Assert.Equal("200.00", RecordValues.Text((await api.RecordAsync("invoices", invoice.Id, default)).Record, "total"));

        // Editing the quotation moves its revision past the one pinned in draft.Source.
        await api.SaveRecordAsync("quotations", quotation.Id, quotation.Revision, new Dictionary<string, object?> { ["customer"] = "Acme Ltd" }, Guid.NewGuid(), default);
        var refused = await Assert.ThrowsAsync<ApiException>(() => api.SaveRecordAsync("invoices", null, null, values, Guid.NewGuid(), default, draft.Source));
        // The same draft values are now refused with 409 source_changed because the pinned
        // revision is stale.
        Assert.Equal((409, "source_changed"), (refused.StatusCode, refused.Code));
    }

    [Fact]
    public async Task Time_on_a_project_is_billed_as_a_linked_invoice_that_leaves_the_rest_unbilled()
    {
        var (api, _) = await Harness.SignedIn(new ObbeLioServer());
        var project = await api.SaveRecordAsync("projects", null, null, new Dictionary<string, object?> { ["name"] = "Depot fit-out", ["manager"] = null, ["customer"] = "Acme", ["hours"] = "12.5", ["rate"] = "300.00" }, Guid.NewGuid(), default);
        var bill = Assert.Single((await api.ConnectionsAsync("projects", project.Id, default)).Actions);
        // The project's single connection action carries the id used to draft its invoice.
        var draft = await api.ProjectInvoiceDraftAsync(bill.Id!.Value, default);
        Assert.Equal(("invoices", new RecordSource("projects", project.Id, project.Revision)), (draft.Definition.Key, draft.Source));
        var drafted = draft.Values["line_items"][0];
        // The draft bills all 12.5 hours at the project's rate. The price comes back as "300", not
        // "300.00".
        Assert.Equal(("12.5", "300"), (drafted.GetProperty("quantity").GetString(), drafted.GetProperty("unit_price").GetString()));
        // As the item editor sends the drafted line back: ten of the hours, with VAT.
        var line = Line(drafted.GetProperty("item_name").GetString()!, 10, 300, "VAT");
        var preview = await api.ProjectInvoicePreviewAsync(draft.Source, new Dictionary<string, object?> { ["line_items"] = new[] { line } }, default);
        // 10 × 300 = 3000, plus 16% VAT of 480, gives 3480.00. 12.5 − 10 leaves 2.5 hours
        // unbilled.
        Assert.Equal([("Total", "3480.00"), ("Hours left unbilled", "2.5")], preview.Summary.Select(m => (m.Label, m.Value)));
        var invoice = await api.SaveRecordAsync("invoices", null, null, Invoice(draft.Values["customer"].GetString()!, line), Guid.NewGuid(), default, draft.Source);
        var record = (await api.RecordAsync("invoices", invoice.Id, default)).Record;
        Assert.Equal(("Acme", "3480.00"), (RecordValues.Text(record, "customer"), RecordValues.Text(record, "total")));
        // A later draft for the same project offers only the 2.5 hours still unbilled.
        Assert.Equal("2.5", (await api.ProjectInvoiceDraftAsync(project.Id, default)).Values["line_items"][0].GetProperty("quantity").GetString());
    }

    [Fact]
    public async Task An_offer_is_hired_as_an_employee_linked_to_it()
    {
        var (api, _) = await Harness.SignedIn(new ObbeLioServer());
        var offer = await api.SaveRecordAsync("offers", null, null, new Dictionary<string, object?> { ["name"] = "Bwalya Mumba", ["department"] = "Stores", ["branch"] = "Kabulonga" }, Guid.NewGuid(), default);
        var hire = Assert.Single((await api.ConnectionsAsync("offers", offer.Id, default)).Actions);
        var draft = await api.HireDraftAsync(hire.Id!.Value, default);
        // The hire draft targets employees and pins the offer at its current revision.
        Assert.Equal(("employees", new RecordSource("offers", offer.Id, offer.Revision)), (draft.Definition.Key, draft.Source));
        // The employee form sends the drafted fields and no signed contract.
        var values = draft.Values.ToDictionary(v => v.Key, v => (object?)v.Value.GetString());
        values["employee_field_1"] = null;
        var employee = await api.SaveRecordAsync("employees", null, null, values, Guid.NewGuid(), default, draft.Source);
        var hired = Assert.Single((await api.EmployeesAsync("Bwalya", default)).Data);
        // The hired employee takes the offer's department and branch and is expected to get code
        // E004.
        Assert.Equal(("E004", "Stores", "Kabulonga"), (hired.Code, hired.Department, hired.Branch));
        // The new employee shows up as the only item of the offer's only connection group.
        Assert.Equal(employee.Id, Assert.Single(Assert.Single((await api.ConnectionsAsync("offers", offer.Id, default)).Groups).Items).Id);
    }

    [Fact]
    public async Task An_item_line_takes_its_tax_unit_and_product_from_the_lookups()
    {
        var (api, _) = await Harness.SignedIn(new ObbeLioServer());
        var vat = Assert.Single((await api.LookupAsync("taxes", "vat", default)).Options);
        var box = Assert.Single((await api.LookupAsync("product-units", "box", default)).Options);
        var oil = Assert.Single((await api.LookupAsync("products", "cooking oil", default)).Options);
        // The option values are parsed as long ids for the product and unit. The tax is passed by
        // its option value.
        var line = new QuotationLine(null, oil.Label, "", 2, 64.99m, long.Parse(oil.Value), long.Parse(box.Value), [vat.Value]);
        var totals = await api.BusinessDocumentPreviewAsync("invoices", new Dictionary<string, object?> { ["line_items"] = new[] { line } }, default);
        // 2 × 64.99 = 129.98. 16% of that is 20.7968, shown as 20.80, for a total of 150.78.
        Assert.Equal((129.98m, 20.80m, 150.78m), (totals.Subtotal, totals.Tax, totals.Total));
        var saved = await api.SaveRecordAsync("invoices", null, null, Invoice("Acme", line), Guid.NewGuid(), default);
        var stored = (await api.RecordAsync("invoices", saved.Id, default)).Record.Values["line_items"][0];
        // The stored line keeps product id 102, the chosen unit's id and "VAT" as its tax.
        Assert.Equal((102L, long.Parse(box.Value), "VAT"), (stored.GetProperty("product_id").GetInt64(), stored.GetProperty("unit_id").GetInt64(), stored.GetProperty("taxes")[0].GetString()));
    }

    /// <summary>Changes one byte of every answer body in transit, keeping its headers, or, given a name, serves the file under it instead.</summary>
    private sealed class Corrupting(HttpMessageHandler server, string? name = null) : DelegatingHandler(server)
    {
        /// <summary>
        /// Replaces the response content with a copy that keeps every original content header.
        /// Without a name, one bit of the first byte is flipped. With a name, the bytes stay intact
        /// but the Content-Disposition header names that file instead.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var answer = await base.SendAsync(request, ct);
            // XOR with 1 flips the lowest bit of the first byte, so the body's length stays the
            // same while its content differs.
            var bytes = await answer.Content.ReadAsByteArrayAsync(ct); if (name is null) bytes[0] ^= 1;
            var content = new ByteArrayContent(bytes);
            // The original headers are copied so that only the body, or only the file name,
            // differs from what the server sent.
            foreach (var header in answer.Content.Headers) content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            // The name is wrapped in quotes, as a quoted filename parameter of the header.
            if (name is not null) content.Headers.ContentDisposition = new("attachment") { FileName = '"' + name + '"' };
            answer.Content = content;
            return answer;
        }
    }

    [Fact]
    public async Task An_uploaded_employee_attachment_downloads_only_with_a_matching_hash_and_a_safe_name()
    {
        var server = new ObbeLioServer();
        var (api, token) = await Harness.SignedIn(server);
        // Uploads the bytes, then saves employee 1 at its current revision with the upload's token
        // in employee_field_1. The attachment is only kept once a save links it to the record.
        async Task Attach(string name, byte[] bytes)
        {
            var upload = await api.UploadRecordFileAsync("employees", Guid.NewGuid(), name, "application/pdf", bytes, default, "attachment");
            Assert.Equal((name, "attachment", (long)bytes.Length), (upload.Name, upload.Kind, upload.Size));
            var revision = (await api.RecordAsync("employees", 1, default)).Record.Revision;
            await api.SaveRecordAsync("employees", 1, revision, new Dictionary<string, object?> { ["employee_field_1"] = new { id = upload.Token, name } }, Guid.NewGuid(), default);
        }
        var contract = "%PDF-1.7 contract"u8.ToArray();
        await Attach("contract_2025.pdf", contract);
        Assert.Equal("contract_2025.pdf", RecordValues.Text((await api.RecordAsync("employees", 1, default)).Record, "employee_field_1"));
        var file = await api.EmployeeAttachmentAsync(1, 1, default);
        Assert.Equal("contract_2025.pdf", file.FileName);
        // The download must return exactly the uploaded bytes under the stored name.
        Assert.Equal(contract, file.Bytes);

        var tampered = Harness.Api(new Corrupting(server));
        tampered.SetAccessToken(token.AccessToken);
        // A single changed bit in the body makes the download throw InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => tampered.EmployeeAttachmentAsync(1, 1, default));
        var renamed = Harness.Api(new Corrupting(server, "pay slip (1).pdf"));
        renamed.SetAccessToken(token.AccessToken);
        // Unchanged bytes are still rejected when the served name has spaces and parentheses.
        await Assert.ThrowsAsync<InvalidDataException>(() => renamed.EmployeeAttachmentAsync(1, 1, default));
        // Employee 2 has no attachment, so the server answers 404.
        Assert.Equal(404, (await Assert.ThrowsAsync<ApiException>(() => api.EmployeeAttachmentAsync(2, 1, default))).StatusCode);
        // An argument of 0 in the second place is rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => api.EmployeeAttachmentAsync(1, 0, default));
    }

    [Fact]
    public async Task An_attachment_named_with_a_space_is_kept_under_a_safe_name_and_downloads()
    {
        var (api, _) = await Harness.SignedIn(new ObbeLioServer());
        var contract = "%PDF-1.7 signed"u8.ToArray();
        var upload = await api.UploadRecordFileAsync("employees", Guid.NewGuid(), "Signed contract.pdf", "application/pdf", contract, default, "attachment");
        // The space in the name is replaced with an underscore when the file is stored.
        Assert.Equal("Signed_contract.pdf", upload.Name);
        // The employee editor sends every field, the picked file as its upload.
        var employee = (await api.RecordAsync("employees", 2, default)).Record;
        // The four text fields are read back from the record so the save sends every field, not
        // only the file.
        var values = new[] { "name", "code", "department", "branch" }.ToDictionary(key => key, key => (object?)RecordValues.Text(employee, key));
        // The file value is a dictionary with the upload token as id, the stored name, the MIME
        // type and the size.
        values["employee_field_1"] = new Dictionary<string, object?> { ["id"] = upload.Token, ["name"] = upload.Name, ["mime"] = "application/pdf", ["size"] = upload.Size };
        await api.SaveRecordAsync("employees", 2, employee.Revision, values, Guid.NewGuid(), default);
        var file = await api.EmployeeAttachmentAsync(2, 1, default);
        Assert.Equal("Signed_contract.pdf", file.FileName);
        Assert.Equal(contract, file.Bytes);
    }

    [Theory]
    [InlineData("quotations", "attachment", 10, "a.pdf")]
    [InlineData("jobs", "video", 10, "a.mp4")]
    [InlineData("jobs", "attachment", 0, "a.pdf")]
    [InlineData("employees", "image", 10 * 1024 * 1024 + 1, "a.jpg")]
    [InlineData("jobs", "attachment", 20 * 1024 * 1024 + 1, "a.pdf")]
    [InlineData("jobs", "attachment", 10, "\"\r\n")]
    public async Task A_record_file_is_refused_before_sending_when_its_workspace_kind_size_or_name_is_wrong(string resource, string kind, int size, string name)
    {
        var server = new ObbeLioServer();
        var (api, _) = await Harness.SignedIn(server);
        var sent = server.Requests.Count;
        await Assert.ThrowsAsync<ArgumentException>(() => api.UploadRecordFileAsync(resource, Guid.NewGuid(), name, "application/octet-stream", new byte[size], default, kind));
        Assert.Equal(sent, server.Requests.Count);
    }

    [Fact]
    public async Task The_employees_list_searches_and_includes_employees_created_as_records()
    {
        var (api, _) = await Harness.SignedIn(new ObbeLioServer());
        // The server starts with three employees, and "tembo" matches only E003.
        Assert.Equal(3, (await api.EmployeesAsync("", default)).Total);
        Assert.Equal("E003", Assert.Single((await api.EmployeesAsync("tembo", default)).Data).Code);
        // An employee saved as a record must also appear in the dedicated employees list.
        var hired = await api.SaveRecordAsync("employees", null, null, new Dictionary<string, object?> { ["name"] = "Bwalya Mumba", ["code"] = "E004", ["branch"] = "Kabulonga" }, Guid.NewGuid(), default);
        var listed = Assert.Single((await api.EmployeesAsync("Bwalya", default)).Data);
        Assert.Equal((hired.Id, "E004", "Kabulonga"), (listed.Id, listed.Code, listed.Branch));
    }

    [Fact]
    public async Task Accounts_lists_invoices_by_status_and_a_paid_one_in_the_journals_and_bank_lines()
    {
        var (api, _) = await Harness.SignedIn(new ObbeLioServer());
        var values = Invoice("Acme", Line("Delivery", 1, 250));
        // One untaxed line of 1 × 250 makes an invoice of 250.
        var invoice = await api.SaveRecordAsync("invoices", null, null, values, Guid.NewGuid(), default);
        var document = Assert.Single((await api.DocumentsAsync(default)).Data);
        Assert.Equal(("INV-" + invoice.Id, 250m, "ZMW", "draft"), (document.Reference, document.Amount, document.Currency, document.Status));
        // Bank and journal totals are captured first so the later checks can expect exactly one
        // new row in each.
        var (bank, journals) = ((await api.BankAsync(default)).Total, (await api.JournalsAsync(default)).Total);
        // The editor sends every field again, with the date it shows and the status chosen.
        values["date"] = RecordValues.Text((await api.RecordAsync("invoices", invoice.Id, default)).Record, "date");
        values["status"] = "paid";
        await api.SaveRecordAsync("invoices", invoice.Id, invoice.Revision, values, Guid.NewGuid(), default);
        Assert.Equal("paid", Assert.Single((await api.DocumentsAsync(default)).Data).Status);
        // Data[^1] takes the last row, where the deposit for the paid invoice is expected.
        var deposit = (await api.BankAsync(default)).Data[^1];
        Assert.Equal((bank + 1, "INV-" + invoice.Id, 250m, "matched"), ((await api.BankAsync(default)).Total, deposit.Reference, deposit.Amount, deposit.Status));
        var journal = (await api.JournalsAsync(default)).Data[^1];
        // Paying the invoice posts one journal with equal debit and credit of 250.
        Assert.Equal((journals + 1, 250m, 250m), ((await api.JournalsAsync(default)).Total, journal.Debit, journal.Credit));
    }

    [Theory]
    [InlineData("9", "10", -1)]
    [InlineData("USD 1,250.00", "USD 999.99", 1)]
    [InlineData("(45.10)", "0", -1)]
    [InlineData("2025-02-01", "2025-01-31T23:00:00+00:00", 1)]
    [InlineData("May 1", "April 30", 1)]
    [InlineData("12", "2025-01-01", -1)]
    [InlineData("alpha", "ALPHA", 0)]
    [InlineData(null, "a", -1)]
    public void Record_tables_sort_numbers_then_long_dates_then_text(string? left, string right, int sign) =>
        Assert.Equal(sign, Math.Sign(RecordValues.Compare(left!, right)));
}
