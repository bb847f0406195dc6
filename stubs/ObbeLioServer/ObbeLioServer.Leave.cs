// STAND-IN (part of the ObbeLio server stand-in): the payroll compliance calendar with its authority
// evidence, reconciliations and reminders; leave accounts and their ledger, leave requests, leave
// plans and blackout periods; employment reviews; Work ID cards and their PDFs. Each answer is
// computed from the request and the in-memory state below; changes carry an operation id that the
// operation routes report on.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ObbeLio.Core;

namespace ObbeLio.Stubs;

public sealed partial class ObbeLioServer
{
    private static string HrDigest(params object?[] parts) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", parts)))).ToLowerInvariant()[..16];
    private static DateOnly HrDate(string text) => DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
        ? date : throw new Fail(422, "validation_failed", "Dates are yyyy-MM-dd.");
    private static string HrText(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    private static string HrMoney(long minor) => (minor / 100m).ToString("N2", CultureInfo.InvariantCulture);
    private DateOnly HrToday => DateOnly.FromDateTime(Now.UtcDateTime);
    private static long HrLong(Call call, string name) =>
        call.Body.TryGetProperty(name, out var v) && v.TryGetInt64(out var n) ? n : throw new Fail(422, "validation_failed", name + " is required.");
    private static IEnumerable<DateOnly> HrWorkdays(DateOnly from, DateOnly until)
    {
        for (var day = from; day <= until; day = day.AddDays(1))
            if (day.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday)) yield return day;
    }
    private EmployeeRow HrEmployee(long id) => employees.SingleOrDefault(e => e.Id == id) ?? throw new Fail(422, "validation_failed", "Choose an employee.");

    // Operations: every change carries an Idempotency-Key; its outcome is kept for the operation routes.

    private readonly Dictionary<Guid, PayrollReceipt> hrOperations = [];

    private PayrollReceipt HrDone(Call call, string message)
    {
        var receipt = new PayrollReceipt(message, true);
        if (call.Message.Headers.TryGetValues("Idempotency-Key", out var keys) && Guid.TryParse(keys.First(), out var id)) hrOperations[id] = receipt;
        return receipt;
    }

    /// <summary>A change whose operation was stopped before it arrived is refused, whichever route stopped it.</summary>
    private void HrUnstopped(Call call)
    {
        if (call.Message.Headers.TryGetValues("Idempotency-Key", out var keys) && Guid.TryParse(keys.First(), out var id)
            && (hrOperations.TryGetValue(id, out var receipt) && receipt.Cancelled || payrollStopped.Contains(id)))
            throw new Fail(409, "operation_stopped", "This change was stopped and will not apply.");
    }

    /// <summary>The outcome of a write, whether the payroll routes or these recorded it; the payroll operation routes read both.</summary>
    private bool RecordedOperation(Guid id, out PayrollReceipt receipt) => payrollOperations.TryGetValue(id, out receipt!) || hrOperations.TryGetValue(id, out receipt!);

    [Route("GET", "leave-ledger/operation/{id}")]
    [Route("GET", "employment/operation/{id}")]
    private PayrollReceipt HrOperation(Call call) => Guid.TryParse(call.Value("id"), out var id) && hrOperations.TryGetValue(id, out var receipt)
        ? receipt : new("ObbeLio has no record of this change yet.");

    [Route("POST", "leave-ledger/operation/{id}/cancel")]
    [Route("POST", "employment/operation/{id}/cancel")]
    private PayrollReceipt HrCancelOperation(Call call)
    {
        if (!Guid.TryParse(call.Value("id"), out var id)) throw new Fail(404, "not_found", "No such operation.");
        // A change that already arrived stays as it is; one that never arrived is stopped for good.
        return hrOperations.TryGetValue(id, out var receipt) ? receipt : hrOperations[id] = new("The change was stopped before it reached ObbeLio.", true, true);
    }

    // Compliance calendar: each month's obligations fall due in the following month.

    private sealed record Obligation(string Code, string Title, string Agency, string Action, int Day);
    private static readonly Obligation[] Obligations =
    [
        new("paye", "PAYE return and payment", "ZRA", "payment", 10),
        new("napsa", "NAPSA contributions", "NAPSA", "payment", 10),
        new("wcfcb", "Workers' compensation return", "WCFCB", "filing", 28)
    ];
    private static readonly (string Key, string Label)[] Remittances = [("paye", "PAYE"), ("napsa_total", "NAPSA"), ("nhima_total", "NHIMA"), ("sdl_employer", "SDL")];
    private readonly Dictionary<string, List<ComplianceEvidenceEntry>> complianceEvidence = [];
    private readonly Dictionary<string, List<ComplianceReconciliationRecord>> reconciliations = [];

    private ComplianceDeadline Deadline(string period, Obligation duty)
    {
        var start = DateOnly.ParseExact(period + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var due = start.AddMonths(1).AddDays(duty.Day - 1);
        var id = period + ":" + duty.Code;
        var history = complianceEvidence.GetValueOrDefault(id) ?? [];
        var active = history.LastOrDefault(e => e.Kind == "acknowledged" && !history.Any(v => v.ReversesId == e.Id));
        var days = due.DayNumber - HrToday.DayNumber;
        var status = active is not null ? "acknowledged" : days < 0 ? "overdue" : days <= 7 ? "due_soon" : "upcoming";
        return new(id, duty.Code, duty.Code.ToUpperInvariant(), duty.Title, duty.Agency, duty.Action, "previous_month", 1, duty.Day, HrText(due), days,
            "after_period", "applicable", status, [HrText(due.AddDays(-7)), HrText(due.AddDays(-1))],
            [new(1, duty.Agency + " filing schedule", "https://obbelio.example/sources/" + duty.Code, "Due day " + duty.Day, J(new { page = 1 }))],
            new(1, "Applies to every employee on payroll."), HrDigest(id, HrText(due)), HrDigest(id, history.Count), history, active!);
    }

    private ComplianceDeadline Deadline(string id) =>
        id.Split(':') is [var period, var code] && Obligations.SingleOrDefault(o => o.Code == code) is { } duty && DateOnly.TryParseExact(period + "-01", "yyyy-MM-dd", out _)
            ? Deadline(period, duty) : throw new Fail(404, "not_found", "No such deadline.");

    [Route("GET", "payroll/calendar")]
    private ComplianceCalendar Calendar(Call call)
    {
        var period = call.Q("period");
        if (!DateOnly.TryParseExact(period + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var start)) throw new Fail(422, "validation_failed", "Choose a month.");
        var items = Obligations.Select(duty => Deadline(period, duty)).ToList();
        return new(period, HrText(start), HrText(HrToday), "Africa/Lusaka", new("policy", 5, 1, HrDigest("profile", 5)), true, true,
            items.Count(i => i.Status == "overdue"), items.Count(i => i.Status == "due_soon"), 0, items);
    }

    [Route("POST", "payroll/compliance-evidence")]
    private PayrollReceipt RecordEvidence(Call call)
    {
        HrUnstopped(call);
        var item = Deadline(call.Text("resource_id"));
        if (call.Text("evidence_revision") != item.EvidenceRevision) throw new Fail(409, "stale_evidence", "This deadline changed. Reload the calendar.");
        if (call.Body.TryGetProperty("external_effect_confirmed", out var confirmed) && confirmed.ValueKind != JsonValueKind.True) throw new Fail(422, "validation_failed", "Confirm the acknowledgement.");
        var history = complianceEvidence.TryGetValue(item.Id, out var list) ? list : complianceEvidence[item.Id] = [];
        var voiding = call.Text("mode") == "void";
        if (call.Text("expected_source_digest") != (voiding ? item.ActiveEvidence?.SourceDigest : item.SourceDigest))
            throw new Fail(409, "stale_source", "The deadline's source changed. Reload the calendar.");
        if (voiding && HrLong(call, "superseded_evidence_id") != item.ActiveEvidence?.Id) throw new Fail(409, "stale_evidence", "Correct the current acknowledgement.");
        if (!voiding && item.ActiveEvidence is not null) throw new Fail(409, "already_recorded", "This deadline is already acknowledged.");
        var detail = voiding ? J(new { reason = call.Text("reason") }) : J(new
        {
            reference = call.Text("reference_number"), completed_on = call.Text("acknowledged_at"), reason = call.Text("reason"),
            amount_minor = call.Body.TryGetProperty("payment_acknowledged_fen", out var amount) && amount.TryGetInt64(out var minor) ? minor : (long?)null
        });
        history.Add(new(NextId(), voiding ? "voided" : "acknowledged", voiding ? item.ActiveEvidence!.Id : null, item.SourceDigest, detail,
            HrDigest(item.Id, detail), call.Session!.User.Id, Now.ToString("O")));
        return HrDone(call, voiding ? "The acknowledgement was corrected." : "The acknowledgement was recorded.");
    }

    private ComplianceReconciliationReview Reconcile(string period, string obligation, string basis, IReadOnlyList<string> components)
    {
        var item = Deadline(obligation);
        if (!obligation.StartsWith(period + ":", StringComparison.Ordinal) || item.Action != "payment") throw new Fail(404, "not_found", "No such payment deadline.");
        var evidence = item.ActiveEvidence ?? throw new Fail(422, "no_evidence", "Record the authority acknowledgement first.");
        if (components.Count == 0 || components.Any(c => Remittances.All(r => r.Key != c))) throw new Fail(422, "validation_failed", "Choose the statutory amounts.");
        // The period's approved payslips, or on the paid basis only those paid. The payroll makes no
        // statutory calculation, so the remittances these payslips hold are nil.
        var payslips = slips.Count(s => s.Period == period && (basis == "paid_month" ? s.Status == "paid" : s.Status is "locked" or "paid"));
        var lines = Remittances.Where(r => components.Contains(r.Key)).Select(r => new PayslipLine(r.Label, HrMoney(0), null)).ToList();
        var payroll = 0L;
        var acknowledged = evidence.Detail.TryGetProperty("amount_minor", out var a) && a.TryGetInt64(out var minor) ? minor : 0;
        var sorted = components.Order(StringComparer.Ordinal).ToList();
        var revision = HrDigest(obligation, basis, string.Join(",", sorted), evidence.Id, payslips);
        var saved = reconciliations.GetValueOrDefault(obligation) ?? [];
        return new(period, obligation, item.Title, item.Agency, evidence.Detail.TryGetProperty("reference", out var r) ? r.GetString() ?? "" : "",
            basis, basis == "paid_month" ? "Salaries paid during this month" : "Approved payroll for this payroll month", sorted, revision, evidence.Id, payslips,
            sorted.Count == Remittances.Length, evidence.SourceDigest == item.SourceDigest, acknowledged == payroll ? "match_confirmed" : "variance_review_required",
            HrMoney(payroll), HrMoney(acknowledged), HrMoney(acknowledged - payroll), lines, saved.LastOrDefault()?.Id, saved.Any(s => s.Digest == revision));
    }

    [Route("GET", "payroll/compliance-reconciliation")]
    private object Reconciliation(Call call)
    {
        if (call.Q("history") != "1") return Reconcile(call.Q("period"), call.Q("obligation_id"), call.Q("basis"), call.Query.GetValueOrDefault("components") ?? []);
        var saved = Enumerable.Reverse(reconciliations.GetValueOrDefault(call.Q("obligation_id")) ?? []).ToList();
        return new ComplianceReconciliationHistory(saved.Skip((call.Page - 1) * 5).Take(5).ToList(), call.Page, Math.Max(1, (saved.Count + 4) / 5), saved.Count);
    }

    [Route("POST", "payroll/compliance-reconciliation")]
    private PayrollReceipt SaveReconciliation(Call call)
    {
        HrUnstopped(call);
        var components = call.Body.TryGetProperty("components", out var c) && c.ValueKind == JsonValueKind.Array ? c.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : [];
        var review = Reconcile(call.Text("period"), call.Text("obligation_id"), call.Text("basis"), components);
        if (call.Text("revision") != review.Revision || review.SavedCurrent) throw new Fail(409, "stale_reconciliation", "Compare the amounts again.");
        if (!review.Complete || string.IsNullOrWhiteSpace(call.Text("reason"))) throw new Fail(422, "validation_failed", "Compare every remittance and enter notes.");
        var saved = reconciliations.TryGetValue(review.ObligationId, out var list) ? list : reconciliations[review.ObligationId] = [];
        saved.Add(new(NextId(), review.EvidenceId, review.LatestId, Now.ToString("O"), call.Text("reason"), review.Status, review.Basis, review.Components,
            review.PayrollTotal, review.AcknowledgedTotal, review.Difference, review.PayslipCount, review.Revision));
        return HrDone(call, "The reconciliation was saved.");
    }

    [Route("GET", "payroll/compliance-reminders")]
    private ComplianceReminderFeed Reminders(Call call)
    {
        // Reminders for this month's and last month's deadlines, once their reminder date has come.
        var due = new[] { HrToday.AddMonths(-2), HrToday.AddMonths(-1) }.SelectMany(month => Obligations.Select(duty => Deadline(month.ToString("yyyy-MM", CultureInfo.InvariantCulture), duty)))
            .SelectMany(d => d.Reminders.Where(on => HrDate(on) <= HrToday).Select(on => new ComplianceReminder(Convert.ToInt64(HrDigest(d.Id, on)[..12], 16),
                d.Id.Split(':')[0], on, d.DueOn, d.Title, d.Agency, d.Title + " is due on " + d.DueOn + ".")))
            .OrderByDescending(r => r.RemindedOn).ToList();
        return new(due.Skip((call.Page - 1) * 10).Take(10).ToList(), call.Page, Math.Max(1, (due.Count + 9) / 10), due.Count);
    }

    // Leave ledger.

    private sealed class LeaveAccount
    {
        public long Id, EmployeeId, TypeId;
        public string PolicyKey = "", OpenedOn = "";
        public int Revision = 1;
        public bool Active = true;
        public string? AccruedUntil;
        public long? AutomationActorId;
        public List<LeavePosting> Postings = [];
    }
    private readonly List<LeaveChoice> leaveTypes = [new(1, "Annual leave"), new(2, "Sick leave")];
    private readonly List<LeaveChoice> leavePacks = [new(5, "Zambia employment pack 2024")];
    private readonly List<LeavePolicyChoice> leavePolicies = [new("annual-24", "Annual leave · 24 days")];
    /// <summary>The days a year each policy earns, in thousandths of a day.</summary>
    private readonly Dictionary<string, long> leavePolicyYearMilli = new() { ["annual-24"] = 24_000 };
    /// <summary>The most a leave year can carry into the next, in thousandths of a day.</summary>
    public long LeaveCarryCapMilli { get; set; } = 5_000;
    private List<LeaveAccount>? leaveAccounts;
    private List<LeaveAccount> LeaveAccounts => leaveAccounts ??= employees.Where(e => e.Id <= 2).Select(e => new LeaveAccount
    {
        Id = 40 + e.Id, EmployeeId = e.Id, TypeId = 1, PolicyKey = "annual-24", OpenedOn = HrText(new DateOnly(HrToday.Year, 1, 1)),
        Postings = [new(NextId(), "opening", HrText(new DateOnly(HrToday.Year, 1, 1)), 12_000, "opening", "Opening balance", null)]
    }).ToList();

    private LeaveAccount Account(long id) => LeaveAccounts.SingleOrDefault(a => a.Id == id) ?? throw new Fail(404, "not_found", "No such leave account.");
    /// <summary>The approved leave of the account's employee and type on the days counted from its opening.</summary>
    private long Taken(LeaveAccount account, Func<DateOnly, bool> counted) => leaveRequests.Where(r => r.EmployeeId == account.EmployeeId && r.TypeId == account.TypeId && r.Status == "approved")
        .Sum(r => HrWorkdays(HrDate(r.From), HrDate(r.Until)).Count(d => d >= HrDate(account.OpenedOn) && counted(d)) * (r.Duration == "full_day" ? 1000L : 500L));
    /// <summary>The postings on the days counted, less the approved leave taken on them.</summary>
    private long Balance(LeaveAccount account, Func<DateOnly, bool> counted) => account.Postings.Where(p => counted(HrDate(p.Date))).Sum(p => p.UnitsMilli) - Taken(account, counted);

    /// <summary>An opening under review: its opening quota and the approved absences since the opening date, which activation links.</summary>
    private LeaveReconciliation? LeaveSource(LeaveAccount account)
    {
        if (account.Active) return null;
        var absences = leaveRequests.Where(r => r.EmployeeId == account.EmployeeId && r.TypeId == account.TypeId && r.Status == "approved" && HrDate(r.Until) >= HrDate(account.OpenedOn))
            .Select(r => J(new { id = r.Id, from = r.From, until = r.Until, duration = r.Duration })).ToList();
        return new(HrDigest(account.Id, string.Join(",", absences.Select(a => a.GetRawText()))),
            J(new { on = account.OpenedOn, units_milli = account.Postings[0].UnitsMilli }), absences);
    }

    [Route("GET", "leave-ledger")]
    private LeaveAccountIndex LeaveLedger(Call call)
    {
        var found = LeaveAccounts.Where(a => HrEmployee(a.EmployeeId).Name.Contains(call.Q("search"), StringComparison.OrdinalIgnoreCase)).ToList();
        var rows = found.Skip((call.Page - 1) * 20).Take(20).Select(a => new LeaveAccountRow(a.Id, a.EmployeeId, leaveTypes.Single(t => t.Id == a.TypeId).Name,
            a.PolicyKey, a.OpenedOn, a.Revision, a.Active, a.AccruedUntil, null)).ToList();
        return new(true, call.Page, Math.Max(1, (found.Count + 19) / 20), found.Count, employees.Select(e => new LeavePerson(e.Id, e.Name, e.Code)).ToList(), rows, leaveTypes, leavePacks);
    }

    [Route("GET", "leave-ledger/accounts/{id}")]
    private LeaveAccountDetail LeaveAccountRead(Call call)
    {
        var account = Account(call.Id("id"));
        var on = HrDate(call.Q("on", HrText(HrToday)));
        var page = Math.Max(1, int.TryParse(call.Q("history_page"), out var p) ? p : 1);
        var balance = Balance(account, d => d <= on);
        // Approved leave after the date is already spoken for.
        var scheduled = Taken(account, d => d > on);
        // History pages run from the newest entry back.
        return new(account.Id, account.EmployeeId, account.TypeId, account.PolicyKey, account.Revision, HrDigest(account.Id, account.Revision),
            Enumerable.Reverse(account.Postings).Skip((page - 1) * 10).Take(10).ToList(), new(HrText(on), balance, balance - scheduled), account.Active, account.AccruedUntil!,
            null!, null!, account.AutomationActorId, LeaveSource(account)!, true, page, Math.Max(1, (account.Postings.Count + 9) / 10), account.Postings.Count);
    }

    private LeaveYearEndReview YearEnd(LeaveAccount account, DateOnly on)
    {
        var unused = Balance(account, d => d < on);
        var carry = Math.Clamp(unused, 0, LeaveCarryCapMilli);
        return new(account.Id, account.Revision, HrText(on), unused, carry, Math.Max(0, unused - carry), null!, HrDigest(account.Id, account.Revision, on, unused));
    }

    [Route("GET", "leave-ledger/accounts/{id}/year-end")]
    private LeaveYearEndReview LeaveYearEnd(Call call) => YearEnd(Account(call.Id("id")), HrDate(call.Q("on")));

    [Route("GET", "leave-ledger/policies")]
    private LeavePolicyChoices LeavePolicies(Call call) => new(leavePacks.Any(p => p.Id == long.Parse(call.Q("pack", "0"))) ? leavePolicies : []);

    [Route("POST", "leave-ledger/commands")]
    private PayrollReceipt LeaveCommand(Call call)
    {
        HrUnstopped(call);
        var reason = call.Text("reason");
        if (call.Text("kind") == "open")
        {
            // A new account under the chosen policy; it stays under review until it is activated.
            var (person, type, on, units) = (HrEmployee(HrLong(call, "employee_id")).Id, HrLong(call, "type_id"), HrDate(call.Text("on")), HrLong(call, "amount"));
            if (leaveTypes.All(t => t.Id != type) || leavePacks.All(p => p.Id != HrLong(call, "pack_id")) || leavePolicies.All(p => p.Key != call.Text("policy_key")))
                throw new Fail(422, "validation_failed", "Choose a leave type, a pack and one of its policies.");
            if (units < 0 || string.IsNullOrWhiteSpace(reason)) throw new Fail(422, "validation_failed", "Enter the opening days and a reason.");
            if (LeaveAccounts.Any(a => a.EmployeeId == person && a.TypeId == type)) throw new Fail(409, "account_exists", "This employee already has this leave account.");
            LeaveAccounts.Add(new() { Id = NextId(), EmployeeId = person, TypeId = type, PolicyKey = call.Text("policy_key"), OpenedOn = HrText(on), Active = false,
                Postings = [new(NextId(), "opening", HrText(on), units, "opening", reason, null)] });
            return HrDone(call, "The leave opening was saved. Activate it once its scheduled absences are checked.");
        }
        var closing = call.Text("kind") == "year_end";
        var account = Account(HrLong(call, closing ? "id" : "account_id"));
        if (HrLong(call, closing ? "db_revision" : "revision") != account.Revision) throw new Fail(409, "stale_account", "This leave account changed. Reload it.");
        if (string.IsNullOrWhiteSpace(reason) && call.Text("operation") != "accrue") throw new Fail(422, "validation_failed", "Enter a reason.");
        string message;
        switch (closing ? "year_end" : call.Text("operation"))
        {
            case "adjust":
                var units = HrLong(call, "units_milli");
                if (units == 0) throw new Fail(422, "validation_failed", "Enter the days and a reason.");
                account.Postings.Add(new(NextId(), "adjustment", HrText(HrDate(call.Text("effective_date"))), units, "manual", reason, null, true));
                message = "The leave adjustment was recorded.";
                break;
            case "activate":
                if (account.Active) throw new Fail(422, "invalid_transition", "This leave ledger is already active.");
                if (call.Text("expected_source_revision") != LeaveSource(account)!.SourceRevision) throw new Fail(409, "stale_reconciliation", "The scheduled absences changed. Reload the account.");
                if (!call.Body.TryGetProperty("confirmed_selected_absences", out var confirmed) || confirmed.ValueKind != JsonValueKind.True)
                    throw new Fail(422, "validation_failed", "Confirm the opening balance against the scheduled absences.");
                account.Active = true;
                message = "The leave ledger is active.";
                break;
            case "accrue":
                // The policy's days a year, earned day by day over the dates asked for (the end is exclusive).
                var (from, until) = (HrDate(call.Text("from")), HrDate(call.Text("until")));
                if (!account.Active || until <= from) throw new Fail(422, "validation_failed", "Choose dates on an active ledger; the end comes after the start.");
                if (account.AccruedUntil is { } done && from < HrDate(done)) throw new Fail(409, "already_accrued", "Accrual already runs to " + done + ".");
                var earned = leavePolicyYearMilli.GetValueOrDefault(account.PolicyKey) * (until.DayNumber - from.DayNumber) / 365;
                account.Postings.Add(new(NextId(), "accrual", HrText(until.AddDays(-1)), earned, "accrual", HrText(from) + " to " + HrText(until), null));
                account.AccruedUntil = HrText(until);
                message = "Accrual added " + (earned / 1000m).ToString("0.###", CultureInfo.InvariantCulture) + " days.";
                break;
            case "take_automation":
                account.AutomationActorId = call.Session!.User.Id;
                message = "Accrual for this account now runs under your account.";
                break;
            case "reverse":
                var index = account.Postings.FindIndex(p => p.Id == HrLong(call, "entry_id") && p.CanReverse);
                if (index < 0) throw new Fail(422, "not_reversible", "Only a manual entry that stands can be reversed.");
                var entry = account.Postings[index];
                account.Postings[index] = entry with { CanReverse = false };
                account.Postings.Add(new(NextId(), "reversal", HrText(HrDate(call.Text("effective_date"))), -entry.UnitsMilli, "manual", reason, entry.Id));
                message = "The entry was reversed.";
                break;
            case "year_end":
                // The close carries what the review allows and forfeits the rest on the old year's last day.
                var review = YearEnd(account, HrDate(call.Text("on")));
                if (call.Text("review_revision") != review.ReviewRevision) throw new Fail(409, "stale_review", "Review the leave year again.");
                var last = HrText(HrDate(review.On).AddDays(-1));
                if (account.Postings.Any(p => p.Kind == "year_end" && p.Date == last)) throw new Fail(409, "already_closed", "This leave year is already closed.");
                if (review.ForfeitedUnitsMilli > 0 && !(call.Body.TryGetProperty("forfeit_carryover", out var forfeit) && forfeit.ValueKind == JsonValueKind.True))
                    throw new Fail(422, "validation_failed", "Confirm the days that expire at close.");
                account.Postings.Add(new(NextId(), "year_end", last, -review.ForfeitedUnitsMilli, "year_end", reason, null));
                message = "The leave year was closed: " + (review.CarryUnitsMilli / 1000m).ToString("0.###", CultureInfo.InvariantCulture) + " days carried.";
                break;
            default: throw new Fail(422, "unsupported", "This leave change is not available.");
        }
        account.Revision++;
        return HrDone(call, message);
    }

    // Leave requests.

    private sealed class LeaveRequestRecord
    {
        public long Id, EmployeeId, TypeId;
        public string From = "", Until = "", Duration = "", Reason = "", Status = "pending";
        public string? RejectReason;
        public int Revision = 1;
    }
    private readonly List<LeaveRequestRecord> leaveRequests = [];

    private LeaveRequestReview ReviewRequest(LeaveRequestInput input)
    {
        HrEmployee(input.EmployeeId);
        if (leaveTypes.All(t => t.Id != input.LeaveTypeId)) throw new Fail(422, "validation_failed", "Choose a leave type.");
        var days = HrWorkdays(HrDate(input.From), HrDate(input.Until)).Select(HrText).ToList();
        if (days.Count == 0) throw new Fail(422, "no_workdays", "Choose dates that include a working day.");
        return new(HrDigest(input with { Revision = null, Action = "" }, leaveRequests.Count(r => r.EmployeeId == input.EmployeeId)), days, input.Duration,
            LeaveAccounts.Any(a => a.EmployeeId == input.EmployeeId && a.TypeId == input.LeaveTypeId));
    }

    [Route("GET", "leave-ledger/requests")]
    private LeaveRequestIndex LeaveRequests(Call call)
    {
        var found = Enumerable.Reverse(leaveRequests).Where(r => HrEmployee(r.EmployeeId).Name.Contains(call.Q("search"), StringComparison.OrdinalIgnoreCase)).ToList();
        return new(call.Page, Math.Max(1, (found.Count + 19) / 20), found.Count, found.Skip((call.Page - 1) * 20).Take(20).Select(r => new LeaveRequestRow(r.Id, r.EmployeeId,
            HrEmployee(r.EmployeeId).Name, leaveTypes.Single(t => t.Id == r.TypeId).Name, r.From == r.Until ? r.From : r.From + " – " + r.Until, r.Duration,
            r.Duration == "full_day" ? "" : r.Duration, r.Status, r.Reason, r.RejectReason!, "r" + r.Revision, r.Status == "pending", r.Status is "pending" or "approved")).ToList());
    }

    [Route("POST", "leave-ledger/requests/review")]
    private LeaveRequestReview ReviewLeaveRequest(Call call) => ReviewRequest(call.Read<LeaveRequestInput>());

    [Route("POST", "leave-ledger/requests/commands")]
    private PayrollReceipt LeaveRequestCommand(Call call)
    {
        HrUnstopped(call);
        var action = call.Text("action");
        if (action == "request")
        {
            var input = call.Read<LeaveRequestInput>();
            if (input.Revision != ReviewRequest(input).Revision) throw new Fail(409, "stale_review", "Review the request again.");
            leaveRequests.Add(new() { Id = NextId(), EmployeeId = input.EmployeeId, TypeId = input.LeaveTypeId, From = input.From, Until = input.Until, Duration = input.Duration, Reason = input.Reason });
            return HrDone(call, "The leave request was submitted.");
        }
        var request = leaveRequests.SingleOrDefault(r => r.Id == HrLong(call, "request_id")) ?? throw new Fail(404, "not_found", "No such leave request.");
        if (call.Text("revision") != "r" + request.Revision) throw new Fail(409, "stale_request", "This request changed. Reload it.");
        var (status, allowed) = action switch
        {
            "approve" => ("approved", request.Status == "pending"),
            "reject" => ("rejected", request.Status == "pending"),
            "cancel" => ("cancelled", request.Status is "pending" or "approved"),
            _ => (request.Status, false)
        };
        if (!allowed) throw new Fail(422, "invalid_transition", "This request cannot be changed that way.");
        request.Status = status;
        request.RejectReason = action == "approve" ? null : call.Text("reason");
        request.Revision++;
        return HrDone(call, "The leave request is now " + request.Status + ".");
    }

    // Leave plans and blackout periods (the end date of a blackout is exclusive).

    private sealed class LeavePlanRecord
    {
        public long Id;
        public int Revision = 1;
        public string Status = "planned";
        public LeavePlanInput Input = null!;
    }
    private readonly List<LeavePlanRecord> leavePlans = [];
    private readonly List<LeaveBlackout> blackouts = [];
    /// <summary>The department and branch a blackout is kept to, by name; null stands for all.</summary>
    private readonly Dictionary<long, (string? Department, string? Branch)> blackoutScopes = [];
    private List<LeavePlanningLookupChoice> LeaveDepartments => employees.Select(e => e.Department).Distinct().Select((name, i) => new LeavePlanningLookupChoice(i + 1, name)).ToList();

    private LeavePlanReview ReviewPlan(LeavePlanInput input)
    {
        var person = HrEmployee(input.EmployeeId);
        var saved = input.PlanId is { } id ? leavePlans.SingleOrDefault(p => p.Id == id) ?? throw new Fail(404, "not_found", "No such leave plan.") : null;
        if (saved is not null && saved.Revision != input.Revision) throw new Fail(409, "stale_plan", "This plan changed. Reload it.");
        var days = HrWorkdays(HrDate(input.From), HrDate(input.Until)).ToList();
        if (days.Count == 0) throw new Fail(422, "no_workdays", "Choose dates that include a working day.");
        var each = input.Duration == "full_day" ? 1000L : 500L;
        var issues = days.SelectMany(d => blackouts.Where(b => b.Status == "active" && HrDate(b.From) <= d && d < HrDate(b.Until)
            && blackoutScopes[b.Id] is var (department, branch) && (department ?? person.Department) == person.Department && (branch ?? person.Branch) == person.Branch)
            .Select(b => new LeavePlanningIssue("blackout", "Blackout: " + b.Reason, HrText(d)))).ToList();
        var capacity = days.ToDictionary(HrText, d =>
        {
            var away = 1 + leavePlans.Count(p => p != saved && p.Status is "planned" or "requested" && p.Input.EmployeeId != person.Id
                && HrDate(p.Input.From) <= d && d <= HrDate(p.Input.Until));
            return new LeavePlanCapacity(away, employees.Count - away);
        });
        var revision = HrDigest(input with { ReviewRevision = null, Action = "" }, saved?.Revision, blackouts.Count(b => b.Status == "active"));
        return new(revision, new(days.Count * each, days.Count * each * 480 / 1000, days.ToDictionary(HrText, _ => J(new { units_milli = each }))),
            issues, capacity, issues.Count == 0, Now.ToString("O"));
    }

    [Route("GET", "leave-ledger/plans")]
    private LeavePlanIndex LeavePlans(Call call)
    {
        var plans = Enumerable.Reverse(leavePlans).ToList();
        var blackoutPage = Math.Max(1, int.TryParse(call.Q("blackouts_page"), out var p) ? p : 1);
        var departments = LeaveDepartments;
        var branches = call.Session!.Company.Branches.Select((name, i) => new LeavePlanningLookupChoice(i + 1, name)).ToList();
        return new(call.Page, Math.Max(1, (plans.Count + 19) / 20), plans.Count, plans.Skip((call.Page - 1) * 20).Take(20).Select(r =>
        {
            var days = HrWorkdays(HrDate(r.Input.From), HrDate(r.Input.Until)).Count();
            return new LeavePlanRow(r.Id, r.Input.EmployeeId, HrEmployee(r.Input.EmployeeId).Name, r.Input.From, r.Input.Until, r.Status, r.Revision, r.Input.Reason,
                days * (r.Input.Duration == "full_day" ? 1000L : 500L), r.Status == "planned", r.Input);
        }).ToList(), true, blackouts.Skip((blackoutPage - 1) * 10).Take(10).ToList(), new(departments, branches), blackoutPage,
            Math.Max(1, (blackouts.Count + 9) / 10), blackouts.Count);
    }

    [Route("POST", "leave-ledger/plans/review")]
    private LeavePlanReview ReviewLeavePlan(Call call) => ReviewPlan(call.Read<LeavePlanInput>());

    [Route("POST", "leave-ledger/plans/commands")]
    private PayrollReceipt LeavePlanCommand(Call call)
    {
        HrUnstopped(call);
        if (call.Text("kind") == "blackout")
        {
            var (from, until) = (HrDate(call.Text("from")), HrDate(call.Text("until")));
            if (until <= from || string.IsNullOrWhiteSpace(call.Text("reason"))) throw new Fail(422, "validation_failed", "The end date comes after the start, and a reason is needed.");
            string? Scope(string name, IReadOnlyList<string> names) => call.Body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)
                ? names.ElementAtOrDefault((int)n - 1) ?? throw new Fail(422, "validation_failed", "Choose a listed department and branch.") : null;
            var id = NextId();
            blackoutScopes[id] = (Scope("department_id", LeaveDepartments.Select(d => d.Name).ToList()), Scope("branch_id", call.Session!.Company.Branches));
            blackouts.Add(new(id, 1, HrText(from), HrText(until), "active", call.Text("reason"), true));
            return HrDone(call, "The blackout period was saved.");
        }
        if (call.Text("operation") == "archive_blackout")
        {
            var index = blackouts.FindIndex(b => b.Id == HrLong(call, "blackout_id"));
            if (index < 0 || blackouts[index].Revision != HrLong(call, "revision")) throw new Fail(409, "stale_blackout", "This blackout changed. Reload it.");
            blackouts[index] = blackouts[index] with { Status = "archived", Revision = blackouts[index].Revision + 1, CanManage = false };
            return HrDone(call, "The blackout period was archived.");
        }
        if (call.Body.TryGetProperty("target", out _))
        {
            var plan = leavePlans.SingleOrDefault(p => p.Id == HrLong(call, "plan_id")) ?? throw new Fail(404, "not_found", "No such leave plan.");
            if (plan.Revision != HrLong(call, "db_revision") || plan.Status != "planned") throw new Fail(409, "stale_plan", "This plan changed. Reload it.");
            plan.Status = call.Text("target") == "submit" ? "requested" : "cancelled";
            plan.Revision++;
            return HrDone(call, "The leave plan is now " + plan.Status + ".");
        }
        var input = call.Read<LeavePlanInput>();
        var review = ReviewPlan(input);
        if (input.ReviewRevision != review.Revision) throw new Fail(409, "stale_review", "Check availability again.");
        if (!review.Eligible) throw new Fail(422, "planning_conflict", "These dates conflict with the planning rules.");
        var saved = leavePlans.SingleOrDefault(p => p.Id == input.PlanId);
        if (saved is null) leavePlans.Add(new() { Id = NextId(), Input = input });
        else { saved.Input = input; saved.Revision++; }
        return HrDone(call, "The leave plan was saved.");
    }

    // Employment reviews.

    private sealed class EmploymentCaseRecord
    {
        public long Id, EmployeeId, ManagerId, PackVersionId;
        public string Kind = "", Status = "", StartsOn = "", DueOn = "", LastReason = "";
        public int Revision = 1, Extensions;
        public JsonElement Terms;
        public List<EmploymentCaseEvent> History = [];
        public EmploymentCaseData Data => new(Id, EmployeeId, Kind, Status, Revision, StartsOn, DueOn, ManagerId, PackVersionId, LastReason, Terms, Extensions);
    }
    private readonly List<EmploymentCaseRecord> employmentCases = [];
    /// <summary>The employees' dates of birth, by employee id; those who joined here have none on file.</summary>
    private readonly Dictionary<long, string> birthDates = new() { [1] = "1968-03-14", [2] = "1979-11-02", [3] = "1991-07-21", [51] = "1984-01-30" };

    private EmploymentReview ReviewCase(JsonElement input)
    {
        string Text(string name) => input.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
        long Id(string name) => input.TryGetProperty(name, out var v) && v.TryGetInt64(out var n) ? n : throw new Fail(422, "validation_failed", name + " is required.");
        var (employee, manager, pack) = (HrEmployee(Id("employee_id")).Id, HrEmployee(Id("manager_id")).Id, Id("pack_version_id"));
        if (leavePacks.All(p => p.Id != pack)) throw new Fail(422, "validation_failed", "Choose a reviewed pack.");
        object terms = Text("action") switch
        {
            "start_probation" => new { enabled = true, start = Text("on"), last_probation_date = HrText(HrDate(Text("on")).AddMonths(6).AddDays(-1)), initial_months = 6, maximum_extension_months = 6 },
            "record_notice" => new { given_on = Text("given_on"), count_from = HrText(HrDate(Text("given_on")).AddDays(1)), required_last_day = HrText(HrDate(Text("given_on")).AddMonths(1)),
                last_day = Text("last_day"), shortfall_days = Math.Max(0, HrDate(Text("given_on")).AddMonths(1).DayNumber - HrDate(Text("last_day")).DayNumber), length = 1, unit = "month" },
            // Early, normal and late retirement at 55, 60 and 65.
            "record_retirement" => birthDates.TryGetValue(employee, out var born)
                ? new { early_date = HrText(HrDate(born).AddYears(55)), normal_date = HrText(HrDate(born).AddYears(60)), late_date = HrText(HrDate(born).AddYears(65)) }
                : throw new Fail(422, "no_birth_date", "This employee has no date of birth on file."),
            _ => throw new Fail(422, "validation_failed", "Choose a review.")
        };
        var open = employmentCases.Count(c => c.EmployeeId == employee && c.Status is "open" or "extended" or "notice");
        var fields = input.EnumerateObject().Where(p => p.Name != "review_revision").Select(p => p.Name + "=" + p.Value.GetRawText());
        return new(HrDigest(string.Join("&", fields), open), J(terms), employee, pack, manager);
    }

    [Route("GET", "employment")]
    private EmploymentIndex Employment(Call call)
    {
        var found = Enumerable.Reverse(employmentCases).Where(c => HrEmployee(c.EmployeeId).Name.Contains(call.Q("search"), StringComparison.OrdinalIgnoreCase)).ToList();
        return new(call.Page, Math.Max(1, (found.Count + 19) / 20), found.Count, found.Skip((call.Page - 1) * 20).Take(20)
            .Select(c => new EmploymentCaseRow(c.Id, c.EmployeeId, HrEmployee(c.EmployeeId).Name, c.Kind, c.Status, c.StartsOn, c.DueOn, c.Revision, c.ManagerId, true)).ToList());
    }

    [Route("GET", "employment/options")]
    private EmploymentOptions EmploymentChoices(Call call) =>
        new(employees.Where(e => e.Name.Contains(call.Q("search"), StringComparison.OrdinalIgnoreCase)).Select(e => new LeaveChoice(e.Id, e.Name)).ToList(), leavePacks, true);

    [Route("GET", "employment/cases/{id}")]
    private EmploymentDetail EmploymentCase(Call call)
    {
        var found = employmentCases.SingleOrDefault(c => c.Id == call.Id("id")) ?? throw new Fail(404, "not_found", "No such employment review.");
        return new(found.Data, found.History, J(new { id = found.EmployeeId, name = HrEmployee(found.EmployeeId).Name }), true);
    }

    [Route("POST", "employment/review")]
    private EmploymentReview ReviewEmployment(Call call) => ReviewCase(call.Body);

    [Route("POST", "employment/commands")]
    private PayrollReceipt EmploymentCommand(Call call)
    {
        HrUnstopped(call);
        if (call.Body.TryGetProperty("review_revision", out var revision))
        {
            var review = ReviewCase(call.Body);
            if (revision.GetString() != review.Revision) throw new Fail(409, "stale_review", "Review the terms again.");
            var (kind, due) = call.Text("action") switch { "record_notice" => ("notice", "last_day"), "record_retirement" => ("retirement", "normal_date"), _ => ("probation", "last_probation_date") };
            var terms = review.Terms;
            var created = new EmploymentCaseRecord
            {
                Id = NextId(), EmployeeId = review.EmployeeId, ManagerId = review.ManagerId, PackVersionId = review.PackVersionId, Kind = kind,
                Status = kind == "notice" ? "notice" : "open", StartsOn = call.Text("on"), DueOn = terms.GetProperty(due).GetString()!,
                LastReason = call.Text("reason"), Terms = terms
            };
            created.History.Add(new(1, call.Text("action"), call.Text("on"), call.Session!.User.Id, call.Text("reason")));
            employmentCases.Add(created);
            return HrDone(call, "The employment review was started.");
        }
        var found = employmentCases.SingleOrDefault(c => c.Id == HrLong(call, "case_id")) ?? throw new Fail(404, "not_found", "No such employment review.");
        if (HrLong(call, "case_revision") != found.Revision || found.Status is not ("open" or "extended" or "notice")) throw new Fail(409, "stale_case", "This review changed. Reload it.");
        var scope = call.Text("scope");
        var on = HrText(HrDate(call.Text("effective_on")));
        switch (scope)
        {
            case "extend_probation" when found.Kind == "probation":
                var months = (int)HrLong(call, "months");
                if (months < 1 || found.Extensions + months > 6) throw new Fail(422, "validation_failed", "The extension is longer than the pack allows.");
                (found.Extensions, found.Status, found.DueOn) = (found.Extensions + months, "extended", HrText(HrDate(found.DueOn).AddMonths(months)));
                break;
            case "confirm_employment" when found.Kind == "probation": found.Status = "confirmed"; break;
            case "complete_separation" when found.Kind == "notice" && call.Body.GetProperty("confirmed").GetBoolean(): found.Status = "separated"; break;
            case "cancel_notice" when found.Kind == "notice": found.Status = "cancelled"; break;
            case "approve" or "record_review" or "reconcile_case": break;
            default: throw new Fail(422, "invalid_decision", "This decision does not apply to this review.");
        }
        found.History.Add(new(found.History.Count + 1, scope, on, call.Session!.User.Id, call.Text("reason")));
        (found.LastReason, found.Revision) = (call.Text("reason"), found.Revision + 1);
        return HrDone(call, "The employment decision was recorded.");
    }

    // Work ID cards.

    private readonly List<(long Employee, WorkIdCard Card)> workIds = [];
    private static readonly string[] WorkIdFields = ["full_name", "job_title", "department", "company_name", "employee_id", "photo"];

    private WorkIdEmployee WorkIdPerson(long id)
    {
        var person = HrEmployee(id);
        return new(person.Id, person.Name, person.Code);
    }

    [Route("GET", "work-ids")]
    private WorkIdDirectory WorkIdList(Call call)
    {
        var found = employees.Where(e => e.Name.Contains(call.Q("search"), StringComparison.OrdinalIgnoreCase) || e.Code == call.Q("search")).ToList();
        return new(found.Skip((call.Page - 1) * 20).Take(20).Select(e => WorkIdPerson(e.Id)).ToList(), call.Page, Math.Max(1, (found.Count + 19) / 20));
    }

    [Route("GET", "work-ids/{employee}")]
    private EmployeeWorkIds EmployeeCards(Call call)
    {
        var person = WorkIdPerson(call.Id("employee"));
        var cards = workIds.Where(w => w.Employee == person.Id).Select(w => w.Card).Reverse().ToList();
        return new(person, cards.FirstOrDefault(c => c.Status == "active")!, cards.Skip((call.Page - 1) * 10).Take(10).ToList(), call.Page,
            Math.Max(1, (cards.Count + 9) / 10), true, true, HrText(HrToday));
    }

    [Route("POST", "work-ids/{employee}")]
    private WorkIdCard IssueWorkId(Call call)
    {
        var person = WorkIdPerson(call.Id("employee"));
        var issue = call.Read<WorkIdIssue>();
        var current = workIds.FindIndex(w => w.Employee == person.Id && w.Card.Status == "active");
        if (!issue.ConfirmIssue || issue.PublicFields.Any(f => !WorkIdFields.Contains(f)) || issue.PhotoAuthorized != issue.PublicFields.Contains("photo"))
            throw new Fail(422, "validation_failed", "Check the card details.");
        if ((current < 0 ? null : workIds[current].Card.Id) != issue.ExpectedCurrent || issue.ReplaceCurrent != current >= 0)
            throw new Fail(409, "stale_card", "This employee's card changed. Refresh and try again.");
        if (issue.ExpiryDate is { } expiry && HrDate(expiry) < HrDate(issue.IssueDate)) throw new Fail(422, "validation_failed", "Expiry must be on or after the issue date.");
        if (current >= 0) workIds[current] = (person.Id, workIds[current].Card with { Status = "replaced" });
        var card = new WorkIdCard(NextId(), "active", issue.IssueDate, issue.ExpiryDate!, "Standard card", issue.PublicFields, issue.PhotoAuthorized, null!);
        workIds.Add((person.Id, card));
        return card;
    }

    [Route("POST", "work-ids/{employee}/{card}/revoke")]
    private WorkIdRevocation RevokeWorkId(Call call)
    {
        var index = workIds.FindIndex(w => w.Employee == call.Id("employee") && w.Card.Id == call.Id("card"));
        if (index < 0) throw new Fail(404, "not_found", "No such card.");
        if (workIds[index].Card.Status != "active" || string.IsNullOrWhiteSpace(call.Text("reason"))) throw new Fail(422, "validation_failed", "Only a current card can be revoked, with a reason.");
        workIds[index] = (workIds[index].Employee, workIds[index].Card with { Status = "revoked", RevocationReason = call.Text("reason") });
        return new("revoked");
    }

    [Route("GET", "work-ids/{employee}/{card}/pdf")]
    private WorkIdPdf WorkIdCardPdf(Call call)
    {
        var (employee, card) = workIds.SingleOrDefault(w => w.Employee == call.Id("employee") && w.Card.Id == call.Id("card"));
        if (card is null) throw new Fail(404, "not_found", "No such card.");
        // A one-page PDF with the card's name, status and dates, and a correct cross-reference table.
        var text = $"BT /F1 12 Tf 14 120 Td ({HrEmployee(employee).Name}) Tj 0 -18 Td ({card.Status} {card.IssueDate}) Tj ET";
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 243 153] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            $"<< /Length {text.Length} >>\nstream\n{text}\nendstream", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
        ];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++) { offsets.Add(pdf.Length); pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n"); }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return new($"work-id-{employee}-{card.Id}.pdf", "application/pdf", Convert.ToBase64String(Encoding.Latin1.GetBytes(pdf.ToString())));
    }
}
