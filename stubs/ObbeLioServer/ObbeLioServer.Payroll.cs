// STAND-IN (part of the ObbeLio server stand-in): payroll. Salaries and the month's payslips,
// calculation profiles and policy terms, coverage reviews, company setup, loans, pay items, additional
// payroll, corrections with their settlement, payslips and their saved files, configuration checks,
// the audit trail and saved comparisons. Every payroll write is a POST payroll/{action} carrying an
// operation id; it is recorded, so the operation can be checked or stopped later, and it adds an
// audit event. Amounts are plain: no statutory calculation is made (the only deductions are loan
// instalments), only what the answers need.
using System.Text.Json;
using ObbeLio.Core;

namespace ObbeLio.Stubs;

public sealed partial class ObbeLioServer
{
    private sealed record Salary(decimal Gross, decimal Basic, int Revision);
    /// <summary>A payslip; Loans are the loan instalments taken when it was prepared, and Posted tells whether its payment reached the accounts.</summary>
    private sealed record Slip(long Id, long EmployeeId, string Period, decimal Gross, decimal Basic, string Status, string Purpose, int Revision = 1, long? CorrectionId = null,
        string PaidOn = "", bool Posted = false, IReadOnlyList<(long Loan, decimal Amount)>? Loans = null)
    {
        public decimal Deductions => Loans?.Sum(l => l.Amount) ?? 0;
        public decimal Net => Gross - Deductions;
    }
    private sealed record Loan(long Id, long EmployeeId, string Kind, decimal Principal, decimal Instalment, decimal MinimumNet, string StartPeriod, string Agreement, string State, int Revision);
    /// <summary>One settlement of an approved correction: an additional salary payslip or a recovery received.</summary>
    private sealed record CashEntry(long Id, long CorrectionId, string Kind, long AmountMinor, string Status, long? SlipId, string Reference, string CreatedAt, string? PaidOn);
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
    /// <summary>The company's bank and account that salaries and loan repayments are paid from.</summary>
    private readonly (string Bank, string Account) payrollAccount = ("000123", "1002003004005");
    private int companyRevision = 1;
    private readonly List<PayItem> payItems = [];
    private readonly HashSet<string> reviewedPayItems = [];
    private readonly List<Correction> corrections = [];
    private readonly List<PayrollScenario> scenarios = [];
    private readonly List<Loan> loans = [];
    private readonly List<CashEntry> cashEntries = [];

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
    /// <summary>The calculation profile in force for a month: the last saved of those effective by then.</summary>
    private PayrollProfile? ProfileFor(string period) => payrollProfiles.Where(p => string.CompareOrdinal(p.EffectiveFrom[..7], period) <= 0).OrderBy(p => p.EffectiveFrom).LastOrDefault();
    private static PayrollCalculationProfile? CalculationProfile(PayrollProfile? profile) => profile is null ? null : new(profile.Mode, profile.PackVersionId, profile.Id, profile.Digest);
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
        var payslips = month.Select(s => new WorkspacePayslip(s.Id, s.EmployeeId, EmployeeName(s.EmployeeId), s.Gross, s.Net, s.Deductions, s.Status, s.PaidOn, s.Status != "paid", s.Status == "draft", s.Purpose, s.Revision.ToString())).ToList();
        var profile = ProfileFor(period);
        return new(period, "ZMW", new(Can("payroll.prepare"), Can("payroll.prepare"), Can("payroll.review"), Can("payroll.prepare"), Can("payroll.settings.write"), false, Can("payroll.review")),
            rows.Count, rows.Count(r => r.Ready), rows.Count(r => r.EligibleForRun), rows.Sum(r => r.Gross), payslips.Count, payslips.Count(p => p.Status == "paid"),
            payslips.Sum(p => p.Gross), payslips.Sum(p => p.Net), rows.Skip((call.Page - 1) * 25).Take(25).ToList(), payslips, call.Page, Math.Max(1, (rows.Count + 24) / 25),
            RunRevision(period), rows.Where(r => r.EligibleForRun).Select(r => r.Id).ToList(), CalculationProfile(profile), profile?.EffectiveFrom);
    }

    /// <summary>The month's payroll run: a reference once payslips are prepared for it.</summary>
    [Route("GET", "payroll/runs/{period}")]
    private PayrollRun PayrollRunDetail(Call call)
    {
        var period = call.Value("period");
        var month = slips.Where(s => s.Period == period && s.Purpose == "Payroll").ToList();
        return month.Count == 0 ? new(period, null, null, null, null, [], false)
            : new(period, "PR-" + period, month.All(s => s.Status == "paid") ? "paid" : "prepared", RunRevision(period), month.Where(s => s.Status == "paid").Select(s => s.PaidOn).Max(), month.Select(s => s.Id).ToList(), month.Any(s => s.Status != "draft"));
    }

    // Writes and their operations.

    [Route("POST", "payroll/{action}")]
    private PayrollReceipt PayrollWrite(Call call) => Write(call, call.Value("action"));

    [Route("POST", "payroll/loans/{id}")]
    private PayrollReceipt PayrollLoanWrite(Call call) => Write(call, "loans/" + call.Id("id"));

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
        return new("The change was stopped before it applied.", true, true);
    }

    private static Guid PayrollOperationId(string text) => Guid.TryParse(text, out var id) ? id : throw new Fail(404, "not_found", "No such operation.");

    private PayrollReceipt Write(Call call, string action)
    {
        if (!call.Message.Headers.TryGetValues("Idempotency-Key", out var keys) || !Guid.TryParse(keys.Single(), out var operation))
            throw new Fail(422, "operation_required", "A payroll change needs an operation id.");
        if (payrollStopped.Contains(operation)) throw new Fail(409, "operation_stopped", "This change was stopped and will not apply.");
        if (!Can(action is "profiles" or "policy-terms" or "coverage" or "company-setup" ? "payroll.settings.write" : action is "correction-decisions" ? "payroll.review" : "payroll.prepare"))
            throw new Fail(403, "forbidden", "Your role cannot make this payroll change.");
        var body = call.Body;
        var (title, kind, id, receipt) = action switch
        {
            "salary-inputs" => SaveSalaries(body),
            "prepare-month" => PrepareMonth(body),
            "prepare-policy" => PreparePolicy(body),
            "remove-draft" => RemoveDraft(body),
            "retry-accounts" => RetryAccounts(body),
            "loans" => AddLoan(body),
            _ when action.StartsWith("loans/", StringComparison.Ordinal) => ChangeLoan(long.Parse(action[6..]), body),
            "correction-settlements" => Settle(body),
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
            slips.Add(new(NextId(), employee, period, pay.Gross, pay.Basic, "draft", "Payroll", Loans: Instalments(employee, period, pay.Gross)));
            made++;
        }
        return ("Payroll prepared", "payroll", null, new($"Prepared {made} payslip(s) for {period}.", true));
    }

    /// <summary>A policy month is prepared for the chosen employee, or for everyone ready when none is chosen.</summary>
    private (string, string, long?, PayrollReceipt) PreparePolicy(JsonElement body)
    {
        var period = PayText(body, "period");
        if (ProfileFor(period)?.Mode != "policy") throw new Fail(422, "profile_required", "This month is not calculated under a compliance pack.");
        var chosen = PayMaybeLong(body, "employee_id") is { } one ? [one] : salaries.Keys.ToList();
        var made = new List<Slip>();
        foreach (var employee in chosen)
        {
            var pay = salaries.GetValueOrDefault(employee) ?? throw new Fail(422, "salary_missing", EmployeeName(employee) + " has no salary.");
            if (slips.Any(s => s.EmployeeId == employee && s.Period == period && s.Purpose == "Payroll")) continue;
            // Typed amounts, in minor units, replace the saved salary when the form sends them.
            var (gross, basic) = body.TryGetProperty("overrides", out var typed) && typed.ValueKind == JsonValueKind.Object ? (PayLong(typed, "gross") / 100m, PayLong(typed, "basic") / 100m) : (pay.Gross, pay.Basic);
            made.Add(new(NextId(), employee, period, gross, basic, "draft", "Payroll", Loans: Instalments(employee, period, gross)));
            slips.Add(made[^1]);
        }
        return ("Payroll prepared", "payroll", made.Count == 1 ? made[0].Id : null, new($"Prepared {made.Count} payslip(s) for {period}.", true, PayslipId: made.Count == 1 ? made[0].Id : null));
    }

    /// <summary>A draft payslip is removed; its loan instalments return to the loans.</summary>
    private (string, string, long?, PayrollReceipt) RemoveDraft(JsonElement body)
    {
        var slip = FindSlip(PayLong(body, "payslip_id"));
        if (slip.Status != "draft") throw new Fail(422, "not_draft", "Only a draft payslip is removed.");
        slips.Remove(slip);
        foreach (var entry in cashEntries.Where(e => e.SlipId == slip.Id).ToList()) cashEntries[cashEntries.IndexOf(entry)] = entry with { Status = "cancelled", SlipId = null };
        return ("Draft payslip removed", "payslip", slip.Id, new("Draft payslip removed for " + EmployeeName(slip.EmployeeId) + ".", true));
    }

    private (string, string, long?, PayrollReceipt) RetryAccounts(JsonElement body)
    {
        var slip = FindSlip(PayLong(body, "payslip_id"));
        if (slip.Status != "paid" || slip.Posted) throw new Fail(422, "not_pending", "This payslip has no accounts posting waiting.");
        slips[slips.IndexOf(slip)] = slip with { Posted = true };
        return ("Payslip posted to accounts", "payslip", slip.Id, new("Payslip posted to accounts.", true, PayslipId: slip.Id));
    }

    private (string, string, long?, PayrollReceipt) ChangePayslips(JsonElement body)
    {
        var status = PayText(body, "status") is "review" ? "draft" : PayText(body, "status");
        if (status is not ("draft" or "locked" or "paid")) throw new Fail(422, "validation_failed", "Choose a payslip status.");
        var ids = body.GetProperty("payslip_ids").EnumerateArray().Select(e => e.GetInt64()).ToList();
        // A payment is dated as sent; it waits for its accounts posting.
        var paidOn = PayText(body, "paid_at") is { Length: > 0 } date ? date : Now.ToString("yyyy-MM-dd");
        // A revision, when sent, is the payslip's as the form read it; a changed payslip is refused.
        foreach (var id in ids) PayExpect(PayText(body, "revision") is not { Length: > 0 } read || read == FindSlip(id).Revision.ToString(), "The payslip");
        foreach (var id in ids) { var slip = FindSlip(id); slips[slips.IndexOf(slip)] = slip with { Status = status, Revision = slip.Revision + 1, PaidOn = status == "paid" ? paidOn : "", Posted = false }; }
        return ("Payslip " + status, "payslip", ids.Count == 1 ? ids[0] : null, new($"{ids.Count} payslip(s) {status}.", true, PayslipId: ids.Count == 1 ? ids[0] : null));
    }

    // Loans and salary advances: instalments are taken by payslips as they are prepared.

    /// <summary>The instalments an employee's active loans take from a month's payslip, keeping the protected take-home pay.</summary>
    private List<(long Loan, decimal Amount)> Instalments(long employee, string period, decimal gross)
    {
        var taken = new List<(long Loan, decimal Amount)>();
        foreach (var loan in loans.Where(l => l.EmployeeId == employee && l.State == "ACTIVE" && string.CompareOrdinal(l.StartPeriod, period) <= 0))
        {
            var left = loan.Principal - slips.Sum(s => s.Loans?.Where(t => t.Loan == loan.Id).Sum(t => t.Amount) ?? 0);
            var amount = Math.Min(Math.Min(loan.Instalment, left), Math.Max(0, gross - taken.Sum(t => t.Amount) - loan.MinimumNet));
            if (amount > 0) taken.Add((loan.Id, amount));
        }
        return taken;
    }

    [Route("GET", "payroll/loans")]
    private LoanList PayrollLoans(Call call) => new(loans.Select(l =>
    {
        var taken = slips.SelectMany(s => (s.Loans ?? []).Where(t => t.Loan == l.Id).Select(t => (s.Status, t.Amount))).ToList();
        var (inPayroll, repaid) = (taken.Where(t => t.Status != "paid").Sum(t => t.Amount), taken.Where(t => t.Status == "paid").Sum(t => t.Amount));
        return new EmployeeLoan(l.Id, "LN-" + l.Id, l.EmployeeId, EmployeeName(l.EmployeeId), l.Kind == "salary_advance" ? "Salary advance" : "Employer loan", l.Principal, l.Instalment,
            l.Principal - inPayroll - repaid, inPayroll, repaid, l.State, l.StartPeriod, l.Agreement, l.Revision);
    }).ToList());

    private (string, string, long?, PayrollReceipt) AddLoan(JsonElement body)
    {
        var employee = PayLong(body, "employee_id");
        EmployeeName(employee);
        var (principal, instalment) = (PayDecimal(body, "principal"), PayDecimal(body, "instalment"));
        if (principal <= 0 || instalment <= 0 || instalment > principal) throw new Fail(422, "validation_failed", "The repayment must be more than zero and at most the amount advanced.");
        if (!System.Text.RegularExpressions.Regex.IsMatch(PayText(body, "first_period"), "^[0-9]{4}-(0[1-9]|1[0-2])$")) throw new Fail(422, "validation_failed", "Give the first repayment month as YYYY-MM.");
        var issued = body.TryGetProperty("issued", out var i) && i.ValueKind == JsonValueKind.True;
        var loan = new Loan(NextId(), employee, PayText(body, "kind"), principal, instalment, PayDecimal(body, "minimum_net_pay"), PayText(body, "first_period"), PayText(body, "agreement_reference"), issued ? "ACTIVE" : "DRAFT", 1);
        loans.Add(loan);
        return ("Loan recorded", "loan", loan.Id, new("Loan LN-" + loan.Id + " recorded for " + EmployeeName(employee) + ".", true));
    }

    /// <summary>Marks a drafted loan issued, or pauses and resumes the instalments of an active one.</summary>
    private (string, string, long?, PayrollReceipt) ChangeLoan(long id, JsonElement body)
    {
        var loan = loans.FirstOrDefault(l => l.Id == id) ?? throw new Fail(404, "not_found", "No such loan.");
        PayExpect(PayMaybeLong(body, "revision") == loan.Revision, "The loan");
        var state = (PayText(body, "action"), loan.State) switch
        {
            ("issue", "DRAFT") => "ACTIVE",
            ("pause", "ACTIVE") => "PAUSED",
            ("resume", "PAUSED") => "ACTIVE",
            _ => throw new Fail(422, "validation_failed", "This loan cannot be changed that way now.")
        };
        loans[loans.IndexOf(loan)] = loan with { State = state, Revision = loan.Revision + 1 };
        return ("Loan " + state.ToLowerInvariant(), "loan", id, new("Loan LN-" + id + " is " + state.ToLowerInvariant() + ".", true));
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
            // Only a ticked "replace" links the assessment it supersedes.
            var supersedes = body.GetProperty("rules").EnumerateArray().Select(r => PayText(r, "rule_key") == rule ? PayMaybeLong(r, "supersede_assessment_id") : null).FirstOrDefault(id => id is not null);
            var entry = new CoverageHistory(NextId(), PayText(body, "effective_from"), null, supersedes, status, PayLong(body, "pack_version_id"), new(PayText(body, "summary"), body.GetProperty("facts").Clone()), user, PayStamp(Now));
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

    /// <summary>The pay codes a pack publishes; a commission on confirmed receipts is paid at its rate in basis points.</summary>
    private static readonly PayItemCode[] PayCodes =
    [
        new("overtime_normal", "Overtime", ["overtime"], null, null, null, null),
        new("housing_allowance", "Housing allowance", ["allowance"], "voluntary_manual", null, null, null),
        new("sales_commission", "Sales commission (5%)", ["commission"], null, "confirmed_receipts", "percentage", null)
    ];
    private const long CommissionBasisPoints = 500;

    /// <summary>What the pay-item editor offers for the month: the people, the packs and codes, and the pack of the profile in force.</summary>
    [Route("GET", "payroll/pay-items/options")]
    private PayItemOptions PayrollPayItemOptions(Call call)
    {
        var profile = ProfileFor(call.Q("period"));
        return new(employees.Where(e => e.Name.Contains(call.Q("search"), StringComparison.OrdinalIgnoreCase)).Select(e => new LeaveChoice(e.Id, e.Name)).ToList(),
            payrollPacks.Select(p => new LeaveChoice(p.Id, p.Name)).ToList(), [], profile?.Mode == "policy" ? PayCodes : [], profile?.Mode == "policy" ? profile.PackVersionId : null, profile?.Mode, [], [], [], [], []);
    }

    /// <summary>Completed sales of the dates given, as the receipts a commission may be booked on.</summary>
    [Route("GET", "payroll/pay-items/receipts")]
    private PayItemReceiptPage PayrollPayItemReceipts(Call call)
    {
        var found = PayReceipts().Where(r => string.CompareOrdinal(r.Date, call.Q("from")) >= 0 && string.CompareOrdinal(r.Date, call.Q("until")) < 0
            && (r.Reference + " " + r.Invoice).Contains(call.Q("search"), StringComparison.OrdinalIgnoreCase)).ToList();
        return new(call.Page, Math.Max(1, (found.Count + 24) / 25), found.Count, found.Skip((call.Page - 1) * 25).Take(25).ToList());
    }

    private IEnumerable<PayItemReceipt> PayReceipts() => sales.Select(s => new PayItemReceipt(s.Id, s.Reference, s.Customer, s.CompletedAt[..10], (long)(s.Totals.Total * 100)));

    /// <summary>Overtime is paid at the hourly rate of the basic pay, over the normal weekly hours of the working-time terms.</summary>
    private long OvertimeMinor(long employee, long pack, long minutes)
    {
        var basic = (long)((salaries.GetValueOrDefault(employee)?.Basic ?? 0) * 100);
        var saved = policyTerms.GetValueOrDefault(TermScope(pack, "working_time", null))?.LastOrDefault()?.Values.GetValueOrDefault("weekly_hours");
        var weeklyMilli = saved is { ValueKind: JsonValueKind.Number } value ? value.GetInt64() : long.Parse(TermCatalogue.Single(t => t.Key == "weekly_hours").Legal);
        return (long)Math.Round(minutes * basic * 12m * 1000 / (52m * weeklyMilli * 60), MidpointRounding.AwayFromZero);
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
        var amount = kind switch
        {
            "overtime" => OvertimeMinor(PayLong(input, "employee_id"), PayLong(input, "pack_version_id"), evidence.GetProperty("monthly_minutes").EnumerateObject().Sum(m => m.Value.GetInt64())),
            "commission" => input.TryGetProperty("payment_ids", out var paid) ? PayReceipts().Where(r => paid.EnumerateArray().Any(p => p.GetInt64() == r.Id)).Sum(r => r.AmountMinor) * CommissionBasisPoints / 10000 : 0,
            _ => PayMaybeLong(input, "amount_minor") ?? 0
        };
        var revision = HrDigest(input.GetRawText());
        reviewedPayItems.Add(revision);
        return new(input, new(kind, PayText(input, "code"), amount, evidence, JsonDocument.Parse("{}").RootElement), revision);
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
        return new(employee, period, supplement, supplement ? "supplement" : "monthly", AdditionalRevision(employee, period), result, ProfileFor(period)?.Digest ?? "existing");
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
        // A correction payment points at the correction it settles and its original payslip.
        var correction = slip.CorrectionId is { } settles ? FindCorrection(settles) : corrections.LastOrDefault(c => c.PayslipId == slip.Id && c.Status == "approved");
        // A payment waits for its accounts posting, which may be sent again until it is posted.
        var accounts = slip.Status != "paid" ? new PayslipAccounts("not_posted", "Not posted to accounts", null, false)
            : slip.Posted ? new("posted", "Posted to accounts", null, false) : new("pending", "Accounts posting is waiting", null, true);
        return new(slip.Id, employee.Name, employee.Code, slip.Period, month.ToString("yyyy-MM-dd"), month.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd"), "ZMW", slip.Status, slip.Purpose,
            slip.Status == "paid" ? slip.PaidOn : null!, gross, Money.Format(slip.Net), Money.Format(slip.Deductions), "Prepared from the saved salary", slip.Id, HrDigest(SlipRevision(slip)), SlipSections(slip), accounts,
            slip.Status == "paid" && slip.CorrectionId is null, slip.CorrectionId is null ? null : correction!.PayslipId, correction?.Id);
    }

    private List<PayslipSection> SlipSections(Slip slip) => slip.Loans is { Count: > 0 } taken
        ? [new("Pay", [new("Basic pay", Money.Format(slip.Basic), null), new("Gross pay", Money.Format(slip.Gross), null)]), new("Loan repayments", taken.Select(t => new PayslipLine("LN-" + t.Loan, Money.Format(t.Amount), null)).ToList())]
        : [new("Pay", [new("Basic pay", Money.Format(slip.Basic), null), new("Gross pay", Money.Format(slip.Gross), null)])];

    /// <summary>
    /// A paid payslip's saved files: the payslip PDF, the salary and loan bank lines (as OFX
    /// entries) and, where a loan's protected take-home pay held back an instalment, the hardship letter.
    /// </summary>
    [Route("GET", "payroll/payslips/{id}/saved")]
    private SavedPayslipFiles PayrollSavedPayslip(Call call)
    {
        var slip = FindSlip(call.Id("id"));
        if (slip.Status != "paid") throw new Fail(404, "not_found", "Files are saved once the payslip is paid.");
        var employee = employees.First(e => e.Id == slip.EmployeeId);
        var name = $"payslip-{employee.Code}-{slip.Period}";
        var loansTaken = slip.Loans ?? [];
        var held = loans.Any(l => l.EmployeeId == slip.EmployeeId && l.MinimumNet > 0 && slip.Net <= l.MinimumNet && string.CompareOrdinal(l.StartPeriod, slip.Period) <= 0);
        var pdf = SlipPdf($"{employee.Name} {slip.Period} {slip.Purpose}: gross {Money.Format(slip.Gross)}, net {Money.Format(slip.Net)}");
        var hardship = held ? SlipPdf($"{employee.Name} {slip.Period}: a loan instalment was held back to keep the protected take-home pay.") : null;
        List<OfxEntry> salary = [new($"SAL-{slip.Id}", slip.PaidOn, slip.Net, employee.Name, "Salary " + slip.Period, payrollAccount.Bank, payrollAccount.Account)];
        var repayments = loansTaken.Select(t => new OfxEntry($"LN-{t.Loan}-{slip.Id}", slip.PaidOn, t.Amount, employee.Name, "Loan repayment LN-" + t.Loan, payrollAccount.Bank, payrollAccount.Account)).ToList();
        long Size(List<OfxEntry> entries) => System.Text.Encoding.UTF8.GetByteCount(new Ofx().Document(entries));
        return new(slip.Id, employee.Name, slip.Period, "Paid " + slip.PaidOn + " · " + Money.Format(slip.Net), name,
            [new("Net pay", Money.Format(slip.Net), Money.Format(slip.Net), held ? "Protected" : ""), new("Loan repayments", Money.Format(slip.Deductions), "", "")], SlipSections(slip),
            pdf, pdf.Length, salary, Size(salary), repayments, Size(repayments), hardship, hardship is null ? null : name + "-hardship.pdf", hardship?.Length);
    }

    /// <summary>A one-page PDF holding one line of text.</summary>
    private static byte[] SlipPdf(string text)
    {
        var line = text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        var stream = $"BT /F1 11 Tf 40 780 Td ({line}) Tj ET";
        return System.Text.Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n"
            + "3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 595 842]/Contents 4 0 R/Resources<</Font<</F1 5 0 R>>>>>>endobj\n"
            + $"4 0 obj<</Length {stream.Length}>>stream\n{stream}\nendstream endobj\n5 0 obj<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n");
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

    /// <summary>
    /// What an approved correction still owes: the corrected gross less the gross paid, less the
    /// additional salary prepared and plus the recoveries received, neither cancelled.
    /// </summary>
    private CorrectionSettlement CorrectionOwed(Correction correction, int page)
    {
        var slip = FindSlip(correction.PayslipId);
        var entries = cashEntries.Where(e => e.CorrectionId == correction.Id).ToList();
        var settled = entries.Where(e => e.Status is "prepared").Sum(e => e.AmountMinor) - entries.Where(e => e.Status is "received").Sum(e => e.AmountMinor);
        var outstanding = correction.Status == "approved" ? correction.GrossMinor - (long)(slip.Gross * 100) - settled : 0;
        var history = entries.AsEnumerable().Reverse().Select(e =>
        {
            var cash = e.SlipId is { } id ? FindSlip(id) : null;
            return new CorrectionCashEntry(e.Id, e.CorrectionId, e.Kind, PayMoney(e.AmountMinor), e.AmountMinor, cash?.Status ?? e.Status, cash?.PaidOn is { Length: > 0 } paid ? paid : e.PaidOn,
                e.SlipId, null, e.Reference, e.CreatedAt, cash is not null && cash.Status != "paid", e.Status == "received", cash?.Status == "locked");
        }).ToList();
        return new(slip.Id, correction.Id, $"settlement-{correction.Id}-{correction.Revision}-{entries.Count}-{entries.Count(e => e.Status is "cancelled" or "corrected")}", PayMoney(Math.Abs(outstanding)), outstanding,
            PayMoney(settled), outstanding > 0 ? "additional_pay" : outstanding < 0 ? "recovery" : "settled", entries.Count(e => e.SlipId is { } p && FindSlip(p).Status != "paid"), outstanding > 0, outstanding < 0,
            [new(1, "Main account")], history.Skip((page - 1) * 25).Take(25).ToList(), page, Math.Max(1, (history.Count + 24) / 25), history.Count);
    }

    /// <summary>Settles the approved correction of a paid payslip: an additional salary payslip, a recovery received, or the cancellation of either.</summary>
    private (string, string, long?, PayrollReceipt) Settle(JsonElement body)
    {
        var correction = corrections.LastOrDefault(c => c.PayslipId == PayLong(body, "payslip_id") && c.Status == "approved") ?? throw new Fail(422, "not_approved", "This payslip has no approved correction.");
        var owed = CorrectionOwed(correction, 1);
        PayExpect(PayText(body, "expected") == owed.Revision, "The settlement");
        var original = FindSlip(correction.PayslipId);
        switch (PayText(body, "action"))
        {
            case "payment" when owed.CanPreparePayment:
                var slip = new Slip(NextId(), original.EmployeeId, original.Period, owed.OutstandingMinor / 100m, 0, "draft", "Correction payment", CorrectionId: correction.Id);
                slips.Add(slip);
                cashEntries.Add(new(NextId(), correction.Id, "payment", owed.OutstandingMinor, "prepared", slip.Id, "", PayStamp(Now), null));
                return ("Additional salary prepared", "payslip", slip.Id, new("Additional salary of " + owed.Outstanding + " prepared.", true, CorrectionId: correction.Id, PayslipId: slip.Id));
            case "recovery" when owed.CanRecordRecovery:
                var amount = PayLong(body, "amount");
                if (amount <= 0 || amount > -owed.OutstandingMinor || owed.Accounts.All(a => a.Id != PayMaybeLong(body, "account_id"))) throw new Fail(422, "validation_failed", "Record at most the amount owed, into a listed account.");
                cashEntries.Add(new(NextId(), correction.Id, "recovery", amount, "received", null, PayText(body, "reference"), PayStamp(Now), PayText(body, "received_date")));
                return ("Recovery recorded", "correction", correction.Id, new("Recovery of " + PayMoney(amount) + " recorded.", true, CorrectionId: correction.Id));
            case "cancel_payment":
                var payment = cashEntries.FirstOrDefault(e => e.CorrectionId == correction.Id && e.Status == "prepared" && e.SlipId == PayMaybeLong(body, "payment_id")) ?? throw new Fail(404, "not_found", "No such payment.");
                if (FindSlip(payment.SlipId!.Value).Status == "paid") throw new Fail(422, "already_paid", "A paid instruction is not cancelled.");
                slips.Remove(FindSlip(payment.SlipId.Value));
                cashEntries[cashEntries.IndexOf(payment)] = payment with { Status = "cancelled", SlipId = null };
                return ("Additional salary cancelled", "correction", correction.Id, new("The unpaid instruction was cancelled.", true, CorrectionId: correction.Id));
            case "cancel_recovery":
                var receipt = cashEntries.FirstOrDefault(e => e.CorrectionId == correction.Id && e.Status == "received" && e.Id == PayMaybeLong(body, "entry_id")) ?? throw new Fail(404, "not_found", "No such recovery.");
                cashEntries[cashEntries.IndexOf(receipt)] = receipt with { Status = "corrected" };
                return ("Recovery corrected", "correction", correction.Id, new("The recorded receipt was corrected.", true, CorrectionId: correction.Id));
            default:
                throw new Fail(422, "validation_failed", "Nothing of that kind is owed on this correction.");
        }
    }

    // Configuration checks.

    [Route("GET", "payroll/health")]
    private PolicyHealth PayrollHealth(Call call)
    {
        var period = call.Q("period");
        var profile = ProfileFor(period);
        var company = new List<PolicyHealthIssue>();
        if (string.IsNullOrEmpty(companyStatutory.GetValueOrDefault("tpin"))) company.Add(new("employer_identifier_required", "Add the employer TPIN.", "company_setup", "warning", "tpin", "statutory", null));
        if (profile is null) company.Add(new("profile_required", "Choose the calculation profile for payroll.", "settings", "warning", "profile", "statutory", null));
        var checkedPeople = employees.Where(e => e.Name.Contains(call.Q("search"), StringComparison.OrdinalIgnoreCase)).Select(e =>
        {
            var issues = new List<PolicyHealthIssue>();
            if (!salaries.ContainsKey(e.Id)) issues.Add(new("salary_missing", "Set a monthly salary.", "employee", "warning", "salary", "compensation", null));
            if (profile?.Mode == "policy" && !coverageReviews.Any(c => c.Scope == TermScope(profile.PackVersionId ?? 0, "statutory", e.Id)))
                issues.Add(new("coverage_unknown", "Review statutory coverage.", "coverage", "warning", "coverage", "statutory", e.Id));
            return new PolicyHealthEmployee(e.Id, e.Name, issues, issues.Count, issues.Count == 0 ? "ready" : "needs_review");
        }).ToList();
        var page = checkedPeople.Skip((call.Page - 1) * 25).Take(25).ToList();
        return new(period, period + "-01", "All employees", CalculationProfile(profile) ?? new("existing", null, null, "existing"),
            call.Page, Math.Max(1, (checkedPeople.Count + 24) / 25), checkedPeople.Count, page.Count, checkedPeople.Count(p => p.ReviewCount > 0), company, page, Can("payroll.settings.write"), PayStamp(Now));
    }

    // Audit trail.

    [Route("GET", "payroll/audit")]
    private PayrollAuditPage PayrollAudit(Call call)
    {
        if (!Can("payroll.review")) throw new Fail(403, "forbidden", "Your role cannot read the payroll audit.");
        var (from, to, search) = (call.Q("from"), call.Q("to"), call.Q("search"));
        var found = payrollAudit.Where(a => string.CompareOrdinal(a.CreatedAt[..10], from) >= 0 && string.CompareOrdinal(a.CreatedAt[..10], to) <= 0
            && (a.Title.Contains(search, StringComparison.OrdinalIgnoreCase) || a.Action.Contains(search, StringComparison.OrdinalIgnoreCase))).Reverse().ToList();
        return new(from, to, call.Page, Math.Max(1, (found.Count + 24) / 25), found.Count,
            found.Skip((call.Page - 1) * 25).Take(25).Select(a => new PayrollAuditRow(a.Id, a.Action, a.Title, a.Actor, a.Record, a.CreatedAt)).ToList());
    }

    [Route("GET", "payroll/audit/{id}")]
    private PayrollAuditEvent PayrollAuditEventDetail(Call call)
    {
        var entry = payrollAudit.FirstOrDefault(a => a.Id == call.Value("id")) ?? throw new Fail(404, "not_found", "No such audit event.");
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
