// STAND-IN (part of the ObbeLio server stand-in): payroll. Salaries and the month's payslips,
// calculation profiles and policy terms, coverage reviews, company setup, pay items, additional
// payroll, corrections with their settlement, payslips, configuration checks, the audit trail and
// saved comparisons. Every payroll write is a POST payroll/{action} carrying an operation id; it is
// recorded, so the operation can be checked or stopped later, and it adds an audit event. Amounts
// are plain: no statutory calculation is made (deductions are zero), only what the answers need.
using System.Text.Json;
using ObbeLio.Core;

namespace ObbeLio.Stubs;

public sealed partial class ObbeLioServer
{
    private sealed record Salary(decimal Gross, decimal Basic, int Revision);
    private sealed record Slip(long Id, long EmployeeId, string Period, decimal Gross, decimal Basic, string Status, string Purpose, int Revision = 1, long? CorrectionId = null);
    private sealed record Correction(long Id, long PayslipId, string Status, string Reason, long GrossMinor, long BasicMinor, int Revision, string CreatedAt, string? DecisionReason = null, string? DecisionAt = null);
    private sealed record PayItem(long Id, long EmployeeId, string Period, string Kind, string Code, long AmountMinor, string Status, int Revision, JsonElement Input, JsonElement Evidence, List<(int Revision, string Action, string At)> History);
    private sealed record AuditEntry(string Id, string Action, string Title, string Actor, string Record, string CreatedAt, string RecordKind, long? RecordId, IReadOnlyList<PayslipLine> Rows);
    private sealed record Rule(string Key, string Title, string Category, IReadOnlyList<CoverageFactField> Facts);
    private sealed record Term(string Key, string Title, string Category, string Type, string Legal);

    private readonly Dictionary<long, Salary> salaries = new() { [1] = new(12000m, 9000m, 1), [2] = new(15000m, 11000m, 1) };
    private readonly List<Slip> slips = [];
    private readonly Dictionary<Guid, PayrollReceipt> payrollOperations = [];
    private readonly HashSet<Guid> payrollStopped = [];
    private readonly List<AuditEntry> payrollAudit = [];
    private readonly List<PayrollProfile> payrollProfiles = [];
    private readonly List<PayrollPack> payrollPacks = [new(41, "Zambia payroll", "2025.1", "2025-01-01", null, "pack-41")];
    private readonly Dictionary<string, List<PolicyTermVersion>> policyTerms = [];
    private readonly List<(string Scope, string Rule, CoverageHistory Entry, JsonElement Facts)> coverageReviews = [];
    private readonly Dictionary<string, string?> companyProfile = new() { ["legal_name"] = "Lusaka Trading Ltd" };
    private readonly Dictionary<string, string?> companyStatutory = [];
    private int companyRevision = 1;
    private readonly List<PayItem> payItems = [];
    private readonly HashSet<string> reviewedPayItems = [];
    private readonly List<Correction> corrections = [];
    private readonly List<PayrollScenario> scenarios = [];

    // The published catalogues a pack carries: coverage rules and policy terms.
    private static readonly Rule[] RuleCatalogue =
    [
        new("nhima_membership", "NHIMA membership", "statutory", [new("employee_count", "Employees on payroll", "integer")]),
        new("skills_levy", "Skills development levy", "statutory", [new("registered", "Registered with the levy office", "boolean")])
    ];
    private static readonly Term[] TermCatalogue =
    [
        new("napsa_employee_rate", "NAPSA employee rate", "statutory", "rate_basis_points", "500"),
        new("napsa_ceiling", "NAPSA monthly ceiling", "statutory", "money_minor", "2934000"),
        new("weekly_hours", "Normal weekly hours", "working_time", "units_milli", "48000")
    ];

    private string EmployeeName(long id) => employees.FirstOrDefault(e => e.Id == id)?.Name ?? throw new Fail(422, "validation_failed", "No such employee.");
    private bool Can(string capability) => Capabilities.Contains(capability);
    private static string PayStamp(DateTimeOffset at) => at.ToString("yyyy-MM-dd HH:mm:ss");
    private static string PayText(JsonElement body, string name) => body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
    private static long PayLong(JsonElement body, string name) => PayMaybeLong(body, name) ?? throw new Fail(422, "validation_failed", name + " is required.");
    private static long? PayMaybeLong(JsonElement body, string name) => body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : null;
    /// <summary>Amounts arrive as JSON strings (the client writes decimals exactly) or numbers.</summary>
    private static decimal PayDecimal(JsonElement body, string name) => body.TryGetProperty(name, out var v) && (v.ValueKind == JsonValueKind.Number ? v.TryGetDecimal(out var n)
        : decimal.TryParse(v.GetString(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out n)) ? n : throw new Fail(422, "validation_failed", name + " is required.");
    private static string PayMoney(long minor) => Money.Format(minor / 100m);
    private static void PayExpect(bool current, string what) { if (!current) throw new Fail(409, "stale_revision", what + " changed since it was read. Reload and try again."); }
    private Slip FindSlip(long id) => slips.FirstOrDefault(s => s.Id == id) ?? throw new Fail(404, "not_found", "No such payslip.");
    private Correction FindCorrection(long id) => corrections.FirstOrDefault(c => c.Id == id) ?? throw new Fail(404, "not_found", "No such correction.");
    private string RunRevision(string period) => $"run-{period}-{slips.Count(s => s.Period == period)}";
    private static string SlipRevision(Slip slip) => $"slip-{slip.Id}-{slip.Revision}";
    private string AdditionalRevision(long employee, string period) => $"additional-{employee}-{period}-{slips.Count(s => s.EmployeeId == employee && s.Period == period)}";

    // Payroll home.

    [Route("GET", "payroll/workspace")]
    private PayrollWorkspace PayrollHome(Call call)
    {
        var period = call.Q("period");
        var month = slips.Where(s => s.Period == period).ToList();
        var rows = employees.Where(e => e.Name.Contains(call.Q("search"), StringComparison.OrdinalIgnoreCase)).Select(e =>
        {
            var pay = salaries.GetValueOrDefault(e.Id);
            var prepared = month.Any(s => s.EmployeeId == e.Id && s.Purpose == "Payroll");
            return new SalaryEmployee(e.Id, e.Name, e.Code, pay?.Gross ?? 0, pay?.Basic ?? 0, pay is null ? "Salary missing" : "Ready", pay is not null,
                pay is not null && !prepared, prepared, pay?.Gross ?? 0, pay?.Basic ?? 0, Can("payroll.prepare"), (pay?.Revision ?? 0).ToString());
        }).ToList();
        var payslips = month.Select(s => new WorkspacePayslip(s.Id, s.EmployeeId, EmployeeName(s.EmployeeId), s.Gross, s.Gross, 0, s.Status, s.Status == "paid" ? period + "-28" : "", s.Status != "paid", s.Status == "draft", s.Purpose)).ToList();
        var profile = payrollProfiles.LastOrDefault();
        return new(period, "ZMW", new(Can("payroll.prepare"), Can("payroll.prepare"), Can("payroll.review"), Can("payroll.prepare"), Can("payroll.settings.write"), false, Can("payroll.review")),
            rows.Count, rows.Count(r => r.Ready), rows.Count(r => r.EligibleForRun), rows.Sum(r => r.Gross), payslips.Count, payslips.Count(p => p.Status == "paid"),
            payslips.Sum(p => p.Gross), payslips.Sum(p => p.Net), rows.Skip((call.Page - 1) * 25).Take(25).ToList(), payslips, call.Page, Math.Max(1, (rows.Count + 24) / 25),
            RunRevision(period), rows.Where(r => r.EligibleForRun).Select(r => r.Id).ToList(), profile is null ? null : new(profile.Mode, profile.PackVersionId, profile.Id, profile.Digest));
    }

    // Writes and their operations.

    [Route("POST", "payroll/{action}")]
    private PayrollReceipt PayrollWrite(Call call) => Write(call, call.Value("action"));

    [Route("GET", "payroll/operation/{operation}")]
    private PayrollReceipt PayrollOperation(Call call) =>
        RecordedOperation(PayrollOperationId(call.Value("operation")), out var done) ? done with { Confirmed = true } : new("No change has arrived with this operation.", false);

    /// <summary>Stopping an operation that never arrived makes sure it never applies; a completed one stays.</summary>
    [Route("POST", "payroll/operation/{operation}")]
    private PayrollReceipt StopPayrollOperation(Call call)
    {
        var operation = PayrollOperationId(call.Value("operation"));
        if (RecordedOperation(operation, out var done)) return done with { Confirmed = true };
        payrollStopped.Add(operation);
        return new("The change was payrollStopped before it applied.", true, true);
    }

    private static Guid PayrollOperationId(string text) => Guid.TryParse(text, out var id) ? id : throw new Fail(404, "not_found", "No such operation.");

    private PayrollReceipt Write(Call call, string action)
    {
        if (!call.Message.Headers.TryGetValues("Idempotency-Key", out var keys) || !Guid.TryParse(keys.Single(), out var operation))
            throw new Fail(422, "operation_required", "A payroll change needs an operation id.");
        if (payrollStopped.Contains(operation)) throw new Fail(409, "operation_stopped", "This change was payrollStopped and will not apply.");
        if (!Can(action is "profiles" or "policy-terms" or "coverage" or "company-setup" ? "payroll.settings.write" : action is "correction-decisions" ? "payroll.review" : "payroll.prepare"))
            throw new Fail(403, "forbidden", "Your role cannot make this payroll change.");
        var body = call.Body;
        var (title, kind, id, receipt) = action switch
        {
            "salary-inputs" => SaveSalaries(body),
            "prepare-month" => PrepareMonth(body),
            "payslip-state" => ChangePayslips(body),
            "profiles" => SaveProfile(body, call.Session!.User.Id),
            "policy-terms" => SaveTerms(body),
            "coverage" => SaveCoverage(body, call.Session!.User.Id),
            "company-setup" => SaveCompany(body),
            "pay-items" => SavePayItem(body),
            "prepare-additional" => PrepareAdditional(body),
            "corrections" => ProposeCorrection(body),
            "correction-decisions" => DecideCorrection(body),
            "scenarios" => SaveScenario(body),
            _ => throw new Fail(404, "not_found", "No such payroll action: " + action)
        };
        payrollOperations[operation] = receipt;
        var rows = body.ValueKind == JsonValueKind.Object ? body.EnumerateObject().Where(p => p.Value.ValueKind is JsonValueKind.String or JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False)
            .Select(p => new PayslipLine(p.Name, p.Value.ToString(), null)).ToList() : [];
        payrollAudit.Add(new(operation.ToString("N"), action, title, call.Session!.User.Name, kind + (id is null ? "" : " #" + id), PayStamp(Now), kind, id, rows));
        return receipt;
    }

    private (string, string, long?, PayrollReceipt) SaveSalaries(JsonElement body)
    {
        var rows = body.GetProperty("rows").EnumerateArray().ToList();
        // Every row is checked before any is saved, so a stale row leaves all salaries unchanged.
        foreach (var row in rows) PayExpect((salaries.GetValueOrDefault(PayLong(row, "employee_id"))?.Revision ?? 0).ToString() == PayText(row, "revision"), "The salary of " + EmployeeName(PayLong(row, "employee_id")));
        foreach (var row in rows)
        {
            var employee = PayLong(row, "employee_id");
            salaries[employee] = new(PayDecimal(row, "gross"), PayDecimal(row, "basic"), (salaries.GetValueOrDefault(employee)?.Revision ?? 0) + 1);
        }
        return ("Salary updated", "salary", rows.Count == 1 ? PayLong(rows[0], "employee_id") : null, new($"Saved {rows.Count} salary record(s).", true));
    }

    private (string, string, long?, PayrollReceipt) PrepareMonth(JsonElement body)
    {
        var period = PayText(body, "period");
        PayExpect(PayText(body, "revision") == RunRevision(period), "The payroll run");
        var made = 0;
        foreach (var employee in body.GetProperty("employee_ids").EnumerateArray().Select(e => e.GetInt64()))
        {
            if (slips.Any(s => s.EmployeeId == employee && s.Period == period && s.Purpose == "Payroll") || salaries.GetValueOrDefault(employee) is not { } pay) continue;
            slips.Add(new(NextId(), employee, period, pay.Gross, pay.Basic, "draft", "Payroll"));
            made++;
        }
        return ("Payroll prepared", "payroll", null, new($"Prepared {made} payslip(s) for {period}.", true));
    }

    private (string, string, long?, PayrollReceipt) ChangePayslips(JsonElement body)
    {
        var status = PayText(body, "status") is "review" ? "draft" : PayText(body, "status");
        if (status is not ("draft" or "locked" or "paid")) throw new Fail(422, "validation_failed", "Choose a payslip status.");
        var ids = body.GetProperty("payslip_ids").EnumerateArray().Select(e => e.GetInt64()).ToList();
        foreach (var id in ids) { var slip = FindSlip(id); slips[slips.IndexOf(slip)] = slip with { Status = status, Revision = slip.Revision + 1 }; }
        return ("Payslip " + status, "payslip", ids.Count == 1 ? ids[0] : null, new($"{ids.Count} payslip(s) {status}.", true, PayslipId: ids.Count == 1 ? ids[0] : null));
    }

    // Settings: calculation profiles and policy terms.

    [Route("GET", "payroll/profiles")]
    private PayrollProfileSettings PayrollProfiles(Call call) => new(payrollProfiles, "profiles-" + payrollProfiles.Count, "source-1", payrollPacks, Can("payroll.settings.write"));

    private (string, string, long?, PayrollReceipt) SaveProfile(JsonElement body, long user)
    {
        var mode = PayText(body, "mode");
        long? pack = mode == "policy" ? PayMaybeLong(body, "pack_id") ?? throw new Fail(422, "validation_failed", "Choose a compliance pack.") : null;
        if (pack is not null && payrollPacks.All(p => p.Id != pack)) throw new Fail(422, "validation_failed", "Choose a published compliance pack.");
        if (PayText(body, "reason").Length == 0 || !body.TryGetProperty("confirmed", out var confirmed) || !confirmed.GetBoolean()) throw new Fail(422, "validation_failed", "Give a reason and confirm the review.");
        var from = PayText(body, "effective_at");
        if (payrollProfiles.Count > 0) payrollProfiles[^1] = payrollProfiles[^1] with { EffectiveUntil = from };
        var profile = new PayrollProfile(NextId(), mode, pack, from, null, PayMaybeLong(body, "supersedes"), HrDigest(mode + pack + from), PayText(body, "reason"), user, PayStamp(Now));
        payrollProfiles.Add(profile);
        return ("Calculation profile set", "profile", profile.Id, new("Calculation profile saved from " + from + ".", true));
    }

    private static string TermScope(long pack, string category, long? employee) => $"{pack}/{category}/{employee?.ToString() ?? "company"}";

    [Route("GET", "payroll/policy-terms")]
    private PolicyTermForm PayrollPolicyTerms(Call call)
    {
        var pack = long.TryParse(call.Q("pack"), out var p) && payrollPacks.Any(x => x.Id == p) ? p : throw new Fail(404, "not_found", "No such compliance pack.");
        var category = call.Q("category");
        long? employee = long.TryParse(call.Q("employee_id"), out var e) ? e : null;
        var versions = policyTerms.GetValueOrDefault(TermScope(pack, category, employee)) ?? [];
        var company = policyTerms.GetValueOrDefault(TermScope(pack, category, null))?.LastOrDefault();
        var own = versions.LastOrDefault();
        // The employee form inherits the company's value; the company form inherits the pack's.
        var fields = TermCatalogue.Where(t => t.Category == category).Select(t =>
        {
            var legal = JsonDocument.Parse(t.Legal).RootElement;
            var inherited = employee is not null && company?.Values.TryGetValue(t.Key, out var c) == true ? c : legal;
            JsonElement? value = own?.Values.TryGetValue(t.Key, out var o) == true ? o : null;
            return new PolicyTermField(t.Key, t.Title, t.Type, JsonDocument.Parse("{}").RootElement, employee is null ? "company" : "employee", legal, inherited, value is not null, value, true);
        }).ToList();
        return new(category.Replace('_', ' ') + " terms", category, employee, pack, call.Q("date"), new(versions.Count == 0 ? null : pack, versions.Count, versions),
            own?.VersionNumber, fields, Can("payroll.settings.write"), new([new(5, "Housing allowance", "earning")], ["basic_pay", "housing"], ["loan"]));
    }

    private (string, string, long?, PayrollReceipt) SaveTerms(JsonElement body)
    {
        var scope = TermScope(PayLong(body, "pack_version_id"), PayText(body, "category"), PayMaybeLong(body, "employee_id"));
        if (!policyTerms.TryGetValue(scope, out var versions)) policyTerms[scope] = versions = [];
        PayExpect(PayLong(body, "expected_revision") == versions.Count, "These policy terms");
        var values = body.GetProperty("values").EnumerateObject().ToDictionary(v => v.Name, v => v.Value.Clone());
        if (values.Keys.Any(k => TermCatalogue.All(t => t.Key != k || t.Category != PayText(body, "category")))) throw new Fail(422, "validation_failed", "A value is not a term of this category.");
        var version = new PolicyTermVersion(NextId(), versions.Count + 1, "published", PayText(body, "effective_from"), body.TryGetProperty("effective_until", out var until) && until.ValueKind == JsonValueKind.String ? until.GetString() : null,
            PayMaybeLong(body, "previous_version") is { } previous ? (int)previous : null, PayText(body, "reason"), values);
        versions.Add(version);
        return ("Policy terms published", "policy-terms", version.Id, new($"Version {version.VersionNumber} published.", true));
    }

    // Coverage reviews.

    [Route("GET", "payroll/coverage")]
    private CoverageWorkspace PayrollCoverage(Call call)
    {
        var pack = long.TryParse(call.Q("pack"), out var p) ? p : 0;
        long? employee = long.TryParse(call.Q("employee_id"), out var e) ? e : null;
        var scope = TermScope(pack, call.Q("category"), employee);
        var items = RuleCatalogue.Where(r => r.Category == call.Q("category")).Select(r =>
        {
            var history = coverageReviews.Where(c => c.Scope == scope && c.Rule == r.Key).ToList();
            var latest = history.LastOrDefault();
            return new CoverageRule(r.Key, r.Title, employee is null ? "company" : "employee", latest.Entry?.Decision ?? "unknown", latest.Entry?.Id, r.Facts.Select(f => f.Key).ToList(),
                latest.Entry is null ? JsonDocument.Parse("{}").RootElement : latest.Facts, r.Title + " under the published pack.", "interpretation-1", history.Select(h => h.Entry).ToList(),
                JsonDocument.Parse("[]").RootElement, r.Facts);
        }).ToList();
        return new(pack, call.Q("date"), call.Q("category"), employee, Can("payroll.settings.write"), items, items.Count(i => i.Decision == "unknown"));
    }

    private (string, string, long?, PayrollReceipt) SaveCoverage(JsonElement body, long user)
    {
        var status = PayText(body, "status");
        if (status is not ("applicable" or "not_applicable" or "unknown") || PayText(body, "summary").Length == 0) throw new Fail(422, "validation_failed", "Choose a decision and give the evidence.");
        var scope = TermScope(PayLong(body, "pack_version_id"), PayText(body, "category"), PayMaybeLong(body, "employee_id"));
        var rules = body.GetProperty("rules").EnumerateArray().Select(r => PayText(r, "rule_key")).ToList();
        if (rules.Count == 0 || rules.Any(r => RuleCatalogue.All(x => x.Key != r))) throw new Fail(422, "validation_failed", "Choose published rules.");
        foreach (var rule in rules)
        {
            var previous = coverageReviews.LastOrDefault(c => c.Scope == scope && c.Rule == rule).Entry;
            var entry = new CoverageHistory(NextId(), PayText(body, "effective_from"), null, previous?.Id, status, PayLong(body, "pack_version_id"), new(PayText(body, "summary"), body.GetProperty("facts").Clone()), user, PayStamp(Now));
            coverageReviews.Add((scope, rule, entry, body.GetProperty("facts").Clone()));
        }
        return ("Coverage reviewed", "coverage", null, new($"{rules.Count} rule(s) reviewed as {status.Replace('_', ' ')}.", true));
    }

    // Company setup.

    [Route("GET", "payroll/company-setup")]
    private CompanySetupState PayrollCompanySetup(Call call)
    {
        var profile = JsonSerializer.SerializeToElement(companyProfile);
        var statutory = JsonSerializer.SerializeToElement(companyStatutory);
        var filled = companyProfile.Values.Count(v => v is not null) + companyStatutory.Values.Count(v => v is not null);
        return new(companyRevision, profile, statutory, Can("payroll.settings.write"), Math.Min(100, filled * 10), "ZMW");
    }

    private (string, string, long?, PayrollReceipt) SaveCompany(JsonElement body)
    {
        PayExpect(PayLong(body, "revision") == companyRevision, "Company setup");
        var statutory = PayText(body, "step") == "statutory";
        // A null value clears the saved one; the currency step only confirms ZMW.
        foreach (var field in body.GetProperty("values").EnumerateObject().Where(f => f.Name is not ("currency" or "confirm")))
            (statutory ? companyStatutory : companyProfile)[field.Name] = field.Value.ValueKind == JsonValueKind.String ? field.Value.GetString() : null;
        companyRevision++;
        return ("Company details saved", "company", null, new("Company details saved.", true));
    }

    // Pay items.

    [Route("GET", "payroll/pay-items")]
    private PayItemIndex PayrollPayItems(Call call)
    {
        var found = payItems.Where(i => i.Period == call.Q("period")).ToList();
        return new(call.Q("period"), call.Page, Math.Max(1, (found.Count + 24) / 25), found.Count, Can("payroll.prepare"), Can("payroll.review"),
            found.Skip((call.Page - 1) * 25).Take(25).Select(i => new PayItemRow(i.Id, i.EmployeeId, EmployeeName(i.EmployeeId), i.Kind, i.Code, i.Period, i.AmountMinor, i.Status, i.Revision,
                PayText(i.Input, "reference"), i.Status == "draft", i.Status == "draft" && Can("payroll.review"), i.Status != "cancelled", false)).ToList());
    }

    [Route("GET", "payroll/pay-items/{id}")]
    private PayItemDetail PayrollPayItem(Call call)
    {
        var item = payItems.FirstOrDefault(i => i.Id == call.Id("id")) ?? throw new Fail(404, "not_found", "No such pay item.");
        var stored = JsonSerializer.SerializeToElement(new { kind = item.Kind, input = item.Input, calculation = new { evidence = item.Evidence } }, ApiJson.Options);
        return new(stored, item.History.Select(h => JsonSerializer.SerializeToElement(new { revision = h.Revision, action = h.Action, created_at = h.At })).ToList(), false);
    }

    [Route("POST", "payroll/pay-items/review")]
    private PayItemReview ReviewPayItem(Call call)
    {
        var input = call.Body;
        EmployeeName(PayLong(input, "employee_id"));
        var kind = PayText(input, "kind");
        if (kind.Length == 0 || PayText(input, "code").Length == 0) throw new Fail(422, "validation_failed", "Choose the pay item and its type.");
        var evidence = kind == "overtime" ? JsonSerializer.SerializeToElement(new Dictionary<string, object>
        {
            ["monthly_minutes"] = new Dictionary<string, long> { [PayText(input, "pay_period")] = input.GetProperty("time_segments").EnumerateArray()
                .Sum(s => (long)(DateTime.Parse(PayText(s, "until")) - DateTime.Parse(PayText(s, "from"))).TotalMinutes) }
        }) : JsonDocument.Parse("{}").RootElement;
        var revision = HrDigest(input.GetRawText());
        reviewedPayItems.Add(revision);
        return new(input, new(kind, PayText(input, "code"), PayMaybeLong(input, "amount_minor") ?? 0, evidence, JsonDocument.Parse("{}").RootElement), revision);
    }

    private (string, string, long?, PayrollReceipt) SavePayItem(JsonElement body)
    {
        var action = PayText(body, "action");
        if (action is "approve" or "cancel")
        {
            var held = payItems.FirstOrDefault(i => i.Id == PayLong(body, "event_id")) ?? throw new Fail(404, "not_found", "No such pay item.");
            PayExpect(held.Revision == PayLong(body, "revision"), "This pay item");
            held.History.Add((held.Revision + 1, action, PayStamp(Now)));
            payItems[payItems.IndexOf(held)] = held with { Status = action == "approve" ? "approved" : "cancelled", Revision = held.Revision + 1 };
            return ("Pay item " + (action == "approve" ? "approved" : "cancelled"), "pay-item", held.Id, new("Pay item " + (action == "approve" ? "approved." : "cancelled."), true));
        }
        if (action is not ("save" or "approve_new")) throw new Fail(422, "validation_failed", "Choose how to save the pay item.");
        // The saved amount is the reviewed one: the review revision must come from a review.
        if (!reviewedPayItems.Contains(PayText(body, "review_revision"))) throw new Fail(409, "review_required", "Review the amount again before saving.");
        var input = JsonSerializer.SerializeToElement(body.EnumerateObject().Where(p => p.Name is not ("action" or "review_revision" or "event_id" or "revision")).ToDictionary(p => p.Name, p => p.Value));
        var review = ReviewPayItem(new() { Method = HttpMethod.Post, Values = [], Query = [], Body = input, Message = new() });
        var status = action == "approve_new" ? "approved" : "draft";
        if (PayMaybeLong(body, "event_id") is { } id)
        {
            var held = payItems.FirstOrDefault(i => i.Id == id) ?? throw new Fail(404, "not_found", "No such pay item.");
            PayExpect(held.Revision == PayLong(body, "revision"), "This pay item");
            held.History.Add((held.Revision + 1, action, PayStamp(Now)));
            payItems[payItems.IndexOf(held)] = held with { Input = input, AmountMinor = review.Calculation.AmountMinor, Evidence = review.Calculation.Evidence, Status = status, Revision = held.Revision + 1 };
            return ("Pay item saved", "pay-item", id, new("Pay item saved.", true));
        }
        var item = new PayItem(NextId(), PayLong(input, "employee_id"), PayText(input, "pay_period"), review.Calculation.Kind, review.Calculation.Code, review.Calculation.AmountMinor, status, 1, input, review.Calculation.Evidence, [(1, action, PayStamp(Now))]);
        payItems.Add(item);
        return ("Pay item added", "pay-item", item.Id, new("Pay item " + (status == "draft" ? "saved as a draft." : "approved."), true));
    }

    // Additional payroll.

    [Route("POST", "payroll/review-additional")]
    private AdditionalPayrollReview ReviewAdditional(Call call)
    {
        var employee = PayLong(call.Body, "employee_id");
        var period = PayText(call.Body, "period");
        var pay = salaries.GetValueOrDefault(employee) ?? throw new Fail(422, "salary_missing", EmployeeName(employee) + " has no salary.");
        var supplement = slips.Any(s => s.EmployeeId == employee && s.Period == period);
        // Approved pay items of the month not yet on a payslip are added to the basic pay.
        var items = payItems.Where(i => i.EmployeeId == employee && i.Period == period && i.Status == "approved").ToList();
        var cash = (supplement ? 0 : (long)(pay.Gross * 100)) + items.Sum(i => i.AmountMinor);
        var earnings = items.Select(i => new { code = i.Code, amount_minor = i.AmountMinor }).Prepend(new { code = "basic_pay", amount_minor = supplement ? 0 : (long)(pay.Gross * 100) });
        var zero = new { amount_minor = 0L, employee_minor = 0L, employer_minor = 0L };
        var result = JsonSerializer.SerializeToElement(new
        {
            earnings,
            totals = new { cash_earnings_minor = cash, other_deductions_minor = 0L, net_pay_minor = cash, employer_cost_minor = cash },
            statutory = new { paye = zero, napsa = zero, nhima = zero, sdl = zero }
        });
        return new(employee, period, supplement, supplement ? "supplement" : "monthly", AdditionalRevision(employee, period), result, payrollProfiles.LastOrDefault()?.Digest ?? "existing");
    }

    private (string, string, long?, PayrollReceipt) PrepareAdditional(JsonElement body)
    {
        var employee = PayLong(body, "employee_id");
        var period = PayText(body, "period");
        PayExpect(PayText(body, "revision") == AdditionalRevision(employee, period), "The employee's payroll");
        var review = ReviewAdditional(new() { Method = HttpMethod.Post, Values = [], Query = [], Body = body, Message = new() });
        var gross = review.Result.GetProperty("totals").GetProperty("cash_earnings_minor").GetInt64() / 100m;
        var slip = new Slip(NextId(), employee, period, gross, salaries[employee].Basic, "draft", review.Supplement ? "Additional payroll" : "Payroll");
        slips.Add(slip);
        foreach (var item in payItems.Where(i => i.EmployeeId == employee && i.Period == period && i.Status == "approved").ToList()) payItems[payItems.IndexOf(item)] = item with { Status = "claimed" };
        return ("Additional payroll prepared", "payslip", slip.Id, new("Payslip prepared for " + EmployeeName(employee) + ".", true, PayslipId: slip.Id));
    }

    // Payslips, corrections and their settlement.

    [Route("GET", "payroll/payslips/{id}")]
    private SavedPayslip PayrollPayslip(Call call)
    {
        var slip = FindSlip(call.Id("id"));
        var employee = employees.First(e => e.Id == slip.EmployeeId);
        var month = DateTime.ParseExact(slip.Period + "-01", "yyyy-MM-dd", null);
        var gross = Money.Format(slip.Gross);
        var correction = corrections.LastOrDefault(c => c.PayslipId == slip.Id && c.Status == "approved");
        return new(slip.Id, employee.Name, employee.Code, slip.Period, month.ToString("yyyy-MM-dd"), month.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd"), "ZMW", slip.Status, slip.Purpose,
            slip.Status == "paid" ? slip.Period + "-28" : "", gross, gross, Money.Format(0), "Prepared from the saved salary", slip.Id, HrDigest(SlipRevision(slip)),
            [new("Pay", [new("Basic pay", Money.Format(slip.Basic), null), new("Gross pay", gross, null)])], new("not_posted", "Not posted to accounts", null, false),
            slip.Status == "paid", null, correction?.Id);
    }

    [Route("GET", "payroll/correction-editor/{payslip}")]
    private CorrectionEditor PayrollCorrectionEditor(Call call)
    {
        var slip = FindSlip(call.Id("payslip"));
        if (slip.Status != "paid") throw new Fail(422, "not_paid", "Only a paid payslip is corrected.");
        return new(slip.Id, EmployeeName(slip.EmployeeId), slip.Period, (long)(slip.Gross * 100), (long)(slip.Basic * 100), []);
    }

    private CorrectionPreview Preview(Slip slip, long gross) => new(slip.Id, null, gross > (long)(slip.Gross * 100) ? "additional_pay" : gross < (long)(slip.Gross * 100) ? "recovery" : "none",
        [new("Gross pay", PayMoney((long)(slip.Gross * 100)), PayMoney(gross), PayMoney(gross - (long)(slip.Gross * 100)))], [],
        slips.Where(s => s.EmployeeId == slip.EmployeeId && string.CompareOrdinal(s.Period, slip.Period) > 0).Select(s => new CorrectionDependent(s.Id, s.Period, s.Status)).ToList(), SlipRevision(slip));

    [Route("POST", "payroll/review-correction")]
    private CorrectionPreview ReviewCorrection(Call call) =>
        Preview(FindSlip(PayLong(call.Body, "payslip_id")), call.Body.GetProperty("changes").GetProperty("salary").GetProperty("gross").GetInt64());

    private (string, string, long?, PayrollReceipt) ProposeCorrection(JsonElement body)
    {
        var slip = FindSlip(PayLong(body, "payslip_id"));
        if (slip.Status != "paid") throw new Fail(422, "not_paid", "Only a paid payslip is corrected.");
        PayExpect(PayText(body, "revision") == SlipRevision(slip), "The payslip");
        if (PayText(body, "reason").Length == 0) throw new Fail(422, "validation_failed", "Give the reason for the correction.");
        var salary = body.GetProperty("changes").GetProperty("salary");
        var correction = new Correction(NextId(), slip.Id, "proposed", PayText(body, "reason"), salary.GetProperty("gross").GetInt64(), salary.GetProperty("basic").GetInt64(), 1, PayStamp(Now));
        corrections.Add(correction);
        return ("Correction proposed", "correction", correction.Id, new("Correction proposed for approval.", true, CorrectionId: correction.Id, PayslipId: slip.Id));
    }

    private (string, string, long?, PayrollReceipt) DecideCorrection(JsonElement body)
    {
        var correction = FindCorrection(PayLong(body, "id"));
        PayExpect(PayText(body, "revision") == correction.Revision.ToString(), "The correction");
        if (correction.Status != "proposed") throw new Fail(409, "already_decided", "This correction was already decided.");
        var decision = PayText(body, "decision");
        if (decision is not ("approved" or "rejected" or "cancelled")) throw new Fail(422, "validation_failed", "Choose a decision.");
        corrections[corrections.IndexOf(correction)] = correction with { Status = decision, Revision = correction.Revision + 1, DecisionReason = PayText(body, "reason"), DecisionAt = PayStamp(Now) };
        return ("Correction " + decision, "correction", correction.Id, new("Correction " + decision + ".", true, CorrectionId: correction.Id));
    }

    [Route("GET", "payroll/corrections")]
    private CorrectionList PayrollCorrections(Call call)
    {
        long? payslip = long.TryParse(call.Q("payslip_id"), out var p) ? p : null;
        var found = corrections.Where(c => payslip is null || c.PayslipId == payslip).OrderByDescending(c => c.Id).ToList();
        return new(found.Skip((call.Page - 1) * 25).Take(25).Select(c => { var slip = FindSlip(c.PayslipId); var preview = Preview(slip, c.GrossMinor);
            return new CorrectionRow(c.Id, c.PayslipId, slip.EmployeeId, c.Status, preview.Metrics[0].Adjustment, preview.Direction, c.CreatedAt, c.Reason); }).ToList(),
            found.Count, call.Page, Math.Max(1, (found.Count + 24) / 25));
    }

    [Route("GET", "payroll/corrections/{id}")]
    private CorrectionDetail PayrollCorrection(Call call)
    {
        var correction = FindCorrection(call.Id("id"));
        var slip = FindSlip(correction.PayslipId);
        var preview = Preview(slip, correction.GrossMinor);
        return new(correction.Id, slip.Id, EmployeeName(slip.EmployeeId), slip.Period, correction.Status, correction.Reason, correction.Revision.ToString(), correction.CreatedAt,
            correction.Status == "proposed" && Can("payroll.review"), correction.Status == "proposed", correction.DecisionReason, correction.DecisionAt, null, preview.Direction,
            preview.Metrics, preview.Statutory, preview.Dependents, correction.Status == "approved" ? CorrectionOwed(correction, 1) : null);
    }

    [Route("GET", "payroll/correction-settlements/{id}")]
    private CorrectionSettlement PayrollSettlement(Call call) => CorrectionOwed(FindCorrection(call.Id("id")), call.Page);

    /// <summary>What an approved correction still owes: the corrected gross less the gross paid.</summary>
    private CorrectionSettlement CorrectionOwed(Correction correction, int page)
    {
        var slip = FindSlip(correction.PayslipId);
        var outstanding = correction.Status == "approved" ? correction.GrossMinor - (long)(slip.Gross * 100) : 0;
        return new(slip.Id, correction.Id, "settlement-" + correction.Id + "-" + correction.Revision, PayMoney(Math.Abs(outstanding)), outstanding, PayMoney(0),
            outstanding > 0 ? "additional_pay" : outstanding < 0 ? "recovery" : "settled", 0, outstanding > 0, outstanding < 0, [new(1, "Main account")], [], page, 1, 0);
    }

    // Configuration checks.

    [Route("GET", "payroll/health")]
    private PolicyHealth PayrollHealth(Call call)
    {
        var period = call.Q("period");
        var profile = payrollProfiles.LastOrDefault();
        var company = new List<PolicyHealthIssue>();
        if (string.IsNullOrEmpty(companyStatutory.GetValueOrDefault("tpin"))) company.Add(new("employer_identifier_required", "Add the employer TPIN.", "company_setup", "warning", "tpin", "statutory", null));
        if (profile is null) company.Add(new("profile_required", "Choose the calculation profile for payroll.", "settings", "warning", "profile", "statutory", null));
        var checkedPeople = employees.Where(e => e.Name.Contains(call.Q("search"), StringComparison.OrdinalIgnoreCase)).Select(e =>
        {
            var issues = new List<PolicyHealthIssue>();
            if (!salaries.ContainsKey(e.Id)) issues.Add(new("salary_missing", "Set a monthly salary.", "employee", "warning", "salary", "compensation", null));
            if (profile?.Mode == "policy" && !coverageReviews.Any(c => c.Scope == TermScope(profile.PackVersionId ?? 0, "statutory", e.Id)))
                issues.Add(new("coverage_unknown", "Review statutory coverageReviews.", "coverage", "warning", "coverage", "statutory", e.Id));
            return new PolicyHealthEmployee(e.Id, e.Name, issues, issues.Count, issues.Count == 0 ? "ready" : "needs_review");
        }).ToList();
        var page = checkedPeople.Skip((call.Page - 1) * 25).Take(25).ToList();
        return new(period, period + "-01", "All employees", profile is null ? new("existing", null, null, "existing") : new(profile.Mode, profile.PackVersionId, profile.Id, profile.Digest),
            call.Page, Math.Max(1, (checkedPeople.Count + 24) / 25), checkedPeople.Count, page.Count, page.Count(p => p.ReviewCount > 0), company, page, Can("payroll.settings.write"), PayStamp(Now));
    }

    // Audit trail.

    [Route("GET", "payroll/audit")]
    private PayrollAuditPage PayrollAudit(Call call)
    {
        if (!Can("payroll.review")) throw new Fail(403, "forbidden", "Your role cannot read the payroll payrollAudit.");
        var (from, to, search) = (call.Q("from"), call.Q("to"), call.Q("search"));
        var found = payrollAudit.Where(a => string.CompareOrdinal(a.CreatedAt[..10], from) >= 0 && string.CompareOrdinal(a.CreatedAt[..10], to) <= 0
            && (a.Title.Contains(search, StringComparison.OrdinalIgnoreCase) || a.Action.Contains(search, StringComparison.OrdinalIgnoreCase))).Reverse().ToList();
        return new(from, to, call.Page, Math.Max(1, (found.Count + 24) / 25), found.Count,
            found.Skip((call.Page - 1) * 25).Take(25).Select(a => new PayrollAuditRow(a.Id, a.Action, a.Title, a.Actor, a.Record, a.CreatedAt)).ToList());
    }

    [Route("GET", "payroll/audit/{id}")]
    private PayrollAuditEvent PayrollAuditEventDetail(Call call)
    {
        var entry = payrollAudit.FirstOrDefault(a => a.Id == call.Value("id")) ?? throw new Fail(404, "not_found", "No such payrollAudit event.");
        return new(entry.Id, entry.Title, entry.Actor, entry.Record, entry.CreatedAt, entry.Rows, HrDigest(entry.Id + entry.CreatedAt + entry.Title), entry.RecordKind, entry.RecordId);
    }

    // Saved pay comparisons.

    private (string, string, long?, PayrollReceipt) SaveScenario(JsonElement body)
    {
        var employee = PayLong(body, "employee_id");
        var pay = salaries.GetValueOrDefault(employee) ?? throw new Fail(422, "salary_missing", EmployeeName(employee) + " has no salary.");
        var (baseGross, baseBasic) = ((long)(pay.Gross * 100), (long)(pay.Basic * 100));
        var overrides = body.TryGetProperty("overrides", out var o) && o.ValueKind == JsonValueKind.Object ? o : (JsonElement?)null;
        var (gross, basic) = overrides is { } given ? (PayLong(given, "gross"), PayLong(given, "basic")) : (baseGross, baseBasic);
        PayslipSection Section(long g, long b) => new("Pay", [new("Basic pay", PayMoney(b), null), new("Gross pay", PayMoney(g), null)]);
        var scenario = new PayrollScenario(NextId(), employee, EmployeeName(employee), PayText(body, "period"), PayText(body, "reason"), PayStamp(Now), new(gross, basic),
            [new("Gross pay", PayMoney(baseGross), PayMoney(gross), PayMoney(gross - baseGross)), new("Basic pay", PayMoney(baseBasic), PayMoney(basic), PayMoney(basic - baseBasic))],
            [Section(baseGross, baseBasic)], [Section(gross, basic)]);
        scenarios.Add(scenario);
        return ("Pay comparison saved", "scenario", scenario.Id, new("Comparison saved.", true));
    }

    [Route("GET", "payroll/scenarios")]
    private PayrollScenarioList PayrollScenarios(Call call)
    {
        long? employee = long.TryParse(call.Q("employee_id"), out var e) ? e : null;
        var found = scenarios.Where(s => s.Period == call.Q("period") && (employee is null || s.EmployeeId == employee)).Reverse().ToList();
        return new(call.Q("period"), call.Page, Math.Max(1, (found.Count + 24) / 25), found.Count,
            found.Skip((call.Page - 1) * 25).Take(25).Select(s => new PayrollScenarioRow(s.Id, s.EmployeeId, s.Employee, s.CreatedAt)).ToList());
    }

    [Route("GET", "payroll/scenarios/{id}")]
    private PayrollScenario PayrollScenarioDetail(Call call) => scenarios.FirstOrDefault(s => s.Id == call.Id("id")) ?? throw new Fail(404, "not_found", "No such comparison.");
}
