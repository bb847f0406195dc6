/*
 * Drives the payroll side of ObbeLioApi against the ObbeLioServer stub, and checks the Core's
 * local value rules. The async tests sign in through Harness and send form bodies through
 * PayrollWriteAsync, whose action string names the write. Most writes carry a revision read
 * earlier; once that revision has moved, the write is refused with 409. The helpers Prepare,
 * PaidPayslip and Overtime build the shared setup: a prepared month, a paid payslip, and an
 * overtime pay item under a policy profile. The last tests call PolicyTermValues,
 * CoverageFactValues, PensionTermControls, PaymentPolicy and Money directly, with no server.
 */
using System.Text.Json;
using ObbeLio.Core;
using ObbeLio.Stubs;

namespace ObbeLio.Core.Tests;

public class PayrollTests
{
    /// <summary>
    /// The month most tests read and prepare. The policy-month tests use the month after it,
    /// because their profile starts on that month's first day.
    /// </summary>
    private const string Month = "2025-03";

    /// <summary>
    /// Each write gets a new random operation id, so no two calls through this helper share an
    /// idempotency key.
    /// </summary>
    private static Task<PayrollReceipt> Write(ObbeLioApi api, string action, object body) => api.PayrollWriteAsync(action, body, Guid.NewGuid(), default);

    /// <summary>The body the "Prepare payroll" form sends for the month as it opens: every eligible employee, expense reimbursements included.</summary>
    private static object Prepare(PayrollWorkspace month) => new { period = month.Period, employee_ids = month.EligibleEmployeeIds.Take(500).ToArray(), revision = month.RunRevision,
        include_expense_claims = true, use_attendance = false, include_approved_time_logs = false };

    /// <summary>Prepares the month for everyone ready and marks Chanda Mwale's payslip paid, as the payroll home does.</summary>
    private static async Task<long> PaidPayslip(ObbeLioApi api)
    {
        // The month is read first so the prepare body carries its current run revision.
        var month = await api.PayrollWorkspaceAsync(Month, "", 1, default);
        await Write(api, "prepare-month", Prepare(month));
        // Only one employee's payslip is paid; the others in the month stay as prepared.
        var slip = (await api.PayrollWorkspaceAsync(Month, "", 1, default)).Payslips.Single(p => p.Name == "Chanda Mwale");
        // This goes straight to paid, with paid = true, a paid date in the month and a reference.
        // The payslip's revision, read just before, guards the change.
        await Write(api, "payslip-state", new { payslip_ids = new[] { slip.Id }, status = "paid", revision = slip.Revision, paid = true, paid_at = Month + "-25", paid_reference = "EFT-1" });
        return slip.Id;
    }

    [Fact]
    public async Task A_payslip_changed_since_the_month_was_read_is_not_locked_or_paid()
    {
        var (api, _) = await Harness.SignedIn(new ObbeLioServer());
        await Write(api, "prepare-month", Prepare(await api.PayrollWorkspaceAsync(Month, "", 1, default)));
        var slip = (await api.PayrollWorkspaceAsync(Month, "", 1, default)).Payslips.Single(p => p.Name == "Chanda Mwale");
        // Locking succeeds and moves the payslip's revision. The next write reuses the revision
        // read before the lock, so it is stale.
        await Write(api, "payslip-state", new { payslip_ids = new[] { slip.Id }, status = "locked", revision = slip.Revision, paid = false, paid_at = (string?)null, paid_reference = "" });
        var stale = await Assert.ThrowsAsync<ApiException>(() => Write(api, "payslip-state", new { payslip_ids = new[] { slip.Id }, status = "paid", revision = slip.Revision, paid = true, paid_at = Month + "-25", paid_reference = "EFT-1" }));
        // A stale revision is refused with status 409.
        Assert.Equal(409, stale.StatusCode);
    }

    // Payroll home: the month's workspace, and a salary written as an operation.

    [Fact]
    public async Task A_salary_written_through_the_payroll_form_shows_in_the_month()
    {
        var server = new ObbeLioServer();
        var (api, _) = await Harness.SignedIn(server);
        var month = await api.PayrollWorkspaceAsync(Month, "", 1, default);
        // Of three employees, two are ready and both can be prepared. The third lacks salary
        // inputs and is not ready.
        Assert.Equal((3, 2, 2), (month.TotalEmployees, month.ReadyEmployees, month.ReadyToPrepare));
        var natasha = month.Employees.Single(e => e.Name == "Natasha Tembo");
        Assert.False(natasha.Ready);

        var operation = Guid.NewGuid();
        // The salary row carries the employee's salary revision, so sending this same body a
        // second time is the stale-form case further down.
        var salary = new { rows = new[] { new { employee_id = natasha.Id, gross = 8000m, basic = 6000m, revision = natasha.SalaryRevision } } };
        // The write confirms at once, and its operation id travels as the Idempotency-Key header.
        Assert.True((await api.PayrollWriteAsync("salary-inputs", salary, operation, default)).Confirmed);
        Assert.Equal(operation.ToString(), server.Requests.Last().Headers["Idempotency-Key"]);
        // Reading the operation back by its id afterwards also reports it confirmed.
        Assert.True((await api.PayrollOperationAsync(operation, default)).Confirmed);
        // The search text narrows the employee list to a single row.
        var after = (await api.PayrollWorkspaceAsync(Month, "Natasha", 1, default)).Employees.Single();
        Assert.Equal((8000m, 6000m, true), (after.Gross, after.Basic, after.Ready));

        // A form opened before that save carries the old revision and is refused.
        var stale = await Assert.ThrowsAsync<ApiException>(() => Write(api, "salary-inputs", salary));
        Assert.Equal(409, stale.StatusCode);
    }

    [Fact]
    public async Task An_operation_stopped_before_it_arrived_never_applies()
    {
        var (api, _) = await Harness.SignedIn(new ObbeLioServer());
        var operation = Guid.NewGuid();
        // An id that was never sent reads as unconfirmed.
        Assert.False((await api.PayrollOperationAsync(operation, default)).Confirmed);
        // Cancelling the id before any write arrives is confirmed and marked cancelled, which
        // spends the id.
        var stopped = await api.CancelPayrollOperationAsync(operation, default);
        Assert.True(stopped.Confirmed && stopped.Cancelled);

        var month = await api.PayrollWorkspaceAsync(Month, "", 1, default);
        // A later write under the cancelled id is refused with 409 and prepares nothing.
        var late = await Assert.ThrowsAsync<ApiException>(() => api.PayrollWriteAsync("prepare-month", Prepare(month), operation, default));
        Assert.Equal(409, late.StatusCode);
        Assert.Empty((await api.PayrollWorkspaceAsync(Month, "", 1, default)).Payslips);
    }

    /// <summary>
    /// Each case is malformed or not a write action: an unknown path, a zero id or one with a
    /// leading zero, dot segments, the wrong letter case, or a name that is not a write. Valid loan
    /// actions take a positive id, as "loans/" + loan.Id does further down.
    /// </summary>
    [Theory]
    [InlineData("payslips/5/corrections")]
    [InlineData("loans/0")]
    [InlineData("loans/012")]
    [InlineData("loans/7/../../session")]
    [InlineData("Salary-Inputs")]
    [InlineData("operation")]
    public async Task Unknown_payroll_actions_are_refused_before_anything_is_sent(string action)
    {
        var server = new ObbeLioServer();
        var (api, _) = await Harness.SignedIn(server);
        // The request count is taken before the write, so the test can show the client threw
        // ArgumentException without sending anything.
        var sent = server.Requests.Count;
        await Assert.ThrowsAsync<ArgumentException>(() => Write(api, action, new { }));
        Assert.Equal(sent, server.Requests.Count);
    }

    // Settings: calculation profile and policy terms.

    [Fact]
    public async Task A_profile_and_policy_terms_are_read_and_saved()
    {
        var (api, _) = await Harness.SignedIn(new ObbeLioServer());
        // The settings start with a single pack and no profile history.
        var settings = await api.PayrollProfilesAsync(default);
        var pack = settings.Packs.Single();
        Assert.Empty(settings.History);
        // Saving a policy profile with an effective date and confirmed = true adds one history
        // row.
        await Write(api, "profiles", new { mode = "policy", pack_id = pack.Id, effective_at = "2025-04-01", supersedes = (long?)null, reason = "Policy payroll from April", confirmed = true });
        var profile = (await api.PayrollProfilesAsync(default)).History.Single();
        Assert.Equal(("policy", (long?)pack.Id, "2025-04-01"), (profile.Mode, profile.PackVersionId, profile.EffectiveFrom));

        // With a null employee id this reads the company-level statutory terms for the pack at
        // that date.
        var form = await api.PolicyTermsAsync(pack.Id, "2025-04-01", "statutory", null, default);
        var rate = form.Fields.Single(f => f.Key == "napsa_employee_rate");
        Assert.Equal("5.00", PolicyTermValues.Display(rate.InheritedValue, rate.Type));
        // The body the policy-term editor sends.
        object Terms(PolicyTermForm read, string value) => new
        {
            category = read.Category, employeeId = read.EmployeeId, packVersionId = read.PackVersionId, effectiveFrom = read.EffectiveDate, effectiveUntil = (string?)null,
            previousVersion = read.ActiveVersion, expectedRevision = read.History.Revision, values = new Dictionary<string, object> { [rate.Key] = PolicyTermValues.Number(value, 2) }, reason = "Rate review"
        };
        // The save moves both the revision and the active version to 1 and marks the field as
        // overridden.
        await Write(api, "policy-terms", Terms(form, "5.5"));
        var saved = await api.PolicyTermsAsync(pack.Id, "2025-04-01", "statutory", null, default);
        Assert.Equal((1, 1, true), (saved.History.Revision, saved.ActiveVersion, saved.Fields.Single(f => f.Key == rate.Key).HasOverride));
        // An employee's terms inherit the company's saved value.
        var employee = await api.PolicyTermsAsync(pack.Id, "2025-04-01", "statutory", 1, default);
        Assert.Equal("5.50", PolicyTermValues.Display(employee.Fields.Single(f => f.Key == rate.Key).InheritedValue, rate.Type));
        // A form read before the save is refused.
        Assert.Equal(409, (await Assert.ThrowsAsync<ApiException>(() => Write(api, "policy-terms", Terms(form, "6")))).StatusCode);
    }

    // Coverage review.

    [Fact]
    public async Task A_coverage_review_is_read_and_saved_with_its_facts()
    {
        var (api, _) = await Harness.SignedIn(new ObbeLioServer());
        // Reads the company's statutory coverage review for pack 41 at a date; two rules start
        // undecided.
        var review = await api.CoverageAsync(41, "2025-04-01", "statutory", null, default);
        Assert.Equal(2, review.Unknown);
        var rule = review.Items.Single(r => r.Key == "nhima_membership");
        // Field finds the fact's definition among the given rules, and its type then decides how
        // the typed text is read.
        var type = CoverageFactValues.Field([rule], "employee_count")!.Type;
        // Read trims the typed text, so " 3 " is stored as 3. Each rule is saved against the
        // interpretation revision it was read at.
        await Write(api, "coverage", new
        {
            employeeId = review.EmployeeId, packVersionId = review.PackVersionId, category = review.Category, effectiveFrom = "2025-04-01", effectiveUntil = (string?)null,
            status = "applicable", summary = "Three employees on the payroll register", facts = new Dictionary<string, object?> { ["employee_count"] = CoverageFactValues.Read(type, " 3 ") },
            rules = new[] { new { ruleKey = rule.Key, interpretationRevision = rule.Revision, supersedeAssessmentId = (long?)null } }
        });
        review = await api.CoverageAsync(41, "2025-04-01", "statutory", null, default);
        var saved = review.Items.Single(r => r.Key == "nhima_membership");
        // Deciding one rule lowers the unknown count from 2 to 1 and leaves one history entry on
        // that rule.
        Assert.Equal((1, "applicable", 1), (review.Unknown, saved.Decision, saved.History.Count));
        // SharedFacts over the saved rule gives back the stored fact by its key, readable as a
        // 64-bit integer.
        Assert.Equal(3, CoverageFactValues.SharedFacts([saved])["employee_count"].GetInt64());
    }

    // Company setup.

    [Fact]
    public async Task Company_setup_is_saved_against_the_revision_it_was_read_at()
    {
        var (api, _) = await Harness.SignedIn(new ObbeLioServer());
        // The profile starts with a legal name and an empty tax identifier.
        var setup = await api.CompanySetupAsync(default);
        Assert.Equal(("Lusaka Trading Ltd", ""), (setup.ProfileText("legal_name"), setup.Identifier("tpin")));
        // The bodies the company setup form sends, one step at a time.
        var statutory = new { revision = setup.Revision, step = "statutory", values = new Dictionary<string, object?> { ["tpin"] = "1002003004" } };
        await Write(api, "company-setup", statutory);
        // The first step's save raised the revision by one, so this step must send revision + 1. A
        // null value is sent for the email field.
        await Write(api, "company-setup", new { revision = setup.Revision + 1, step = "organisation", values = new Dictionary<string, object?> { ["trading_name"] = "Lusaka Trading", ["email"] = null } });
        var saved = await api.CompanySetupAsync(default);
        // Two saves give revision + 2. The legal name, which neither step sent, is unchanged.
        Assert.Equal((setup.Revision + 2, "1002003004", "Lusaka Trading", "Lusaka Trading Ltd"), (saved.Revision, saved.Identifier("tpin"), saved.ProfileText("trading_name"), saved.ProfileText("legal_name")));
        // Resending the first step's body with its old revision is refused with 409.
        Assert.Equal(409, (await Assert.ThrowsAsync<ApiException>(() => Write(api, "company-setup", statutory))).StatusCode);
    }

    // Pay items.

    /// <summary>
    /// Under a policy profile for the month, the pay-item editor's body for 2h 30m of Chanda Mwale's
    /// overtime, from its options: hours are sent, not an amount.
    /// </summary>
    private static async Task<Dictionary<string, object?>> Overtime(ObbeLioApi api)
    {
        // Sets a policy profile from the month's first day, and the options below are read under
        // it.
        await Write(api, "profiles", new { mode = "policy", pack_id = 41L, effective_at = Month + "-01", supersedes = (long?)null, reason = "Policy payroll", confirmed = true });
        // Options are read for the month with its end and start dates. They list the codes, the
        // people and the active pack.
        var options = await api.PayItemOptionsAsync(Month, "", null, Month + "-31", default, Month + "-01");
        // Picks the single code whose kinds include overtime.
        var code = options.Codes.Single(c => c.Kinds!.Contains("overtime"));
        // Unused fields are still sent, as nulls or empty arrays. The hours come from one evening
        // segment of 2h 30m, and amount_minor stays null so the server computes the amount.
        return new()
        {
            ["employee_id"] = options.People.Single(p => p.Name == "Chanda Mwale").Id, ["pack_version_id"] = options.ActivePackId, ["pay_period"] = Month, ["effective_on"] = Month + "-31",
            ["service_from"] = Month + "-01", ["service_until"] = "2025-04-01", ["kind"] = "overtime", ["code"] = code.Code, ["reference"] = "Stock count", ["for_approval"] = true,
            ["amount_minor"] = null, ["qualifying_minor"] = null, ["monthly_minor"] = null, ["acting_position_id"] = null, ["payment_ids"] = Array.Empty<long>(),
            ["time_segments"] = new[] { new OvertimeInterval("2025-03-10T17:00", "2025-03-10T19:30") }, ["overtime_request_ids"] = Array.Empty<long>(),
            ["employment_case_id"] = null, ["leave_account_id"] = null, ["leave_units_milli"] = null
        };
    }

    [Fact]
    public async Task A_pay_item_added_from_its_options_is_reviewed_saved_and_listed()
    {
        var (api, _) = await Harness.SignedIn(new ObbeLioServer());
        var input = await Overtime(api);
        var review = await api.ReviewPayItemAsync(input, default);
        // 150 minutes at the hourly rate of 9,000.00 basic pay over 48 hours a week (208 a month).
        Assert.Equal(("overtime", 10817L), (review.Calculation.Kind, review.Calculation.AmountMinor));
        // Rows shows the month's overtime as hours and minutes, and each worked interval with its
        // start and end.
        Assert.Contains(new KeyValuePair<string, string>("Overtime in 2025-03", "2h 30m"), OvertimePayPresentation.Rows(review));
        Assert.Contains(new KeyValuePair<string, string>("Worked interval", "2025-03-10 17:00 to 2025-03-10 19:30"), OvertimePayPresentation.Rows(review));

        // The confirmation sends the reviewed input as a draft.
        input.Remove("for_approval");
        input["action"] = "save";
        input["review_revision"] = review.ReviewRevision;
        await Write(api, "pay-items", input);
        var row = (await api.PayItemsAsync(Month, 1, default)).Items.Single();
        // The saved draft keeps the reviewed amount and the reference.
        Assert.Equal(("Chanda Mwale", "draft", 10817L, "Stock count"), (row.Employee, row.Status, row.AmountMinor, row.Reference));
        // The stored item presents the same rows its review did.
        Assert.Equal(OvertimePayPresentation.Rows(review), OvertimePayPresentation.Rows(await api.PayItemAsync(row.Id, default)));

        // An amount that was never reviewed is not saved.
        input["review_revision"] = "not-reviewed";
        // A review revision the server never issued is refused with 409, so only amounts that were
        // reviewed can be saved.
        Assert.Equal(409, (await Assert.ThrowsAsync<ApiException>(() => Write(api, "pay-items", input))).StatusCode);
    }

    // Additional payroll.

    [Fact]
    public async Task An_additional_payroll_is_reviewed_and_prepared()
    {
        var (api, _) = await Harness.SignedIn(new ObbeLioServer());
        // The employee already has a paid regular payslip this month, so the review below comes
        // back as a supplement.
        await PaidPayslip(api);
        var input = await Overtime(api);
        var item = await api.ReviewPayItemAsync(input, default);
        input.Remove("for_approval");
        // Unlike the save action above, approve_new is used here; the item later reads as claimed
        // by the additional payroll.
        input["action"] = "approve_new";
        input["review_revision"] = item.ReviewRevision;
        await Write(api, "pay-items", input);

        var review = await api.ReviewAdditionalPayrollAsync(1, Month, default);
        Assert.True(review.Supplement);
        var totals = AdditionalPayrollPresentation.Totals(review).ToDictionary(t => t.Key, t => t.Value);
        // With no deductions on this item, cash earnings and net pay both equal the reviewed
        // 10817.
        Assert.Equal((10817L, 10817L), (totals["Cash earnings"], totals["Net pay"]));
        // Command builds the prepare body from the review, and the receipt names the new payslip.
        var receipt = await Write(api, "prepare-additional", AdditionalPayrollPresentation.Command(review));
        var slip = (await api.PayrollWorkspaceAsync(Month, "", 1, default)).Payslips.Single(p => p.Id == receipt.PayslipId);
        // The payslip shows the 10817 minor units as a gross of 108.17.
        Assert.Equal(("Additional payroll", 108.17m), (slip.Purpose, slip.Gross));
        // The pay item now reads claimed, so it is not paid a second time.
        Assert.Equal("claimed", (await api.PayItemsAsync(Month, 1, default)).Items.Single().Status);
        // The review is for one state of the employee's month; once prepared it is spent.
        Assert.Equal(409, (await Assert.ThrowsAsync<ApiException>(() => Write(api, "prepare-additional", AdditionalPayrollPresentation.Command(review)))).StatusCode);
    }

    // Corrections and their settlement.

    [Fact]
    public async Task A_correction_is_compared_proposed_approved_and_leaves_a_settlement()
    {
        var (api, _) = await Harness.SignedIn(new ObbeLioServer());
        var payslip = await PaidPayslip(api);
        var editor = await api.PayrollCorrectionEditorAsync(payslip, default);
        // The paid payslip's gross in minor units: 12000.00 is 1200000.
        Assert.Equal(1200000L, editor.GrossMinor);
        // Proposed gross and basic are sent as scale-2 integers: 1250000 and 900000.
        var changes = new { salary = new { gross = PolicyTermValues.Number("12500", 2), basic = PolicyTermValues.Number("9000", 2) }, earnings = Array.Empty<object>() };
        var preview = await api.ReviewPayrollCorrectionAsync(payslip, changes, default);
        // A higher gross makes the correction's direction additional_pay.
        Assert.Equal("additional_pay", preview.Direction);
        // The preview's revision ties the proposal to what was compared, and the receipt returns
        // the new correction's id.
        var receipt = await Write(api, "corrections", new { payslipId = payslip, changes, revision = preview.Revision, reason = "Missed increase", confirmed = true });
        var id = receipt.CorrectionId!.Value;
        Assert.Equal(id, (await api.PayrollCorrectionsAsync(payslip, 1, default)).Items.Single().Id);

        var detail = await api.PayrollCorrectionAsync(id, default);
        // Before approval the signed-in user may approve it, and there is no settlement yet.
        Assert.True(detail.CanApprove);
        Assert.Null(detail.Settlement);
        await Write(api, "correction-decisions", new { id, decision = "approved", revision = detail.Revision, reason = "Contract checked", confirmed = true });
        var approved = await api.PayrollCorrectionAsync(id, default);
        Assert.Equal(("approved", false), (approved.Status, approved.CanApprove));
        var settlement = await api.PayrollCorrectionSettlementAsync(id, 1, default);
        // 50000 outstanding is the 500.00 gross difference, 1250000 − 1200000. A payment can be
        // prepared, and no recovery can be recorded.
        Assert.Equal((50000L, true, false), (settlement.OutstandingMinor, settlement.CanPreparePayment, settlement.CanRecordRecovery));
        // The correction's detail carries the same outstanding amount as its settlement view.
        Assert.Equal(settlement.OutstandingMinor, approved.Settlement!.OutstandingMinor);
        // A decision on the revision read before approval is refused.
        Assert.Equal(409, (await Assert.ThrowsAsync<ApiException>(() => Write(api, "correction-decisions", new { id, decision = "rejected", revision = detail.Revision, reason = "x", confirmed = true }))).StatusCode);

        // "Prepare additional salary" makes a payslip of what is owed; cancelling it owes it again.
        var paid = await Write(api, "correction-settlements", new { action = "payment", payslipId = payslip, expected = settlement.Revision, confirmed = true });
        var extra = await api.PayslipAsync(paid.PayslipId!.Value, default);
        // The draft payslip points back to both the original payslip and the correction.
        Assert.Equal(("Correction payment", "draft", (long?)payslip, (long?)id), (extra.Purpose, extra.Status, extra.OriginalPayslipId, extra.CorrectionId));
        var after = await api.PayrollCorrectionSettlementAsync(id, 1, default);
        var entry = after.History.Single();
        // Outstanding falls to 0. The single history entry, of kind payment, links the draft
        // payslip and can be cancelled.
        Assert.Equal((0L, false, "payment", true, (long?)extra.Id), (after.OutstandingMinor, after.CanPreparePayment, entry.Kind, entry.CanCancel, entry.CashPayslipId));
        // The settlement revision is now spent, so repeating the payment is refused with 409.
        Assert.Equal(409, (await Assert.ThrowsAsync<ApiException>(() => Write(api, "correction-settlements", new { action = "payment", payslipId = payslip, expected = settlement.Revision, confirmed = true }))).StatusCode);
        // Cancelling names the payment by its draft payslip's id and needs a reason.
        await Write(api, "correction-settlements", new { action = "cancel_payment", payslipId = payslip, expected = after.Revision, paymentId = entry.CashPayslipId, reason = "Paid by hand", confirmed = true });
        // The 50000 is outstanding again.
        Assert.Equal(50000L, (await api.PayrollCorrectionSettlementAsync(id, 1, default)).OutstandingMinor);
        // The cancelled draft payslip can no longer be read.
        await Assert.ThrowsAsync<ApiException>(() => api.PayslipAsync(extra.Id, default));
    }

    // Payslip viewer.

    [Fact]
    public async Task A_payslip_is_read_and_an_invalid_id_is_refused_locally()
    {
        var server = new ObbeLioServer();
        var (api, _) = await Harness.SignedIn(server);
        var id = await PaidPayslip(api);
        var slip = await api.PayslipAsync(id, default);
        // The paid payslip can be corrected and shows the paid date that PaidPayslip sent.
        Assert.Equal(("Chanda Mwale", "paid", true, Month + "-25"), (slip.Employee, slip.Status, slip.CanCorrect, slip.PaidOn));
        Assert.Contains(slip.Sections.Single(s => s.Title == "Pay").Rows, r => r.Label == "Basic pay");
        // The payment waits for its accounts posting, which "Recheck accounts posting" sends.
        Assert.True(slip.Accounts.CanRetry);
        // retry-accounts takes only the payslip id. Afterwards the posting reads posted and can no
        // longer be retried.
        await Write(api, "retry-accounts", new { payslip_id = id });
        Assert.Equal(("posted", false), ((await api.PayslipAsync(id, default)).Accounts.Status, (await api.PayslipAsync(id, default)).Accounts.CanRetry));
        var sent = server.Requests.Count;
        // Id 0 is refused in the client with ArgumentOutOfRangeException; the unchanged request
        // count shows nothing was sent.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => api.PayslipAsync(0, default));
        Assert.Equal(sent, server.Requests.Count);
    }

    [Fact]
    public async Task A_paid_payslip_has_its_saved_pdf_and_bank_files()
    {
        var (api, _) = await Harness.SignedIn(new ObbeLioServer());
        var id = await PaidPayslip(api);
        // Returns the stored PDF and its size, the values shown on the payslip, and the bank
        // entries.
        var saved = await api.SavedPayslipAsync(id, default);
        // PdfSize must equal the byte count actually received. The net pay's bank text is the
        // amount as Money.Format writes it.
        Assert.Equal(("Chanda Mwale", saved.Pdf.Length, Money.Format(12000m)), (saved.Employee, (int)saved.PdfSize, saved.Values.Single(v => v.Label == "Net pay").Bank));
        // The PDF bytes start with the %PDF- signature.
        Assert.True(saved.Pdf.AsSpan().StartsWith("%PDF-"u8));
        // Ofx turns the salary entries into an OFX document. The fragments checked are the posted
        // date, a negative amount for money going out, and the paying account block.
        var salary = new Ofx().Document(saved.SalaryEntries);
        Assert.Contains("<DTPOSTED>20250325</DTPOSTED><TRNAMT>-12000.00</TRNAMT>", salary);
        Assert.Contains("<BANKACCTFROM><BANKID>000123</BANKID><ACCTID>1002003004005</ACCTID><ACCTTYPE>CHECKING</ACCTTYPE></BANKACCTFROM>", salary);
        // The file size reported with the payslip is the UTF-8 byte count of the generated
        // document.
        Assert.Equal(saved.SalaryFileSize, System.Text.Encoding.UTF8.GetByteCount(salary));
        // No loan was repaid on this payslip, so there are no loan entries and no hardship PDF.
        Assert.Empty(saved.LoanEntries);
        Assert.Null(saved.HardshipPdf);
    }

    /// <summary>
    /// Only a plain payslip.pdf with a PDF header passes. Any other header, a parent-directory
    /// segment or another extension throws InvalidDataException.
    /// </summary>
    [Theory]
    [InlineData("payslip.pdf", "%PDF-1.4")]
    [InlineData("payslip.pdf", "<html>")]
    [InlineData("../payslip.pdf", "%PDF-1.4")]
    [InlineData("payslip.txt", "%PDF-1.4")]
    public void Saved_payslip_pdfs_are_checked_as_work_id_pdfs_are(string name, string start)
    {
        void Check() => SavedPayslipFiles.CheckPdf(name, System.Text.Encoding.ASCII.GetBytes(start));
        if (name == "payslip.pdf" && start == "%PDF-1.4") Check(); else Assert.Throws<InvalidDataException>(Check);
    }

    // Loans and advances.

    [Fact]
    public async Task A_loan_is_recorded_issued_repaid_through_payroll_and_paused()
    {
        var (api, _) = await Harness.SignedIn(new ObbeLioServer());
        // The body the "Add loan or advance" form sends.
        await Write(api, "loans", new { employee_id = 1L, kind = "employer_loan", principal = 1000m, instalment = 400m, minimum_net_pay = 0, first_period = Month,
            agreement_reference = "AGR-1", issued = false, issued_reference = "", worker_agreed = true });
        // A new loan starts as DRAFT, with the whole principal remaining.
        var loan = (await api.LoansAsync(default)).Loans.Single();
        Assert.Equal(("Chanda Mwale", "DRAFT", 1000m), (loan.Employee, loan.State, loan.Remaining));
        // Issuing sends the loan's revision and a payment reference.
        await Write(api, "loans/" + loan.Id, new { action = "issue", revision = loan.Revision, reference = "EFT-9" });
        // Issuing moved the loan's revision, so pausing with the old one is refused.
        Assert.Equal(409, (await Assert.ThrowsAsync<ApiException>(() => Write(api, "loans/" + loan.Id, new { action = "pause", revision = loan.Revision }))).StatusCode);

        var month = await api.PayrollWorkspaceAsync(Month, "", 1, default);
        await Write(api, "prepare-month", Prepare(month));
        var slip = (await api.PayrollWorkspaceAsync(Month, "", 1, default)).Payslips.Single(p => p.Name == "Chanda Mwale");
        // The 400 instalment is deducted, which leaves a net of 11600 (11600 + 400 = 12000).
        Assert.Equal((400m, 11600m), (slip.Deductions, slip.Net));
        loan = (await api.LoansAsync(default)).Loans.Single();
        // Preparing the month makes the loan active and counts the instalment as InPayroll.
        // Remaining is already down to 600, which is 1000 − 400.
        Assert.Equal(("ACTIVE", 400m, 600m), (loan.State, loan.InPayroll, loan.Remaining));
        // The re-read loan's revision is the one used to pause it.
        await Write(api, "loans/" + loan.Id, new { action = "pause", revision = loan.Revision });

        // "Remove draft" releases the instalment.
        await Write(api, "remove-draft", new { payslipId = slip.Id, confirmed = true });
        loan = (await api.LoansAsync(default)).Loans.Single();
        Assert.Equal(("PAUSED", 0m, 1000m), (loan.State, loan.InPayroll, loan.Remaining));
        Assert.DoesNotContain((await api.PayrollWorkspaceAsync(Month, "", 1, default)).Payslips, p => p.Id == slip.Id);
    }

    // A policy month: the run is read for the form's title, and one employee is prepared.

    [Fact]
    public async Task A_policy_month_is_prepared_for_the_chosen_employee()
    {
        var (api, _) = await Harness.SignedIn(new ObbeLioServer());
        // The profile starts on the next month's first day, so the earlier month has no
        // calculation profile and the later month has one.
        await Write(api, "profiles", new { mode = "policy", pack_id = 41L, effective_at = "2025-04-01", supersedes = (long?)null, reason = "Policy payroll", confirmed = true });
        Assert.Null((await api.PayrollWorkspaceAsync(Month, "", 1, default)).CalculationProfile);
        var data = await api.PayrollWorkspaceAsync("2025-04", "", 1, default);
        Assert.Equal(("policy", "2025-04-01"), (data.CalculationProfile!.Mode, data.Effective));
        // No run reference exists before anything is prepared.
        Assert.Null((await api.PayrollRunDetailAsync(data.Period, default)).Reference);
        var chanda = data.Employees.Single(e => e.Name == "Chanda Mwale");
        // The body the policy-month prepare form sends.
        var receipt = await Write(api, "prepare-policy", new { period = data.Period, employee_id = (long?)chanda.Id, use_existing_as_of = data.Effective ?? data.Period, revision = (long?)null, reviewed = false,
            confirmed = true, employee_ids = Array.Empty<long>(), use_attendance = false, include_approved_time_logs = false, include_approved_expense_reimbursements = true });
        var run = await api.PayrollRunDetailAsync(data.Period, default);
        // The run now has a reference and exactly one payslip, the one the receipt names.
        Assert.Equal(("PR-2025-04", receipt.PayslipId!.Value), (run.Reference, run.PayslipIds.Single()));
    }

    [Fact]
    public async Task A_policy_month_is_prepared_from_typed_amounts_when_existing_ones_are_not_used()
    {
        var (api, _) = await Harness.SignedIn(new ObbeLioServer());
        await Write(api, "profiles", new { mode = "policy", pack_id = 41L, effective_at = "2025-04-01", supersedes = (long?)null, reason = "Policy payroll", confirmed = true });
        var data = await api.PayrollWorkspaceAsync("2025-04", "", 1, default);
        var chanda = data.Employees.Single(e => e.Name == "Chanda Mwale");
        // The body the form sends with "Use existing payroll amounts once" cleared and 15000 / 9000 typed.
        await Write(api, "prepare-policy", new { period = data.Period, employee_id = (long?)chanda.Id, use_existing_as_of = (string?)null, revision = (long?)null, reviewed = false, confirmed = true, employee_ids = Array.Empty<long>(),
            use_attendance = false, include_approved_time_logs = false, include_approved_expense_reimbursements = true, overrides = new { gross = PolicyTermValues.Number("15000", 2), basic = PolicyTermValues.Number("9000", 2) } });
        // With use_existing_as_of null, the typed overrides are used. 15000, sent as 1500000 at
        // scale 2, reads back as a gross of 15000.
        Assert.Equal(15000m, (await api.PayrollWorkspaceAsync("2025-04", "", 1, default)).Payslips.Single(p => p.Name == "Chanda Mwale").Gross);
    }

    // Payroll checks.

    [Fact]
    public async Task Payroll_checks_follow_company_setup_and_salaries()
    {
        var (api, _) = await Harness.SignedIn(new ObbeLioServer());
        // The checks flag the missing employer identifier, pointing to company_setup, and one
        // employee whose salary is missing.
        var health = await api.PayrollHealthAsync(Month, 1, "", default);
        Assert.Contains(health.CompanyChecks, c => c.Code == "employer_identifier_required" && c.Action == "company_setup");
        Assert.Equal(("salary_missing", 1), (health.Employees.Single(e => e.Name == "Natasha Tembo").Issues.Single().Code, health.EmployeesNeedingReview));

        var setup = await api.CompanySetupAsync(default);
        // Saving the tax identifier in the statutory step clears that company check.
        await Write(api, "company-setup", new { revision = setup.Revision, step = "statutory", values = new Dictionary<string, object?> { ["tpin"] = "1002003004" } });
        health = await api.PayrollHealthAsync(Month, 1, "", default);
        Assert.DoesNotContain(health.CompanyChecks, c => c.Code == "employer_identifier_required");
    }

    // Audit trail.

    [Fact]
    public async Task Payroll_changes_are_listed_in_the_audit_trail_and_open_as_events()
    {
        var server = new ObbeLioServer();
        var (api, _) = await Harness.SignedIn(server);
        await PaidPayslip(api);
        // The audit is queried for the stub clock's current day, the day its writes are stamped
        // with.
        var today = server.Now.ToString("yyyy-MM-dd");
        var page = await api.PayrollAuditAsync(today, today, 1, "", default);
        // Entries come newest first: the payslip-state write, then the prepare-month write.
        Assert.Equal(["payslip-state", "prepare-month"], page.Items.Select(i => i.Action));
        // The last argument filters the list; "prepared" leaves only the prepare-month entry.
        Assert.Equal("prepare-month", (await api.PayrollAuditAsync(today, today, 1, "prepared", default)).Items.Single().Action);
        // A date range with no writes returns no items.
        Assert.Empty((await api.PayrollAuditAsync("2020-01-01", "2020-01-31", 1, "", default)).Items);

        var paid = await api.PayrollAuditEventAsync(page.Items[0].Id, default);
        // The event names the signed-in user as its actor and payslip as its record kind.
        Assert.Equal(("Ada Banda", "payslip"), (paid.Actor, paid.RecordKind));
        Assert.Contains(paid.Rows, r => r.Label == "status" && r.Value == "paid");
    }

    // Pay comparisons.

    [Fact]
    public async Task A_pay_comparison_is_saved_and_read()
    {
        var (api, _) = await Harness.SignedIn(new ObbeLioServer());
        // A comparison for employee 2, with gross and basic sent as scale-2 integers.
        await Write(api, "scenarios", new { employee_id = 2L, period = Month, include_expense_claims = true, overrides = new { gross = PolicyTermValues.Number("16000", 2), basic = PolicyTermValues.Number("11000", 2) }, reason = "Promotion" });
        // The third argument selects the employee: employee 1 has no comparisons, and employee 2
        // has the one just saved.
        Assert.Empty((await api.PayrollScenariosAsync(Month, 1, 1, default)).Items);
        var row = (await api.PayrollScenariosAsync(Month, 1, 2, default)).Items.Single();
        var scenario = await api.PayrollScenarioAsync(row.Id, default);
        Assert.Equal(("Mutale Zulu", 1600000L), (scenario.Employee, scenario.Salary.GrossMinor));
        // The gross difference comes out at 1000, in the text Money.Format produces.
        Assert.Equal(Money.Format(1000m), scenario.Metrics.Single(m => m.Label == "Gross pay").Difference);
    }

    // The Core's rules these rest on.

    [Theory]
    [InlineData("12.5", 2, 1250)]
    [InlineData(" 1.5 ", 3, 1500)]
    [InlineData("-3", 0, -3)]
    [InlineData("0.01", 2, 1)]
    public void Policy_numbers_are_read_at_their_scale(string text, int scale, long expected) => Assert.Equal(expected, PolicyTermValues.Number(text, scale));

    /// <summary>
    /// Refused cases: more decimals than the scale, a fraction at scale 0, an exponent, a leading
    /// plus, a trailing point, empty text and group separators. Surrounding spaces are accepted, as
    /// the previous theory shows.
    /// </summary>
    [Theory]
    [InlineData("1.234", 2)]
    [InlineData("1.5", 0)]
    [InlineData("1e3", 0)]
    [InlineData("+1", 3)]
    [InlineData("12.", 2)]
    [InlineData("", 2)]
    [InlineData("1,000", 2)]
    public void Malformed_policy_numbers_are_refused(string text, int scale) => Assert.Throws<ArgumentException>(() => PolicyTermValues.Number(text, scale));

    [Fact]
    public void Policy_values_display_and_work_times_read_as_minutes()
    {
        // Parses a JSON literal into the JsonElement that Display takes.
        JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;
        // money_minor shows minor units with two decimals, so 1250 is 12.50. units_milli divides
        // by 1000, so 1500 is 1.5. tax_bands shows a count of bands.
        Assert.Equal("12.50", PolicyTermValues.Display(Json("1250"), "money_minor"));
        Assert.Equal("1.5", PolicyTermValues.Display(Json("1500"), "units_milli"));
        Assert.Equal("Yes", PolicyTermValues.Display(Json("true"), "boolean"));
        Assert.Equal("2 tax bands", PolicyTermValues.Display(Json("[{},{}]"), "tax_bands"));
        // Minute reads HH:MM as minutes since midnight, so 09:05 is 9 × 60 + 5 = 545. It accepts
        // 24:00 as 1440, and Clock turns 545 back into text.
        Assert.Equal((545, 1440, "09:05"), (PolicyTermValues.Minute("09:05"), PolicyTermValues.Minute("24:00"), PolicyTermValues.Clock(545)));
        // Times after 24:00, single-digit hours and minute 60 are all refused.
        foreach (var bad in new[] { "24:01", "9:00", "12:60" }) Assert.Throws<ArgumentException>(() => PolicyTermValues.Minute(bad));
        // Duration trims its input and reads months and weeks, in either case, into ISO 8601
        // periods. Blank text gives null when the second argument is false.
        Assert.Equal(("P6M", "P2W", null), (PensionTermControls.Duration(" 6 months ", true), PensionTermControls.Duration("p2w", true), PensionTermControls.Duration(" ", false)));
        // With the second argument true, empty text, a bare number, a zero count and a fractional
        // count are refused.
        foreach (var bad in new[] { "", "6", "0 days", "1.5 years" }) Assert.Throws<ArgumentException>(() => PensionTermControls.Duration(bad, true));
    }

    [Fact]
    public void Coverage_facts_are_read_by_type()
    {
        // Each type reads to its own value: a bool, a long, a long of minor units, or a string
        // array.
        Assert.Equal(true, CoverageFactValues.Read("boolean", "true"));
        Assert.Equal(-2L, CoverageFactValues.Read("integer", "-2"));
        Assert.Equal(1250L, CoverageFactValues.Read("money_minor", "12.50"));
        // references splits on either line ending and drops empty lines and repeats, keeping
        // first-seen order.
        Assert.Equal(new[] { "A-1", "B-2" }, CoverageFactValues.Read("references", "A-1\r\n\r\nB-2\nA-1"));
        // Refused: negative money, any word but true or false, blank text, and a duration with no
        // unit.
        foreach (var (type, text) in new[] { ("money_minor", "-1"), ("boolean", "yes"), ("text", "  "), ("duration", "3") })
            Assert.Throws<ArgumentException>(() => CoverageFactValues.Read(type, text));
        // Type names a JSON value's type: false is boolean, 3 is integer and an array is
        // references.
        Assert.Equal(("boolean", "integer", "references"), (CoverageFactValues.Type(JsonDocument.Parse("false").RootElement), CoverageFactValues.Type(JsonDocument.Parse("3").RootElement), CoverageFactValues.Type(JsonDocument.Parse("[]").RootElement)));
    }

    [Fact]
    public void A_fact_the_rules_disagree_on_is_not_shared()
    {
        // Builds a minimal CoverageRule in which only the facts object varies.
        CoverageRule Rule(string facts) => new("r", "R", "company", "unknown", null, [], JsonDocument.Parse(facts).RootElement, "", "1", [], default);
        // The first two rules disagree on a, so it is dropped. b is true in both rules that have
        // it; the third rule lacking it does not stop it being shared.
        var shared = CoverageFactValues.SharedFacts([Rule("""{"a":1,"b":true}"""), Rule("""{"a":2,"b":true}"""), Rule("""{"a":1}""")]);
        Assert.Equal(["b"], shared.Keys);
    }

    [Fact]
    public void Pension_term_numbers_follow_their_field()
    {
        // Both the cap and the value are numeric fields, but only the cap may be left blank.
        var fields = PensionTermControls.Fields(false);
        var cap = fields.Single(f => f.Key == "employee_cap_minor");
        var value = fields.Single(f => f.Key == "employee_value");
        // A blank cap reads as null, and 2.5 in the value field reads as 250, so that field uses
        // scale 2.
        Assert.Null(PensionTermControls.Number(" ", cap));
        Assert.Equal(250L, PensionTermControls.Number("2.5", value));
        Assert.Throws<ArgumentException>(() => PensionTermControls.Number("", value));
        var row = JsonDocument.Parse("""{"employee_value":250,"name":"Saturnia","enrolled":true}""").RootElement;
        // Text shows 250 as 2.50 and a text field as it is, and gives an empty string when there
        // is no row.
        Assert.Equal(("2.50", "Saturnia", ""), (PensionTermControls.Text(row, value), PensionTermControls.Text(row, fields.Single(f => f.Key == "name")), PensionTermControls.Text(null, value)));
        Assert.Equal(3, PensionTermControls.Fields(true).Count);
    }

    [Fact]
    public void Additional_payroll_totals_need_every_figure_and_the_command_leaves_the_result_out()
    {
        // This result has all four totals and every statutory figure.
        var complete = JsonDocument.Parse("""{"totals":{"cash_earnings_minor":100,"other_deductions_minor":5,"net_pay_minor":80,"employer_cost_minor":120},"statutory":{"paye":{"amount_minor":10},"napsa":{"employee_minor":5,"employer_minor":5},"nhima":{"employee_minor":0,"employer_minor":1},"sdl":{"employer_minor":2}}}""").RootElement;
        var review = new AdditionalPayrollReview(1, Month, true, "supplement", "r1", complete, "d1");
        // Ten figures in all: four totals, one PAYE, two NAPSA, two NHIMA and one SDL.
        Assert.Equal(10, AdditionalPayrollPresentation.Totals(review).Count);
        Assert.Equal(80, AdditionalPayrollPresentation.Totals(review).Single(t => t.Key == "Net pay").Value);
        var partial = review with { Result = JsonDocument.Parse("""{"totals":{"cash_earnings_minor":100},"statutory":{}}""").RootElement };
        // Any missing figure throws KeyNotFoundException rather than showing a partial summary.
        Assert.Throws<KeyNotFoundException>(() => AdditionalPayrollPresentation.Totals(partial));
        var command = JsonSerializer.SerializeToElement(AdditionalPayrollPresentation.Command(review), ApiJson.Options);
        // Serialized with ApiJson.Options, the command carries only the review's identifiers and
        // digest; the Result JSON is not included.
        Assert.Equal(["employee_id", "period", "supplement", "revision", "profile_digest"], command.EnumerateObject().Select(p => p.Name));
    }

    [Fact]
    public void Overtime_evidence_is_shown_only_for_overtime_or_night_work()
    {
        // Builds a review with one segment from 22:00 to 01:00 the next day, plus the given kind
        // and evidence.
        PayItemReview Review(string kind, string evidence) => new(JsonDocument.Parse("""{"time_segments":[{"from":"2025-03-01T22:00","until":"2025-03-02T01:00"}]}""").RootElement,
            new(kind, "code", 100, JsonDocument.Parse(evidence).RootElement, default), "r");
        // An allowance whose evidence has no time_kind yields no rows.
        Assert.Empty(OvertimePayPresentation.Rows(Review("allowance", """{"monthly_minutes":{}}""")));
        var night = OvertimePayPresentation.Rows(Review("allowance", """{"time_kind":"night_differential","monthly_minutes":{"2025-03":135},"attendance_sources":[]}"""));
        // With night_differential, the interval row comes first, then 135 minutes shown as 2h 15m
        // under the night-work label.
        Assert.Equal([new("Worked interval", "2025-03-01 22:00 to 2025-03-02 01:00"), new("Night work in 2025-03", "2h 15m")], night);
    }

    /// <summary>
    /// Only the first case is true: an allowed person, not the requester, acting on a payment still
    /// in the requested state. The same person, a disallowed person, or any other state each gives
    /// false.
    /// </summary>
    [Theory]
    [InlineData(1, 2, true, "requested", true)]
    [InlineData(1, 1, true, "requested", false)]
    [InlineData(1, 2, false, "needs_review", false)]
    [InlineData(1, 2, true, "approved", false)]
    public void A_payment_is_approved_only_by_another_allowed_person_while_it_waits(long requester, long actor, bool allowed, string state, bool expected) =>
        Assert.Equal(expected, PaymentPolicy.CanApprove(requester, actor, allowed, state));

    /// <summary>
    /// Refused: zero, negatives, three decimals, 100000000.01, which is above the accepted limit,
    /// and group separators.
    /// </summary>
    [Theory]
    [InlineData("0")]
    [InlineData("-5")]
    [InlineData("1.005")]
    [InlineData("100000000.01")]
    [InlineData("1,250")]
    public void Payroll_amounts_must_be_positive_with_two_decimals(string text) => Assert.Throws<ArgumentException>(() => Money.Parse(text));
}
