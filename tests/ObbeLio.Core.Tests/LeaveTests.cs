using System.Text;
using System.Text.Json;
using ObbeLio.Core;
using ObbeLio.Stubs;

namespace ObbeLio.Core.Tests;

/// <summary>Compliance calendar, leave (ledger, requests, planner, blackouts), employment reviews and Work ID cards.</summary>
public class LeaveTests
{
    private static async Task<(ObbeLioServer Server, ObbeLioApi Api)> SignedIn(int year = 2025, int month = 6, int day = 16)
    {
        var server = new ObbeLioServer { Now = new DateTimeOffset(year, month, day, 8, 0, 0, TimeSpan.Zero) };
        return (server, (await Harness.SignedIn(server)).Api);
    }

    [Fact]
    public async Task Compliance_calendar_records_evidence_reconciles_and_reminds()
    {
        var (_, api) = await SignedIn(2025, 3, 20);
        // The payroll home prepares February and locks each payslip, which the reconciliation counts.
        var month = await api.PayrollWorkspaceAsync("2025-02", "", 1, default);
        await api.PayrollWriteAsync("prepare-month", new
        {
            period = "2025-02", employee_ids = month.EligibleEmployeeIds, revision = month.RunRevision, include_expense_claims = true, use_attendance = false, include_approved_time_logs = false
        }, Guid.NewGuid(), default);
        foreach (var slip in (await api.PayrollWorkspaceAsync("2025-02", "", 1, default)).Payslips)
            await api.PayrollWriteAsync("payslip-state", new { payslip_ids = new[] { slip.Id }, status = "locked", revision = true, paid = false, paid_at = "2025-03-20", paid_reference = "" }, Guid.NewGuid(), default);
        var calendar = await api.ComplianceCalendarAsync("2025-02", default);
        var paye = calendar.Items.Single(i => i.Key == "paye");
        Assert.Equal(("2025-03-10", "overdue", "payment"), (paye.DueOn, paye.Status, paye.Action));
        Assert.Equal(calendar.Items.Count(i => i.Status == "overdue"), calendar.Overdue);

        // As ComplianceEvidenceForm sends a new acknowledgement through PayrollForm.
        var receipt = await api.PayrollWriteAsync("compliance-evidence", new
        {
            period_start = calendar.Period, resource_id = paye.Id, mode = "record", evidence_revision = paye.EvidenceRevision,
            expected_source_digest = paye.SourceDigest, acknowledged_at = "2025-03-09", reference_number = "ZRA-1",
            payment_acknowledged_fen = (long?)PolicyTermValues.Number("5000.00", 2), reason = "Portal receipt",
            superseded_evidence_id = (long?)null, external_effect_confirmed = true
        }, Guid.NewGuid(), default);
        Assert.True(receipt.Confirmed);
        paye = (await api.ComplianceCalendarAsync("2025-02", default)).Items.Single(i => i.Key == "paye");
        Assert.Equal("acknowledged", paye.Status);
        Assert.Equal("ZRA-1", paye.ActiveEvidence.Detail.GetProperty("reference").GetString());

        // ReconciliationControls: compare every remittance, then save what Prepare builds.
        string[] all = ["paye", "napsa_total", "nhima_total", "sdl_employer"];
        Assert.False((await api.ComplianceReconciliationAsync("2025-02", paye.Id, "payroll_month", all[..2], default)).Complete);
        var review = await api.ComplianceReconciliationAsync("2025-02", paye.Id, "payroll_month", all, default);
        Assert.True(review.Complete && review.AcknowledgementCurrent && !review.SavedCurrent);
        // The payslips hold no statutory amounts, so the whole acknowledged payment is a variance to review.
        Assert.Equal(("0.00", "5,000.00", "5,000.00", "variance_review_required", 4, 2),
            (review.PayrollTotal, review.AcknowledgedTotal, review.Difference, review.Status, review.Metrics.Count, review.PayslipCount));
        Assert.Equal(0, (await api.ComplianceReconciliationAsync("2025-02", paye.Id, "paid_month", all, default)).PayslipCount);
        await api.PayrollWriteAsync("compliance-reconciliation", new
        {
            review.Period, review.ObligationId, review.Components, review.Basis, review.Revision, review.LatestId, Reason = "Statement checked", Confirmed = true
        }, Guid.NewGuid(), default);
        var history = await api.ComplianceReconciliationHistoryAsync("2025-02", paye.Id, default);
        Assert.Equal(("Statement checked", "5,000.00"), (Assert.Single(history.Items).Reason, history.Items[0].Difference));
        Assert.True((await api.ComplianceReconciliationAsync("2025-02", paye.Id, "payroll_month", all, default)).SavedCurrent);

        var reminders = await api.ComplianceRemindersAsync(1, default);
        Assert.Contains(reminders.Items, r => r.Period == "2025-02" && r.DueOn == "2025-03-10" && r.Title == paye.Title);
    }

    [Fact]
    public async Task Leave_account_is_read_adjusted_and_its_year_end_reviewed()
    {
        var (_, api) = await SignedIn();
        var row = Assert.Single((await api.LeaveAccountsAsync("Chanda", 1, default)).Accounts);
        var account = await api.LeaveAccountAsync(row.Id, "2025-06-16", default);
        Assert.Equal(12_000, account.Balance.BalanceUnitsMilli);

        // As LeaveAdjustment sends it through LeaveForm, under a stored operation id.
        var operation = Guid.NewGuid();
        object adjust = new
        {
            operation = "adjust", accountId = account.Id, revision = account.Revision, effectiveDate = "2025-06-02",
            unitsMilli = PolicyTermValues.Number("-2.5", 3), reason = "Unpaid absence"
        };
        Assert.True((await api.LeaveCommandAsync(adjust, operation, default)).Confirmed);
        Assert.True((await api.LeaveOperationAsync(operation, false, default)).Confirmed);
        account = await api.LeaveAccountAsync(row.Id, "2025-06-16", default);
        Assert.Equal((9_500, 2), (account.Balance.BalanceUnitsMilli, account.HistoryTotal));
        Assert.Equal(12_000, (await api.LeaveAccountAsync(row.Id, "2025-06-01", default)).Balance.BalanceUnitsMilli);
        // The same command sent again under a new operation carries a stale revision.
        Assert.Equal(409, (await Assert.ThrowsAsync<ApiException>(() => api.LeaveCommandAsync(adjust, Guid.NewGuid(), default))).StatusCode);

        var yearEnd = await api.LeaveYearEndAsync(account.Id, "2025-07-01", default);
        Assert.Equal((9_500L, 5_000L, 4_500L, account.Revision), (yearEnd.BalanceUnitsMilli, yearEnd.CarryUnitsMilli, yearEnd.ForfeitedUnitsMilli, yearEnd.Revision));
        // LeaveYearEndForm.Payload closes the reviewed year: the carry stays, the rest expires.
        object close = new { kind = "year_end", account.Id, db_revision = yearEnd.Revision, on = yearEnd.On, review_revision = yearEnd.ReviewRevision, forfeit_carryover = true, reason = "Year closed" };
        await api.LeaveCommandAsync(close, Guid.NewGuid(), default);
        account = await api.LeaveAccountAsync(row.Id, "2025-07-01", default);
        Assert.Equal(5_000, account.Balance.BalanceUnitsMilli);
        // The history's first page holds the newest entries.
        Assert.Equal(("year_end", "2025-06-30", -4_500L), (account.History[0].Kind, account.History[0].Date, account.History[0].UnitsMilli));
        Assert.Equal(409, (await Assert.ThrowsAsync<ApiException>(() => api.LeaveCommandAsync(close, Guid.NewGuid(), default))).StatusCode);
    }

    /// <summary>LeaveOpeningForm.Payload for Natasha Tembo's annual leave, with the one policy the pack offers.</summary>
    private static async Task<LeaveAccountDetail> Opened(ObbeLioApi api)
    {
        var index = await api.LeaveAccountsAsync("", 1, default);
        var policy = Assert.Single((await api.LeavePoliciesAsync(index.Packs[0].Id, "2025-06-01", default)).Policies);
        await api.LeaveCommandAsync(new
        {
            kind = "open", employee_id = index.People.Single(p => p.Name == "Natasha Tembo").Id, type_id = index.LeaveTypes[0].Id, pack_id = index.Packs[0].Id,
            policy_key = policy.Key, on = "2025-06-01", amount = PolicyTermValues.Number("3.5", 3), reason = "Migrated from paper"
        }, Guid.NewGuid(), default);
        var row = Assert.Single((await api.LeaveAccountsAsync("Natasha", 1, default)).Accounts);
        return await api.LeaveAccountAsync(row.Id, "2025-06-16", default);
    }

    [Fact]
    public async Task New_leave_opening_opens_an_account_under_review()
    {
        var (_, api) = await SignedIn();
        var opened = await Opened(api);
        Assert.Equal((3_500L, false, "annual-24"), (opened.Balance.BalanceUnitsMilli, opened.Active, opened.PolicyKey));
        Assert.NotNull(opened.Reconciliation);
        Assert.Equal(409, (await Assert.ThrowsAsync<ApiException>(() => Opened(api))).StatusCode);
    }

    [Fact]
    public async Task Activate_ledger_links_the_reconciled_absences()
    {
        var (_, api) = await SignedIn();
        var opened = await Opened(api);
        // As LeaveActivate sends it.
        object activate(string source) => new
        {
            operation = "activate", accountId = opened.Id, revision = opened.Revision, expectedSourceRevision = source, confirmedSelectedAbsences = true, reason = "Checked"
        };
        Assert.Equal(409, (await Assert.ThrowsAsync<ApiException>(() => api.LeaveCommandAsync(activate("old"), Guid.NewGuid(), default))).StatusCode);
        await api.LeaveCommandAsync(activate(opened.Reconciliation.SourceRevision), Guid.NewGuid(), default);
        var active = await api.LeaveAccountAsync(opened.Id, "2025-06-16", default);
        Assert.True(active.Active);
        Assert.Null(active.Reconciliation);
    }

    [Fact]
    public async Task Check_accrual_earns_the_policy_days_once()
    {
        var (_, api) = await SignedIn();
        var account = await api.LeaveAccountAsync((await api.LeaveAccountsAsync("Chanda", 1, default)).Accounts[0].Id, "2025-06-16", default);
        // As LeaveAccrue sends it: 30 days of a 24-day year.
        object accrue(int revision) => new { operation = "accrue", accountId = account.Id, revision, from = "2025-06-01", until = "2025-07-01" };
        await api.LeaveCommandAsync(accrue(account.Revision), Guid.NewGuid(), default);
        var after = await api.LeaveAccountAsync(account.Id, "2025-06-30", default);
        Assert.Equal((13_972L, "2025-07-01"), (after.Balance.BalanceUnitsMilli, after.AccruedUntil));
        Assert.Equal(409, (await Assert.ThrowsAsync<ApiException>(() => api.LeaveCommandAsync(accrue(after.Revision), Guid.NewGuid(), default))).StatusCode);
    }

    [Fact]
    public async Task Use_my_account_makes_the_user_the_accrual_owner()
    {
        var (_, api) = await SignedIn();
        var account = await api.LeaveAccountAsync((await api.LeaveAccountsAsync("Chanda", 1, default)).Accounts[0].Id, "2025-06-16", default);
        Assert.Null(account.AutomationActorId);
        // As LeaveTakeAutomation sends it.
        await api.LeaveCommandAsync(new { operation = "take_automation", accountId = account.Id, revision = account.Revision, reason = "Covering HR" }, Guid.NewGuid(), default);
        Assert.NotNull((await api.LeaveAccountAsync(account.Id, "2025-06-16", default)).AutomationActorId);
    }

    [Fact]
    public async Task Reverse_undoes_a_manual_entry_once()
    {
        var (_, api) = await SignedIn();
        var id = (await api.LeaveAccountsAsync("Chanda", 1, default)).Accounts[0].Id;
        var account = await api.LeaveAccountAsync(id, "2025-06-16", default);
        await api.LeaveCommandAsync(new { operation = "adjust", accountId = id, revision = account.Revision, effectiveDate = "2025-06-02", unitsMilli = 2_000L, reason = "Overtime" }, Guid.NewGuid(), default);
        account = await api.LeaveAccountAsync(id, "2025-06-16", default);
        var entry = Assert.Single(account.History, p => p.CanReverse);
        // As LeaveReverse sends it.
        await api.LeaveCommandAsync(new { operation = "reverse", accountId = id, revision = account.Revision, entryId = entry.Id, effectiveDate = "2025-06-16", reason = "Entered twice" }, Guid.NewGuid(), default);
        account = await api.LeaveAccountAsync(id, "2025-06-16", default);
        Assert.Equal((12_000L, entry.Id), (account.Balance.BalanceUnitsMilli, account.History[0].ReversalOf));
        Assert.DoesNotContain(account.History, p => p.CanReverse);
    }

    [Fact]
    public async Task Stopping_an_unsent_leave_change_is_confirmed_as_cancelled()
    {
        var (_, api) = await SignedIn();
        var unsent = Guid.NewGuid();
        Assert.False((await api.LeaveOperationAsync(unsent, false, default)).Confirmed);
        var stopped = await api.LeaveOperationAsync(unsent, true, default);
        Assert.True(stopped.Confirmed && stopped.Cancelled);
        // The stopped change arriving later is refused.
        var account = await api.LeaveAccountAsync((await api.LeaveAccountsAsync("Chanda", 1, default)).Accounts[0].Id, "2025-06-16", default);
        object adjust = new { operation = "adjust", accountId = account.Id, revision = account.Revision, effectiveDate = "2025-06-02", unitsMilli = 1_000L, reason = "Late" };
        Assert.Equal(409, (await Assert.ThrowsAsync<ApiException>(() => api.LeaveCommandAsync(adjust, unsent, default))).StatusCode);
        Assert.Equal(12_000, (await api.LeaveAccountAsync(account.Id, "2025-06-16", default)).Balance.BalanceUnitsMilli);
    }

    [Fact]
    public async Task Compliance_writes_are_checked_and_stopped_through_the_payroll_operation()
    {
        var (_, api) = await SignedIn(2025, 3, 20);
        var paye = (await api.ComplianceCalendarAsync("2025-02", default)).Items.Single(i => i.Key == "paye");
        object evidence = new
        {
            period_start = "2025-02", resource_id = paye.Id, mode = "record", evidence_revision = paye.EvidenceRevision, expected_source_digest = paye.SourceDigest,
            acknowledged_at = "2025-03-09", reference_number = "ZRA-2", payment_acknowledged_fen = 100L, reason = "Portal", superseded_evidence_id = (long?)null, external_effect_confirmed = true
        };
        // ResolvePayrollPending: "Stop" on a write that never arrived holds, so it is refused later.
        var unsent = Guid.NewGuid();
        Assert.True((await api.CancelPayrollOperationAsync(unsent, default)).Cancelled);
        Assert.Equal(409, (await Assert.ThrowsAsync<ApiException>(() => api.PayrollWriteAsync("compliance-evidence", evidence, unsent, default))).StatusCode);
        // "Check result" on a recorded write finds it.
        var sent = Guid.NewGuid();
        await api.PayrollWriteAsync("compliance-evidence", evidence, sent, default);
        var check = await api.PayrollOperationAsync(sent, default);
        Assert.Equal((true, "The acknowledgement was recorded."), (check.Confirmed, check.Message));
        Assert.False((await api.CancelPayrollOperationAsync(sent, default)).Cancelled);
    }

    [Fact]
    public async Task Leave_request_is_reviewed_submitted_listed_and_approved()
    {
        var (_, api) = await SignedIn();
        var input = new LeaveRequestInput(1, 1, "2025-06-20", "2025-06-23", "full_day", "Family visit");
        var review = await api.ReviewLeaveRequestAsync(input, default);
        Assert.Equal(["2025-06-20", "2025-06-23"], review.Dates);
        Assert.True(review.PolicyManaged);
        // Only the reviewed request is accepted, so LeaveAsync sends it with the review's revision.
        Assert.Equal(409, (await Assert.ThrowsAsync<ApiException>(() => api.ChangeLeaveRequestAsync(input, Guid.NewGuid(), default))).StatusCode);
        await api.ChangeLeaveRequestAsync(input with { Revision = review.Revision }, Guid.NewGuid(), default);

        var listed = Assert.Single((await api.LeaveRequestsAsync("Chanda", 1, default)).Requests);
        Assert.Equal(("pending", true, "2025-06-20 – 2025-06-23"), (listed.Status, listed.CanApprove, listed.Date));
        // ReviewLeaveAsync's approval.
        await api.ChangeLeaveRequestAsync(new { action = "approve", requestId = listed.Id, revision = listed.Revision, reason = (string?)null }, Guid.NewGuid(), default);
        Assert.Equal("approved", (await api.LeaveRequestsAsync("", 1, default)).Requests.Single().Status);
        var account = (await api.LeaveAccountsAsync("Chanda", 1, default)).Accounts.Single();
        Assert.Equal(10_000, (await api.LeaveAccountAsync(account.Id, "2025-06-16", default)).Balance.ScheduledBalanceUnitsMilli);
    }

    [Fact]
    public async Task Approved_leave_leaves_the_balance_as_it_is_taken()
    {
        var (_, api) = await SignedIn(2025, 5, 6);
        var input = new LeaveRequestInput(1, 1, "2025-05-12", "2025-05-16", "full_day", "Wedding");
        await api.ChangeLeaveRequestAsync(input with { Revision = (await api.ReviewLeaveRequestAsync(input, default)).Revision }, Guid.NewGuid(), default);
        var request = Assert.Single((await api.LeaveRequestsAsync("Chanda", 1, default)).Requests);
        await api.ChangeLeaveRequestAsync(new { action = "approve", requestId = request.Id, revision = request.Revision, reason = (string?)null }, Guid.NewGuid(), default);
        var id = (await api.LeaveAccountsAsync("Chanda", 1, default)).Accounts.Single().Id;
        async Task<(long, long)> On(string date) { var b = (await api.LeaveAccountAsync(id, date, default)).Balance; return (b.BalanceUnitsMilli, b.ScheduledBalanceUnitsMilli); }
        // "Balance today" and "After scheduled leave" before, during and after the five days off.
        Assert.Equal((12_000L, 7_000L), await On("2025-05-08"));
        Assert.Equal((9_000L, 7_000L), await On("2025-05-14"));
        Assert.Equal((7_000L, 7_000L), await On("2025-05-20"));
        // The year close reviews the seven days left unused.
        Assert.Equal(7_000L, (await api.LeaveYearEndAsync(id, "2026-01-01", default)).BalanceUnitsMilli);
    }

    [Fact]
    public async Task Leave_plan_is_reviewed_saved_and_submitted()
    {
        var (_, api) = await SignedIn();
        var input = new LeavePlanInput(2, 1, "2025-07-07", "2025-07-11", "full_day", "Holiday");
        var review = await api.ReviewLeavePlanAsync(input, default);
        Assert.True(review.Eligible);
        Assert.Equal((5_000L, 5), (review.Requested.UnitsMilli, review.Capacity.Count));
        // LeavePlanEditor saves the reviewed input with the review's revision.
        await api.ChangeLeavePlanAsync(input with { ReviewRevision = review.Revision }, Guid.NewGuid(), default);
        var plan = Assert.Single((await api.LeavePlansAsync(1, default)).Plans);
        Assert.Equal((2L, "planned", 5_000L, true), (plan.EmployeeId, plan.Status, plan.UnitsMilli, plan.CanChange));
        Assert.Equal(input.LeaveTypeId, plan.Input.LeaveTypeId);

        // LeavePlanStatusChange: request these dates.
        await api.ChangeLeavePlanAsync(new { target = "submit", plan_id = plan.Id, db_revision = plan.Revision }, Guid.NewGuid(), default);
        Assert.Equal("requested", (await api.LeavePlansAsync(1, default)).Plans.Single().Status);
    }

    [Fact]
    public async Task Blackout_period_is_saved_listed_and_flags_plans()
    {
        var (_, api) = await SignedIn();
        var index = await api.LeavePlansAsync(1, default);
        Assert.True(index.CanManageBlackouts);
        Assert.Contains(index.Lookups!.Branches, b => b.Name == "Kabulonga");
        // As LeaveBlackoutForm sends it: the end date is exclusive.
        await api.ChangeLeavePlanAsync(new
        {
            kind = "blackout", from = "2025-12-22", until = "2025-12-27", departmentId = index.Lookups.Departments.Single(d => d.Name == "Sales").Id, branchId = (long?)null, reason = "Stock count"
        }, Guid.NewGuid(), default);
        var block = Assert.Single((await api.LeavePlansAsync(1, default)).Blackouts!);
        Assert.Equal(("2025-12-22", "2025-12-27", "active", true), (block.From, block.Until, block.Status, block.CanManage));

        var review = await api.ReviewLeavePlanAsync(new LeavePlanInput(1, 1, "2025-12-24", "2025-12-30", "full_day", ""), default);
        Assert.False(review.Eligible);
        Assert.Equal(["2025-12-24", "2025-12-25", "2025-12-26"], review.Issues.Select(i => i.Date));
        // The blackout is kept to Sales, so Finance staff may plan those dates.
        Assert.True((await api.ReviewLeavePlanAsync(new LeavePlanInput(2, 1, "2025-12-24", "2025-12-30", "full_day", ""), default)).Eligible);

        await api.ChangeLeavePlanAsync(new { operation = "archive_blackout", blackoutId = block.Id, revision = block.Revision }, Guid.NewGuid(), default);
        Assert.Equal("archived", (await api.LeavePlansAsync(1, default)).Blackouts!.Single().Status);
        Assert.True((await api.ReviewLeavePlanAsync(new LeavePlanInput(1, 1, "2025-12-24", "2025-12-30", "full_day", ""), default)).Eligible);
    }

    /// <summary>The review input as EmploymentReviewForm builds it for the review chosen, with Mutale Zulu as manager and the first pack.</summary>
    private static async Task<Dictionary<string, object?>> EmploymentReviewInput(ObbeLioApi api, string action, long employee, string on, string reason) => new()
    {
        ["action"] = action, ["employee_id"] = employee, ["manager_id"] = 2L, ["pack_version_id"] = (await api.EmploymentOptionsAsync("", default)).Packs[0].Id,
        ["on"] = on, ["given_on"] = on, ["last_day"] = on, ["separation_kind"] = "resignation",
        ["notice_waived"] = false, ["notice_pay_due"] = false, ["reason"] = reason
    };

    [Fact]
    public async Task Employment_review_is_started_read_and_decided()
    {
        var (_, api) = await SignedIn();
        var input = await EmploymentReviewInput(api, "start_probation", 3, "2025-01-06", "New hire");
        var review = await api.ReviewEmploymentAsync(input, default);
        Assert.Contains(("Probation through", "2025-07-05"), EmploymentLabels.Summary(review.Terms));
        input["review_revision"] = review.Revision;
        var operation = Guid.NewGuid();
        await api.ChangeEmploymentAsync(input, operation, default);
        Assert.True((await api.EmploymentOperationAsync(operation, false, default)).Confirmed);

        var row = Assert.Single((await api.EmploymentAsync(1, "Natasha", default)).Cases);
        Assert.Equal(("Probation", "open", "2025-07-05"), (EmploymentLabels.Kind(row.Kind), row.Status, row.DueOn));
        var detail = await api.EmploymentCaseAsync(row.Id, default);
        Assert.Equal("Natasha Tembo", detail.Employee.GetProperty("name").GetString());
        // EmploymentDecision's payload for "Extend probation".
        await api.ChangeEmploymentAsync(new
        {
            scope = "extend_probation", caseId = detail.Case.CaseId, caseRevision = detail.Case.Revision, effectiveOn = "2025-07-01",
            reason = "More time", months = 2, confirmed = false, firstIntendedWorkday = false
        }, Guid.NewGuid(), default);
        detail = await api.EmploymentCaseAsync(row.Id, default);
        Assert.Equal(("extended", "2025-09-05", 2), (detail.Case.Status, detail.Case.DueOn, detail.History.Count));
        Assert.Equal("extend probation", EmploymentLabels.Kind(detail.History[^1].Action));
    }

    [Fact]
    public async Task Retirement_review_is_worked_out_from_the_date_of_birth_saved_and_listed()
    {
        var (server, api) = await SignedIn();
        var input = await EmploymentReviewInput(api, "record_retirement", 1, "2025-06-16", "Retirement planning");
        var review = await api.ReviewEmploymentAsync(input, default);
        Assert.Equal([("Early retirement date", "2023-03-14"), ("Normal retirement date", "2028-03-14"), ("Late retirement date", "2033-03-14")], EmploymentLabels.Summary(review.Terms));
        input["review_revision"] = review.Revision;
        await api.ChangeEmploymentAsync(input, Guid.NewGuid(), default);
        var row = Assert.Single((await api.EmploymentAsync(1, "Chanda", default)).Cases);
        Assert.Equal(("Retirement forecast", "open", "2028-03-14"), (EmploymentLabels.Kind(row.Kind), row.Status, row.DueOn));

        // Someone who joined with no date of birth on file is refused.
        server.EmployeeJoins("Lombe Sakala", "Finance");
        input["employee_id"] = Assert.Single((await api.EmploymentOptionsAsync("Lombe", default)).People).Id;
        Assert.Equal("no_birth_date", (await Assert.ThrowsAsync<ApiException>(() => api.ReviewEmploymentAsync(input, default))).Code);
    }

    [Fact]
    public async Task Work_id_card_is_issued_listed_saved_as_pdf_and_revoked()
    {
        var (_, api) = await SignedIn();
        var person = Assert.Single((await api.WorkIdDirectoryAsync("Mutale", 1, default)).Items);
        Assert.Null((await api.EmployeeWorkIdsAsync(person.Id, 1, default)).Current);
        // As IssueWorkId sends a first card.
        var card = await api.IssueWorkIdAsync(person.Id, new WorkIdIssue("2025-06-16", null!, null, ["full_name", "job_title"], false, false, true), Guid.NewGuid(), default);
        var cards = await api.EmployeeWorkIdsAsync(person.Id, 1, default);
        Assert.Equal((card.Id, "active"), (cards.Current.Id, cards.Current.Status));

        var bytes = (await api.WorkIdPdfAsync(person.Id, card.Id, default)).ReadBytes();
        Assert.Contains("Mutale Zulu", Encoding.Latin1.GetString(bytes));

        // A replacement must name the card it replaces.
        Assert.Equal(409, (await Assert.ThrowsAsync<ApiException>(() => api.IssueWorkIdAsync(person.Id,
            new WorkIdIssue("2025-06-16", null!, null, ["full_name"], false, true, true), Guid.NewGuid(), default))).StatusCode);
        Assert.Equal("revoked", (await api.RevokeWorkIdAsync(person.Id, card.Id, "Lost card", default)).Status);
        cards = await api.EmployeeWorkIdsAsync(person.Id, 1, default);
        Assert.Null(cards.Current);
        Assert.Equal(("revoked", "Lost card"), (cards.History[0].Status, cards.History[0].RevocationReason));
    }

    [Theory]
    [InlineData("work-id-1-2.pdf", "text/html", "%PDF-1.4 x")]
    [InlineData("card.pdf", "application/pdf", "%PDF-1.4 x")]
    [InlineData("work-id-../1.pdf", "application/pdf", "%PDF-1.4 x")]
    [InlineData("work-id-1-2.pdf", "application/pdf", "<html>not a pdf</html>")]
    public void Work_id_pdf_refuses_anything_but_a_named_pdf(string name, string mediaType, string content) =>
        Assert.Throws<InvalidDataException>(() => new WorkIdPdf(name, mediaType, Convert.ToBase64String(Encoding.ASCII.GetBytes(content))).ReadBytes());

    [Fact]
    public void Work_id_pdf_refuses_more_than_five_mebibytes()
    {
        var large = new byte[5 * 1024 * 1024 + 1];
        "%PDF-"u8.CopyTo(large);
        Assert.Throws<InvalidDataException>(() => new WorkIdPdf("work-id-1-2.pdf", "application/pdf", Convert.ToBase64String(large)).ReadBytes());
    }

    [Theory]
    [InlineData("probation", "Probation")]
    [InlineData("start_probation", "Probation")]
    [InlineData("record_notice", "Notice")]
    [InlineData("retirement", "Retirement forecast")]
    [InlineData("complete_separation", "complete separation")]
    public void Employment_kinds_read_as_labels(string kind, string label) => Assert.Equal(label, EmploymentLabels.Kind(kind));

    [Fact]
    public void Employment_terms_follow_the_label_table()
    {
        var terms = JsonDocument.Parse("""{"unit":"month","enabled":true,"initial_months":6,"unknown":"x","start":"2025-01-06"}""").RootElement;
        Assert.Equal([("Applies", "Yes"), ("Starts", "2025-01-06"), ("Initial months", "6"), ("Notice unit", "month")], EmploymentLabels.Summary(terms));
        Assert.Empty(EmploymentLabels.Summary(JsonDocument.Parse("[1]").RootElement));
    }
}
