// STAND-IN (part of the ObbeLio server stand-in): the command centre, the workspace catalogue and
// module overviews, resource lists, records (read, create, update, connections, linked drafts,
// lookups, quotation and invoice previews, time billed from a project, offers hired as employees),
// record save operations (checked or stopped), record file uploads, employee attachments and the
// accounting lists. Records live in memory per resource; employees are the served company's list.
// An issued invoice posts a journal, and a paid one shows as a matched deposit in the bank lines.
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using ObbeLio.Core;

namespace ObbeLio.Stubs;

public sealed partial class ObbeLioServer
{
    private sealed class StoredRecord
    {
        public long Id;
        public int Version = 1;
        public Dictionary<string, JsonElement> Values = [];
        public RecordSource? Source;
        /// <summary>When the record was last saved, with the save's place in order, which ranks saves made at the same time.</summary>
        public (DateTimeOffset At, long Order) Saved;
        public string Revision => "r" + Version;
    }

    private sealed record Upload(string Resource, string Name, string Kind, byte[] Bytes);

    private static readonly ResourcePermissions Full = new(true, true, false, true);
    private static readonly ResourceField[] DocumentFields = [new("customer", "Customer", Required: true), new("date", "Date", "date"), new("discount", "Discount", "money"), new("line_items", "Items", "items")];
    private static readonly ResourceColumn[] DocumentColumns = [new("reference", "Reference"), new("customer", "Customer"), new("date", "Date", "date"), new("total", "Total", "money")];
    private static readonly ResourceDefinition[] Definitions =
    [
        new("employees", "Employees", "Employee", "people", Full, [new("name", "Name"), new("code", "Code"), new("department", "Department"), new("branch", "Branch")],
            [new("name", "Full name", Required: true), new("code", "Employee code"), new("department", "Department"), new("branch", "Branch"), new("employee_field_1", "Signed contract", "file")]),
        new("jobs", "Jobs", "Job", "recruitment", Full, [new("name", "Title")], [new("name", "Title", Required: true), new("advert", "Advert", "file")]),
        new("offers", "Offers", "Offer", "recruitment", Full, [new("name", "Applicant")], [new("name", "Applicant", Required: true), new("department", "Department"), new("branch", "Branch")]),
        new("quotations", "Quotations", "Quotation", "sales", Full, DocumentColumns, DocumentFields),
        new("invoices", "Invoices", "Invoice", "finance", Full, DocumentColumns, [.. DocumentFields, new("status", "Status", Options: [new("draft", "Draft"), new("issued", "Issued"), new("paid", "Paid")])]),
        new("projects", "Projects", "Project", "projects", Full, [new("name", "Name"), new("manager__label", "Manager")], [new("name", "Name", Required: true), new("manager", "Manager", Lookup: "employees"), new("customer", "Customer"), new("hours", "Hours worked", "number"), new("rate", "Hourly rate", "money")]),
        new("products", "Products", "Product", "stock", Full, [new("name", "Name"), new("sku", "SKU"), new("price", "Price", "money"), new("stock", "Stock")], [new("name", "Name", Required: true), new("sku", "SKU"), new("price", "Price", "money")]),
    ];
    private static readonly (string Key, string Title)[] Modules = [("people", "People"), ("recruitment", "Recruitment"), ("sales", "Sales & CRM"), ("finance", "Finance"), ("projects", "Projects"), ("stock", "Products & stock")];

    private readonly Dictionary<string, List<StoredRecord>> records = new() { ["jobs"] = [], ["quotations"] = [], ["invoices"] = [], ["projects"] = [] };
    private readonly Dictionary<string, Upload> uploads = [];
    private long saves;
    private readonly Dictionary<(long Employee, string Field), (string Name, byte[] Bytes)> attachments = [];
    private readonly List<BankRow> bankLines = [new(1, "2025-01-06", "Deposit Cairo Road", "DEP-1", 1250.00m, "matched"), new(2, "2025-01-07", "Card settlement", "SET-88", 310.40m, "unmatched")];
    private readonly List<JournalRow> journals = [new(1, "JV-1", "Opening balances", "2025-01-01", "posted", 5000m, 5000m)];

    private static JsonElement J(object? value) => JsonSerializer.SerializeToElement(value, ApiJson.Options);
    private static ResourceDefinition Definition(string resource) => Definitions.FirstOrDefault(d => d.Key == resource) ?? throw new Fail(404, "not_found", "No such workspace.");
    private static string Text(StoredRecord row, string key) => row.Values.TryGetValue(key, out var v) && v.ValueKind != JsonValueKind.Null ? v.ValueKind == JsonValueKind.String ? v.GetString()! : v.ToString() : "";
    private static string Title(StoredRecord row) => new[] { "name", "reference", "customer" }.Select(k => Text(row, k)).FirstOrDefault(t => t.Length > 0) ?? "Record " + row.Id;

    /// <summary>A resource's records; employees are kept in step with the session's employees list, and products are the till's products.</summary>
    private List<StoredRecord> Store(string resource)
    {
        Definition(resource);
        if (resource == "products") return ProductRecords();
        var key = resource == "employees" ? "employees@" + ServedCompany : resource;
        var stored = records.TryGetValue(key, out var list) ? list : records[key] = [];
        if (resource != "employees") return stored;
        foreach (var e in employees.Where(e => stored.All(r => r.Id != e.Id)))
            stored.Add(new() { Id = e.Id, Values = new() { ["name"] = J(e.Name), ["code"] = J(e.Code), ["department"] = J(e.Department), ["branch"] = J(e.Branch) } });
        return stored;
    }

    private StoredRecord Find(string resource, long id) => Store(resource).FirstOrDefault(r => r.Id == id) ?? throw new Fail(404, "not_found", "No such record.");
    /// <summary>A record as served; a lookup field naming a record also carries "field__label", that record's title.</summary>
    private BusinessRecord Business(string resource, StoredRecord row)
    {
        var values = new Dictionary<string, JsonElement>(row.Values);
        foreach (var field in Definition(resource).Fields.Where(f => f.Lookup is not null))
            if (Store(field.Lookup!).FirstOrDefault(r => r.Id.ToString(CultureInfo.InvariantCulture) == Text(row, field.Key)) is { } chosen) values[field.Key + "__label"] = J(Title(chosen));
        return new(row.Id, Title(row), row.Revision, values, null, true, false);
    }

    // Command centre

    private static CommandFilter Filter(Call call) =>
        new(call.Q("period", "30d"), call.Q("from"), call.Q("to"), long.TryParse(call.Q("branch_id"), out var b) ? b : null, call.Q("currency") is { Length: > 0 } c ? c : null, call.Q("grain") is { Length: > 0 } g ? g : null, call.Q("segment") is { Length: > 0 } s ? s : null);

    private (DateOnly From, DateOnly To) Period(CommandFilter filter)
    {
        var today = DateOnly.FromDateTime(Now.UtcDateTime);
        if (filter.Period == "custom" && DateOnly.TryParse(filter.From, CultureInfo.InvariantCulture, out var from) && DateOnly.TryParse(filter.To, CultureInfo.InvariantCulture, out var to)) return (from, to);
        var days = filter.Period switch { "7d" => 7, "90d" => 90, _ => 30 };
        return (today.AddDays(1 - days), today);
    }

    /// <summary>The session company's branch that a branch id names (ids count from 1), or null for all.</summary>
    private static string? Branch(Session session, long? id) =>
        id is null ? null : id >= 1 && id <= session.Company.Branches.Count ? session.Company.Branches[(int)id - 1] : throw new Fail(422, "invalid_branch", "Choose one of your branches.");

    [Route("GET", "command-center/context")]
    private CommandContext CommandCentreContext(Call call)
    {
        var filter = Filter(call); var (from, to) = Period(filter); var company = call.Session!.Company;
        Branch(call.Session, filter.BranchId);
        var period = new CommandPeriod(filter.Period, filter.Period == "custom" ? "Custom" : "Last " + filter.Period, from.ToString("O"), to.ToString("O"),
            from.AddDays(from.DayNumber - to.DayNumber - 1).ToString("O"), from.AddDays(-1).ToString("O"), "Previous equal period", filter.Grain ?? "week", "Africa/Lusaka");
        return new(1, company.Id, company.Name, call.Session.User.Id, "Good day, " + call.Session.User.Name.Split(' ')[0], "Sales and people", filter.BranchId is null ? "All branches" : Branch(call.Session, filter.BranchId)!,
            filter.BranchId, company.Branches.Select((name, i) => new CommandOption((i + 1).ToString(CultureInfo.InvariantCulture), name)).ToList(), true,
            filter.Currency ?? company.Currency, [company.Currency], period,
            [new("7d", "Last 7 days"), new("30d", "Last 30 days"), new("90d", "Last 90 days"), new("custom", "Custom")],
            [new("attention", "Needs attention"), new("people", "People"), new("sales", "Sales"), new("activity", "Recent activity")],
            [new("new-invoice", "New invoice", "create", "", "invoices", ""), new("payroll", "Open payroll", "navigate", "payroll", "", "")], [], Now.ToString("O"));
    }

    [Route("GET", "command-center/sections/{key}")]
    private CommandSection CommandCentreSection(Call call)
    {
        var filter = Filter(call); var (from, to) = Period(filter); var branch = Branch(call.Session!, filter.BranchId);
        var currency = filter.Currency ?? call.Session!.Company.Currency;
        var staff = employees.Where(e => branch is null || e.Branch == branch).ToList();
        var unpaid = staff.Count(e => e.PayrollStatus == "missing_salary");
        var sold = Invoiced(from, to);
        var recent = Definitions.SelectMany(d => Store(d.Key).Select(r => (Definition: d, Row: r)))
            .Where(x => DateOnly.FromDateTime(x.Row.Saved.At.UtcDateTime) is var day && day >= from && day <= to).OrderByDescending(x => x.Row.Saved.Order).Take(10).ToList();
        CommandSection Section(string title, string state, IReadOnlyList<CommandMetric> metrics, IReadOnlyList<CommandRow> rows, IReadOnlyList<CommandAlert> alerts) =>
            new(call.Value("key"), title, state, Now.ToString("O"), "Computed from the records in the chosen period and branch.", metrics, [], rows, alerts, []);
        return call.Value("key") switch
        {
            "attention" => Section("Needs attention", unpaid > 0 ? "ready" : "empty", [], [],
                unpaid > 0 ? [new("missing-salary", "Employees without a salary", unpaid, "warning", "missing-salary", false)] : []),
            "people" => Section("People", staff.Count > 0 ? "ready" : "empty",
                [new("headcount", "Employees", staff.Count.ToString(CultureInfo.InvariantCulture), null, null, "current", "count", null, "Active employees in scope.", null!, "")], [], []),
            "sales" => Section("Sales", sold.Count > 0 ? "ready" : "empty",
                [new("invoiced", "Invoiced", sold.Sum(r => decimal.Parse(Text(r, "total"), CultureInfo.InvariantCulture)).ToString("0.00", CultureInfo.InvariantCulture), null, null, "current", "money", currency, "Invoices dated in the period.", null!, "")],
                sold.Select(r => new CommandRow(r.Id, Title(r), Text(r, "customer"), Text(r, "total"), Text(r, "date"), "invoices", "/account/invoices/" + r.Id)).ToList(), []),
            "activity" => Section("Recent activity", recent.Count > 0 ? "ready" : "empty", [],
                recent.Select(x => new CommandRow(x.Row.Id, Title(x.Row), x.Definition.Singular, "", x.Row.Saved.At.ToString("yyyy-MM-dd HH:mm"), x.Definition.Key, "/account/" + x.Definition.Key + "/" + x.Row.Id)).ToList(), []),
            _ => throw new Fail(404, "not_found", "No such section.")
        };
    }

    private List<StoredRecord> Invoiced(DateOnly from, DateOnly to) =>
        records["invoices"].Where(r => DateOnly.TryParse(Text(r, "date"), CultureInfo.InvariantCulture, out var d) && d >= from && d <= to).ToList();

    [Route("GET", "command-center/details/{key}")]
    private CommandDetail CommandCentreDetail(Call call)
    {
        if (call.Value("key") != "missing-salary") throw new Fail(404, "not_found", "No such drill-down.");
        var filter = Filter(call); var branch = Branch(call.Session!, filter.BranchId);
        var rows = employees.Where(e => e.PayrollStatus == "missing_salary" && (branch is null || e.Branch == branch))
            .Select(e => new CommandRow(e.Id, e.Name, e.Department + " · " + e.Branch, "", "", "employees", "/account/employees/" + e.Id)).ToList();
        return new("missing-salary", "Employees without a salary", branch ?? "All branches", "Current snapshot", filter.Currency ?? call.Session!.Company.Currency,
            rows.Skip((call.Page - 1) * 25).Take(25).ToList(), call.Page, 25, rows.Count, Now.ToString("O"));
    }

    // Catalogue, overviews and resource lists

    [Route("GET", "workspaces/catalog")]
    private WorkspaceCatalog Catalog(Call call) =>
        new(Modules.Select(m => new WorkspaceModule(m.Key, m.Title, m.Key, Definitions.Where(d => d.Module == m.Key).Select(d => d.Key).ToList())).ToList(), Definitions, call.Session!.Company.Name);

    [Route("GET", "workspaces/modules/{group}/overview")]
    private WorkspaceOverview Overview(Call call)
    {
        var resources = Definitions.Where(d => d.Module == call.Value("group")).ToList();
        if (resources.Count == 0) throw new Fail(404, "not_found", "No such module.");
        var metrics = resources.Select(d => new WorkspaceMetric(d.Title, Store(d.Key).Count.ToString(CultureInfo.InvariantCulture), "records", d.Key)).ToList();
        // People are charted by department; other modules by resource.
        var series = call.Value("group") == "people"
            ? employees.GroupBy(e => e.Department).Select(g => new WorkspaceChartValue(g.Key, g.Count())).ToList()
            : resources.Select(d => new WorkspaceChartValue(d.Title, Store(d.Key).Count)).ToList();
        return new(metrics, call.Value("group") == "people" ? "Employees by department" : "Records", series, Now.ToString("O"));
    }

    [Route("GET", "workspaces/{resource}")]
    private ResourcePage Resource(Call call)
    {
        const int perPage = 20;
        var search = call.Q("search");
        var found = Store(call.Value("resource")).Where(r => Title(r).Contains(search, StringComparison.OrdinalIgnoreCase) || r.Values.Values.Any(v => v.ValueKind == JsonValueKind.String && v.GetString()!.Contains(search, StringComparison.OrdinalIgnoreCase))).ToList();
        return new(Definition(call.Value("resource")), found.Skip((call.Page - 1) * perPage).Take(perPage).Select(r => Business(call.Value("resource"), r)).ToList(), call.Page, perPage, found.Count);
    }

    [Route("GET", "workspaces/{resource}/{id}")]
    private ResourceDetail Record(Call call) => new(Definition(call.Value("resource")), Business(call.Value("resource"), Find(call.Value("resource"), call.Id("id"))));

    [Route("GET", "workspaces/{resource}/{id}/connections")]
    private RecordConnectionsResult Connections(Call call)
    {
        var (resource, id) = (call.Value("resource"), call.Id("id"));
        Find(resource, id);
        var linked = Definitions.SelectMany(d => Store(d.Key).Where(r => r.Source?.Resource == resource && r.Source.Id == id).Select(r => (Resource: d.Key, Row: r))).ToList();
        var groups = linked.GroupBy(l => l.Resource).Select(g => new RecordConnectionGroup(g.Key, Definition(g.Key).Title, g.Count(),
            g.TakeLast(5).Select(l => new RecordConnectionLink(g.Key, l.Row.Id, Title(l.Row), "/account/" + g.Key + "/" + l.Row.Id)).ToList())).ToList();
        List<RecordConnectionAction> actions = resource switch
        {
            "quotations" => [new("convert", "Convert to invoice", "convert-quotation", "invoices", id, [], "")],
            "projects" => [new("bill", "Bill time", "bill-time", "invoices", id, [], "")],
            "offers" => [new("hire", "Hire applicant", "hire", "employees", id, [], "")],
            _ => []
        };
        return new(resource, id, groups, actions, [new("Linked records", linked.Count.ToString(CultureInfo.InvariantCulture))]);
    }

    // Saving records

    [Route("POST", "workspaces/{resource}")]
    private ResourceSaved Create(Call call) => Save(call, null);

    [Route("PUT", "workspaces/{resource}/{id}")]
    private ResourceSaved Update(Call call) => call.Value("resource") == "employees" ? throw new Fail(405, "method_not_allowed", "Employees are saved with POST.") : Save(call, call.Id("id"));

    /// <summary>Employees are updated with POST to their record.</summary>
    [Route("POST", "workspaces/{resource}/{id}")]
    private ResourceSaved UpdateEmployee(Call call) => call.Value("resource") != "employees" ? throw new Fail(405, "method_not_allowed", "Use PUT to update this record.") : Save(call, call.Id("id"));

    private ResourceSaved Save(Call call, long? id)
    {
        if (RecordOperationKey(call) is { } stopped && recordOperations.TryGetValue(stopped, out var earlier) && earlier is null) throw new Fail(409, "operation_stopped", "This save was stopped. Save again to send it.");
        var resource = call.Value("resource");
        var definition = Definition(resource);
        var values = call.Body.TryGetProperty("values", out var v) ? v.Deserialize<Dictionary<string, JsonElement>>(ApiJson.Options)! : [];
        var revision = call.Text("revision");
        var source = call.Body.TryGetProperty("source", out var s) && s.ValueKind == JsonValueKind.Object ? s.Deserialize<RecordSource>(ApiJson.Options) : null;
        // A linked record is refused when its source changed after the draft was made.
        if (source is not null && Find(source.Resource, source.Id).Revision != source.Revision) throw new Fail(409, "source_changed", "The source record changed. Open the draft again.");
        var row = id is null ? new StoredRecord { Id = NextId(), Source = source } : Find(resource, id.Value);
        if (id is not null && revision != row.Revision) throw new Fail(409, "stale_revision", "This record was changed by someone else. Reload it before saving.");
        // A refused save leaves the record as it was.
        var before = new Dictionary<string, JsonElement>(row.Values);
        try
        {
            foreach (var (key, value) in values)
            {
                var field = definition.Fields.FirstOrDefault(f => f.Key == key) ?? throw new Fail(422, "validation_failed", "Unknown field " + key + ".");
                if (field.Kind == "file") { if (!AttachFile(resource, row, key, value)) continue; }
                else row.Values[key] = field.Kind == "items" ? J(Lines(value)) : value;
            }
            if (definition.Fields.FirstOrDefault(f => f.Required && Text(row, f.Key).Length == 0) is { } missing) throw new Fail(422, "validation_failed", missing.Label + " is required.");
        }
        catch (Fail) { row.Values = before; throw; }
        if (resource is "quotations" or "invoices")
        {
            var (subtotal, tax) = Totals(row.Values.GetValueOrDefault("line_items"));
            row.Values["total"] = J((subtotal - Amount(row.Values.GetValueOrDefault("discount")) + tax).ToString("0.00", CultureInfo.InvariantCulture));
            if (id is null) row.Values["reference"] = J((resource == "quotations" ? "QUO-" : "INV-") + row.Id);
            if (Text(row, "date").Length == 0) row.Values["date"] = J(DateOnly.FromDateTime(Now.UtcDateTime).ToString("O"));
            if (resource == "invoices" && Text(row, "status").Length == 0) row.Values["status"] = J("draft");
        }
        if (id is null) Store(resource).Add(row); else row.Version++;
        row.Saved = (Now, ++saves);
        if (resource == "employees")
        {
            var index = employees.FindIndex(e => e.Id == row.Id);
            var entry = new EmployeeRow(row.Id, Text(row, "name"), Text(row, "code"), Text(row, "department"), Text(row, "branch"), "active", index < 0 ? "missing_salary" : employees[index].PayrollStatus);
            if (index < 0) { employees.Add(entry); months[row.Id] = Now.ToString("yyyy-MM"); } else employees[index] = entry;
        }
        var saved = new ResourceSaved(row.Id, resource, row.Revision, id is null ? definition.Singular + " created." : "Changes saved.");
        if (RecordOperationKey(call) is { } operation) recordOperations[operation] = saved;
        return saved;
    }

    // Record save operations: each applied save's Idempotency-Key keeps its receipt; a stopped one keeps null.

    private readonly Dictionary<Guid, ResourceSaved?> recordOperations = [];

    private static Guid? RecordOperationKey(Call call) => call.Message.Headers.TryGetValues("Idempotency-Key", out var keys) && Guid.TryParse(keys.First(), out var id) ? id : null;

    /// <summary>GET checks a save; POST stops it for good unless it already arrived, which keeps its receipt.</summary>
    [Route("GET", "workspaces/operation/{id}")]
    [Route("POST", "workspaces/operation/{id}")]
    private ResourceOperation RecordOperation(Call call)
    {
        if (!Guid.TryParse(call.Value("id"), out var id)) throw new Fail(404, "not_found", "No such operation.");
        if (recordOperations.TryGetValue(id, out var saved)) return new(true, saved, saved is null);
        if (call.Method == HttpMethod.Get) return new(false, null);
        recordOperations[id] = null;
        return new(true, null, true);
    }

    /// <summary>
    /// A file field names an upload by its token (as "id"); the file then belongs to the record. A
    /// value naming no upload keeps the stored file, and an empty value removes it.
    /// </summary>
    private bool AttachFile(string resource, StoredRecord row, string key, JsonElement value)
    {
        var token = value.ValueKind == JsonValueKind.Object && value.TryGetProperty("id", out var t) ? t.ToString() : value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
        if (token.Length == 0) { row.Values.Remove(key); attachments.Remove((row.Id, key)); return true; }
        if (!uploads.Remove(token, out var upload)) return false;
        if (upload.Resource != resource) throw new Fail(422, "validation_failed", "This file was uploaded for another workspace.");
        row.Values[key] = J(upload.Name);
        attachments[(row.Id, key)] = (upload.Name, upload.Bytes);
        return true;
    }

    private static decimal Amount(JsonElement value) =>
        decimal.TryParse(value.ValueKind == JsonValueKind.String ? value.GetString() : value.ValueKind == JsonValueKind.Number ? value.GetRawText() : "", NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) ? amount : 0;

    /// <summary>Lines as stored: sent as name (or item_name), description, quantity, unit_price, taxes and the optional product_id, unit_id and hsn_sac_code; amount is computed.</summary>
    private static List<Dictionary<string, object?>> Lines(JsonElement lines) => lines.ValueKind != JsonValueKind.Array ? [] : lines.EnumerateArray().Select(line =>
    {
        string Field(string key) => line.TryGetProperty(key, out var v) && v.ValueKind != JsonValueKind.Null ? v.ValueKind == JsonValueKind.String ? v.GetString()! : v.GetRawText() : "";
        long? Reference(string key) => long.TryParse(Field(key), NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : null;
        var (quantity, price) = (Amount(line.TryGetProperty("quantity", out var q) ? q : default), Amount(line.TryGetProperty("unit_price", out var p) ? p : default));
        if (quantity <= 0 || price < 0) throw new Fail(422, "validation_failed", "Each item needs a quantity above zero and a price.");
        return new Dictionary<string, object?>
        {
            ["item_name"] = Field("name") is { Length: > 0 } name ? name : Field("item_name"), ["description"] = Field("description"), ["quantity"] = quantity, ["unit_price"] = price,
            ["amount"] = decimal.Round(quantity * price, 2, MidpointRounding.AwayFromZero), ["taxes"] = line.TryGetProperty("taxes", out var t) && t.ValueKind == JsonValueKind.Array ? t.EnumerateArray().Select(x => x.GetString()).ToList() : new List<string?>(),
            ["product_id"] = Reference("product_id"), ["unit_id"] = Reference("unit_id"), ["hsn_sac_code"] = Field("hsn_sac_code") is { Length: > 0 } code ? code : null
        };
    }).ToList();

    /// <summary>Each line is rounded to cents before it is added; each tax of a line (from Taxes) carries its rate on the line's amount.</summary>
    private static (decimal Subtotal, decimal Tax) Totals(JsonElement lines)
    {
        var stored = Lines(lines);
        var subtotal = stored.Sum(l => (decimal)l["amount"]!);
        var tax = stored.Sum(l => Taxes.Where(t => ((IEnumerable<string?>)l["taxes"]!).Contains(t.Code)).Sum(t => decimal.Round((decimal)l["amount"]! * t.Rate, 2, MidpointRounding.AwayFromZero)));
        return (subtotal, tax);
    }

    [Route("POST", "workspaces/{resource}/preview")]
    private QuotationReview Preview(Call call)
    {
        if (call.Value("resource") is not ("quotations" or "invoices")) throw new Fail(404, "not_found", "No preview for this workspace.");
        var values = call.Body.TryGetProperty("values", out var v) ? v : default;
        var lines = values.ValueKind == JsonValueKind.Object && values.TryGetProperty("line_items", out var l) ? l : default;
        var discount = values.ValueKind == JsonValueKind.Object && values.TryGetProperty("discount", out var d) ? Amount(d) : 0;
        var (subtotal, tax) = Totals(lines);
        return new(call.Session!.Company.Currency, subtotal, discount, tax, subtotal - discount + tax);
    }

    [Route("GET", "workspaces/quotations/{id}/invoice-draft")]
    private LinkedRecordDraft InvoiceDraft(Call call)
    {
        var quotation = Find("quotations", call.Id("id"));
        var values = new Dictionary<string, JsonElement> { ["customer"] = quotation.Values["customer"], ["line_items"] = quotation.Values.GetValueOrDefault("line_items", J(Array.Empty<object>())) };
        return new(Definition("invoices"), values, new("quotations", quotation.Id, quotation.Revision), [new("Quotation total", Text(quotation, "total"))]);
    }

    /// <summary>Hours on a project not yet on an invoice billed from it.</summary>
    private decimal Unbilled(StoredRecord project) => Amount(project.Values.GetValueOrDefault("hours")) - records["invoices"]
        .Where(r => r.Source is { Resource: "projects" } s && s.Id == project.Id).SelectMany(r => Lines(r.Values.GetValueOrDefault("line_items"))).Sum(l => (decimal)l["quantity"]!);

    [Route("GET", "workspaces/projects/{id}/invoice-draft")]
    private LinkedRecordDraft ProjectInvoiceDraft(Call call)
    {
        var project = Find("projects", call.Id("id"));
        var hours = Unbilled(project);
        if (hours <= 0) throw new Fail(422, "nothing_to_bill", "This project has no unbilled hours.");
        var line = new Dictionary<string, object?> { ["item_name"] = "Time on " + Title(project), ["description"] = "", ["quantity"] = hours, ["unit_price"] = Amount(project.Values.GetValueOrDefault("rate")), ["taxes"] = Array.Empty<string>() };
        var values = new Dictionary<string, JsonElement> { ["customer"] = J(Text(project, "customer")), ["line_items"] = J(new[] { line }) };
        return new(Definition("invoices"), values, new("projects", project.Id, project.Revision), [new("Unbilled hours", hours.ToString("0.##", CultureInfo.InvariantCulture))]);
    }

    /// <summary>The invoice billed from a project as it stands: its total and the hours it leaves unbilled.</summary>
    [Route("POST", "workspaces/projects/{id}/invoice-preview")]
    private LinkedInvoicePreview ProjectInvoicePreview(Call call)
    {
        var project = Find("projects", call.Id("id"));
        var lines = call.Body.TryGetProperty("values", out var v) && v.ValueKind == JsonValueKind.Object && v.TryGetProperty("line_items", out var l) ? l : default;
        var (subtotal, tax) = Totals(lines);
        var left = Unbilled(project) - Lines(lines).Sum(x => (decimal)x["quantity"]!);
        return new([new("Total", (subtotal + tax).ToString("0.00", CultureInfo.InvariantCulture)), new("Hours left unbilled", left.ToString("0.##", CultureInfo.InvariantCulture))]);
    }

    [Route("GET", "workspaces/offers/{id}/hire-draft")]
    private LinkedRecordDraft HireDraft(Call call)
    {
        var offer = Find("offers", call.Id("id"));
        var values = new Dictionary<string, JsonElement> { ["name"] = J(Text(offer, "name")), ["code"] = J("E" + (employees.Count + 1).ToString("D3")), ["department"] = J(Text(offer, "department")), ["branch"] = J(Text(offer, "branch")) };
        return new(Definition("employees"), values, new("offers", offer.Id, offer.Revision));
    }

    private static readonly (string Code, string Name, decimal Rate)[] Taxes = [("VAT", "VAT 16%", 0.16m)];
    private static readonly string[] Units = ["Each", "Hour", "Kilogram", "Litre", "Box"];

    /// <summary>Options of a resource's records (products are the till's products), or of the taxes and product units that item lines use.</summary>
    [Route("GET", "workspaces/lookups/{key}")]
    private LookupResult Lookup(Call call)
    {
        var include = call.Q("include").Split(',', StringSplitOptions.RemoveEmptyEntries);
        var all = call.Value("key") switch
        {
            "taxes" => Taxes.Select(t => new FieldOption(t.Code, t.Name)),
            "product-units" => Units.Select((u, i) => new FieldOption((i + 1).ToString(CultureInfo.InvariantCulture), u)),
            var key => Store(key).Select(r => new FieldOption(r.Id.ToString(CultureInfo.InvariantCulture), Title(r)))
        };
        return new(all.Where(o => include.Contains(o.Value) || o.Label.Contains(call.Q("search"), StringComparison.OrdinalIgnoreCase)).Take(20 + include.Length).ToList());
    }

    // Files

    [Route("POST", "workspaces/{resource}/uploads")]
    private CatalogueUpload UploadRecordFile(Call call)
    {
        var resource = call.Value("resource");
        if (resource is not ("jobs" or "employees")) throw new Fail(422, "validation_failed", "Files can't be attached to this workspace.");
        if (call.Message.Content is not MultipartFormDataContent form) throw new Fail(415, "unsupported_media_type", "Send the file as multipart form data.");
        var kind = form.FirstOrDefault(p => p.Headers.ContentDisposition?.Name?.Trim('"') == "kind")?.ReadAsStringAsync().GetAwaiter().GetResult() ?? "";
        var file = form.FirstOrDefault(p => p.Headers.ContentDisposition?.Name?.Trim('"') == "file") ?? throw new Fail(422, "validation_failed", "Choose a file.");
        var bytes = file.ReadAsByteArrayAsync().GetAwaiter().GetResult();
        // The file is kept under a safe name, as a server keeps it: a character other than a letter, digit, ".", "-" or "_" becomes "_".
        var name = string.Concat((file.Headers.ContentDisposition!.FileNameStar ?? file.Headers.ContentDisposition.FileName?.Trim('"') ?? "").Select(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_' ? c : '_'));
        if (kind is not ("image" or "attachment") || bytes.Length == 0) throw new Fail(422, "validation_failed", "Choose a photo or attachment.");
        var token = Secret();
        uploads[token] = new(resource, name, kind, bytes);
        return new(token, name, kind, bytes.Length);
    }

    [Route("GET", "workspaces/employees/{id}/fields/{field}/file")]
    private HttpResponseMessage AttachmentFile(Call call)
    {
        if (!attachments.TryGetValue((call.Id("id"), "employee_field_" + call.Value("field")), out var file)) throw new Fail(404, "not_found", "This employee has no such attachment.");
        var answer = new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new ByteArrayContent(file.Bytes) };
        answer.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        answer.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") { FileName = "\"" + file.Name + "\"" };
        answer.Headers.Add("X-Content-SHA256", Convert.ToHexString(SHA256.HashData(file.Bytes)).ToLowerInvariant());
        return answer;
    }

    // Accounting

    private static PageResult<T> Paged<T>(Call call, List<T> rows) => new(rows.Skip((call.Page - 1) * 25).Take(25).ToList(), call.Page, 25, rows.Count);

    [Route("GET", "accounting/documents")]
    private PageResult<DocumentRow> Documents(Call call) =>
        Paged(call, records["invoices"].Select(r => new DocumentRow(r.Id, Text(r, "reference"), Text(r, "customer"), "invoice", Text(r, "date"), Amount(r.Values["total"]), Text(r, "status"), call.Session!.Company.Currency)).ToList());

    [Route("GET", "accounting/bank-lines")]
    private PageResult<BankRow> BankLines(Call call) =>
        Paged(call, [.. bankLines, .. records["invoices"].Where(r => Text(r, "status") == "paid").Select(r => new BankRow(r.Id, Text(r, "date"), "Payment from " + Text(r, "customer"), Text(r, "reference"), Amount(r.Values["total"]), "matched"))]);

    [Route("GET", "accounting/journals")]
    private PageResult<JournalRow> Journals(Call call) =>
        Paged(call, [.. journals, .. records["invoices"].Where(r => Text(r, "status") != "draft").Select(r => new JournalRow(r.Id, "JV-" + Text(r, "reference"), "Invoice to " + Text(r, "customer"), Text(r, "date"), "posted", Amount(r.Values["total"]), Amount(r.Values["total"])))]);
}
