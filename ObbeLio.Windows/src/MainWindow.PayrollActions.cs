/*
 * Builds the payroll dialogs and the payroll audit view for the main window. Most methods create
 * WinUI input controls and pass PayrollForm a title, a confirm label, the controls, a target key
 * such as "loans/" plus an id, and a lambda that reads the controls when it is invoked and builds
 * an anonymous payload. Some of these lambdas throw ArgumentException to reject incomplete input.
 * The audit view loads data asynchronously, adds its elements to ContentArea, and keeps its filter
 * and page in the workspace State before reloading. Policy preparation can open a pay comparison
 * after its own dialog has closed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ObbeLio.Core;
using ObbeLio.Windows.Controls;

namespace ObbeLio.Windows;

public sealed partial class MainWindow
{
    /// <summary>
    /// Picks one of three paths from CalculationProfile.Mode. "needs_review" only shows a notice
    /// and "policy" goes to PayrollPolicyPrepare. Any other mode, including a null profile, opens
    /// the batch form below.
    /// </summary>
    private Task PayrollPrepare(PayrollWorkspace data)
    {
        if (data.CalculationProfile?.Mode == "needs_review")
        {
            // If the profile has no message, the notice falls back to the fixed review text.
            return ShowNoticeAsync("Payroll settings", data.CalculationProfile.Message ?? "Review the statutory pack for this month.");
        }
        if (data.CalculationProfile?.Mode == "policy")
        {
            return PayrollPolicyPrepare(data);
        }

        var expenses = new CheckBox { Content = "Include approved expense reimbursements", IsChecked = true };
        var attendance = new CheckBox { Content = "Use attendance" };
        var logs = new CheckBox { Content = "Include approved time logs" };
        // The ids are taken once and capped at 500, so the count shown and the list sent always
        // match. With 620 eligible employees, the text says 500 and only the first 500 ids are
        // sent.
        var ids = data.EligibleEmployeeIds.Take(500).ToArray();
        // IsChecked is a nullable bool, so comparing it with true treats an indeterminate state as
        // unchecked. The run revision goes into the payload along with the period.
        return PayrollForm("Prepare payroll · " + data.Period, "Prepare payslips", [
            UI.Text(ids.Length + " employees without an existing payslip"), expenses, attendance, logs,
            UI.Muted("PAYE, NAPSA and NHIMA use your configured rules. No money is sent.")
        ], "prepare-month", () => new { period = data.Period, employee_ids = ids, revision = data.RunRevision,
            include_expense_claims = expenses.IsChecked == true, use_attendance = attendance.IsChecked == true,
            include_approved_time_logs = logs.IsChecked == true });
    }

    /// <summary>
    /// A status of "paid" builds a form for recording an existing payment, with a date, a reference
    /// and a confirmation. Any other status builds a lock form that shows net pay. Both post to
    /// "payslip-state".
    /// </summary>
    private Task PayrollStatus(WorkspacePayslip slip, string status)
    {
        // The date defaults to today, so a paid record has a date unless the user clears the
        // picker.
        var date = new CalendarDatePicker
        {
            Header = "Date already paid",
            Date = DateTimeOffset.Now,
        };
        var reference = new TextBox { Header = "Reference of the payment already made", MaxLength = 191 };
        var confirmed = new CheckBox { Content = "This salary has already been paid. Do not send another transfer." };
        return PayrollForm((status == "paid" ? "Record an existing payment · " : "Lock for payment · ") + slip.Name,
            status == "paid" ? "Record payment" : "Lock payslip", status == "paid"
                ? [date, reference, confirmed]
                : [UI.Text("Net pay: " + Money.Format(slip.Net)), UI.Muted("Confirm the payslip is correct. No money is sent.")],
            "payslip-state", () =>
        {
            // Only the paid path is validated. The confirmation must be ticked, a date must be
            // chosen, and the trimmed reference must have at least 3 characters. For example, " AB
            // " trims to "AB", which is 2 characters, so it is rejected.
            if (status == "paid" && (confirmed.IsChecked != true || date.Date is null ||
                reference.Text.Trim().Length < 3)) throw new ArgumentException("Confirm the existing payment, date and reference.");
            // On the lock path the date and reference controls are not shown but are still read.
            // paid_at is then the picker's default date and paid_reference is empty.
            return new { payslip_ids = new long[] { slip.Id }, status, revision = slip.Revision,
                paid = status == "paid", paid_at = date.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                paid_reference = reference.Text.Trim() };
        });
    }

    /// <summary>
    /// Only employees whose CanEdit is true can be chosen for a new loan or advance.
    /// </summary>
    private Task PayrollNewLoan(PayrollWorkspace data)
    {
        var employee = new ComboBox { Header = "Employee", DisplayMemberPath = "Name",
            ItemsSource = data.Employees.Where(p => p.CanEdit).ToArray(), HorizontalAlignment = HorizontalAlignment.Stretch };
        // Index 0 maps to "employer_loan" in the payload, and any other index maps to
        // "salary_advance".
        var type = new ComboBox { Header = "Type", ItemsSource = new[] { "Employer loan", "Salary advance" }, SelectedIndex = 0 };
        var principal = PayrollAmount("Amount advanced (ZMW)", 0);
        var instalment = PayrollAmount("Monthly repayment (ZMW)", 0);
        // The field is prefilled with the workspace period, and MaxLength 7 fits the YYYY-MM form.
        var period = new TextBox { Header = "First repayment month (YYYY-MM)", Text = data.Period, MaxLength = 7 };
        var agreement = new TextBox { Header = "Signed employee agreement reference", MaxLength = 191 };
        var minimum = PayrollAmount("Keep at least this take-home pay (ZMW)", 0);
        var issued = new CheckBox { Content = "Money has already reached the employee" };
        var reference = new TextBox { Header = "Reference of the issued payment", MaxLength = 191 };
        var consent = new CheckBox { Content = "The employee agreed, and this loan is not already deducted elsewhere." };
        return PayrollForm("Add loan or salary advance", "Record loan", [employee, type, principal, instalment,
            period, agreement, minimum, issued, reference, consent,
            UI.Muted("Principal only. Recording a loan does not send money.")], "loans", () =>
        {
            // A missing selection and an unticked consent box both give the same error, and the
            // form is not submitted.
            if (employee.SelectedItem is not SalaryEmployee selected || consent.IsChecked != true)
            {
                throw new ArgumentException("Select an employee and confirm their agreement.");
            }
            // Trimmed "0", "0.0" and "0.00" map straight to 0 without parsing. Any other text,
            // including an empty field, goes through Money.Parse.
            var protectedPay = minimum.Text.Trim() is "0" or "0.0" or "0.00" ? 0 : Money.Parse(minimum.Text);
            // worker_agreed is sent as true because the consent check above already required it.
            return new { employee_id = selected.Id, kind = type.SelectedIndex == 0 ? "employer_loan" : "salary_advance",
                principal = Money.Parse(principal.Text), instalment = Money.Parse(instalment.Text),
                minimum_net_pay = protectedPay, first_period = period.Text.Trim(),
                agreement_reference = agreement.Text.Trim(), issued = issued.IsChecked == true,
                issued_reference = reference.Text.Trim(), worker_agreed = true };
        });
    }

    /// <summary>
    /// Posts action "issue" with the loan's revision and the trimmed reference to that loan's own
    /// target.
    /// </summary>
    private Task PayrollIssue(EmployeeLoan loan)
    {
        var reference = new TextBox { Header = "Reference of payment already issued", MaxLength = 191 };
        return PayrollForm("Record funds issued · " + loan.Reference, "Mark issued", [UI.Text(loan.Employee + " · " + Money.Format(loan.Principal)),
            reference, UI.Muted("Continue only after the employee received the money. No transfer is sent here.")], "loans/" + loan.Id, () =>
            new { action = "issue", revision = loan.Revision, reference = reference.Text.Trim() });
    }

    /// <summary>
    /// Any action other than "pause" is titled "Resume", but the raw action string is what gets
    /// sent.
    /// </summary>
    private Task PayrollChangeLoan(EmployeeLoan loan, string action)
    {
        return PayrollForm((action == "pause" ? "Pause" : "Resume") + " · " + loan.Reference, "Confirm", [UI.Text(loan.Employee),
            UI.Muted("Existing payslips are unchanged.")], "loans/" + loan.Id, () => new { action, revision = loan.Revision });
    }

    private async Task PayrollAuditWorkspace(CancellationToken ct)
    {
        // With no saved AuditFilter, the range runs from the first of the current month to today,
        // on page 1 with an empty search.
        var filter = CurrentWorkspace?.State as AuditFilter ?? new AuditFilter(DateTime.Today.ToString("yyyy-MM-01", CultureInfo.InvariantCulture), DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), 1, "");
        var data = await api.PayrollAuditAsync(filter.From, filter.To, filter.Page, filter.Search, ct);
        // Checking cancellation after the await means a superseded load adds nothing to
        // ContentArea.
        ct.ThrowIfCancellationRequested();
        // The pickers show the From and To values returned by the server, not the requested ones.
        // DateTimeOffset.Parse throws if either string cannot be parsed.
        var from = new CalendarDatePicker { Header = "From", Date = DateTimeOffset.Parse(data.From, CultureInfo.InvariantCulture) };
        var to = new CalendarDatePicker { Header = "To", Date = DateTimeOffset.Parse(data.To, CultureInfo.InvariantCulture) };
        var search = new TextBox { Header = "Find an action", Text = filter.Search, MaxLength = 100 };
        var filters = UI.Stack([from, to, search, UI.Action("Apply filters", () => {
            // If either date has been cleared, Apply does nothing.
            if (from.Date is null || to.Date is null) return;
            // Applying new filters always goes back to page 1 and then reloads the area.
            CurrentWorkspace!.State = new AuditFilter(from.Date.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                to.Date.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), 1, search.Text.Trim()); LoadArea(null); }, false)]);
        ContentArea.Children.Add(new Microsoft.UI.Xaml.Controls.Expander
        {
            Header = "Filters · " + data.From + " to " + data.To,
            Content = filters,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        });
        // The workspace is captured here so that the pager reloads the tab that drew this page,
        // even if CurrentWorkspace changes later.
        var tab = CurrentWorkspace;
        ContentArea.Children.Add(UI.Muted(data.Count + " saved events"));
        if (data.Items.Count == 0) ContentArea.Children.Add(UI.EmptyState("No matching audit events", "Try a different date range or action."));
        else
        {
            // Each row's key and source are the event id. Opening a record passes the id to
            // ViewPayrollAudit only when the source is a string.
            var table = new RecordTable(["Event", "Actor", "Timestamp", "Record"], data.Items.Select(item => (item.Id, (IReadOnlyList<string>)new[] { item.Title, item.Actor, item.CreatedAt, item.Record }, (object?)item.Id)), null, false, "Inspect event")
            { ShowFilter = false, OpenRecord = record => { if (record.Source is string id) _ = ViewPayrollAudit(id); } };
            ContentArea.Children.Add(UI.Panel(table));
        }
        // The pager copies the filter with a new Page value, so the dates and search stay the
        // same.
        if (data.Pages > 1) ContentArea.Children.Add(UI.Pager(data.Page, data.Pages, page => { tab!.State = filter with { Page = page }; ReloadWorkspace(tab); }));
        ContentArea.Children.Add(UI.Action("Audit help", () => ProductHelp("payroll-audit"), false));
    }

    /// <summary>
    /// The audit list opens one event in the audit event dialog.
    /// </summary>
    private Task ViewPayrollAudit(string id) => OpenPayrollAuditEventAsync(id);

    /// <summary>
    /// The four statutory amounts are parsed with Money.Parse and the reason is trimmed. Everything
    /// is posted to this payslip's corrections target.
    /// </summary>
    private Task NewPayrollCorrection(long payslip)
    {
        // MaxLength 16 matches the length of "1,000,000,000.00", the upper bound shown in the
        // header.
        var tax = new TextBox { Header = "Tax withheld · 0.00 to 1,000,000,000.00", MaxLength = 16 };
        var napsaEmployee = new TextBox { Header = "NAPSA · employee · 0.00 to 1,000,000,000.00", MaxLength = 16 };
        var napsaEmployer = new TextBox { Header = "NAPSA · employer · 0.00 to 1,000,000,000.00", MaxLength = 16 };
        var nhima = new TextBox { Header = "NHIMA · 0.00 to 1,000,000,000.00", MaxLength = 16 };
        var reason = new TextBox { Header = "Reason for correction", AcceptsReturn = true, MaxLength = 2000, MinHeight = 90 };
        return PayrollForm("Correct statutory amounts", "Submit correction", [UI.Muted("This works only in a payslip still being prepared. Paid payslips reject it."),
            tax, napsaEmployee, napsaEmployer, nhima, reason], "payslips/" + payslip + "/corrections", () =>
            new { statutory = new { paye = Money.Parse(tax.Text), napsa_employee = Money.Parse(napsaEmployee.Text),
                napsa_employer = Money.Parse(napsaEmployer.Text), nhima = Money.Parse(nhima.Text) }, reason = reason.Text.Trim() });
    }

    /// <summary>
    /// Adds one block per metric with its original, corrected and adjustment values. It then adds
    /// one expander of statutory lines. The expander is added even when both lists are empty.
    /// </summary>
    private static void CorrectionMetrics(StackPanel body, IReadOnlyList<CorrectionMetric> metrics, IReadOnlyList<PayslipLine> statutory)
    {
        foreach (var item in metrics) body.Children.Add(UI.Stack(UI.Text(item.Label, 15, true), UI.Muted("Original " + item.Original + " · Corrected " + item.Corrected),
            UI.Text("This adjustment " + item.Adjustment, 16, true)));
        var adjustments = UI.Stack();
        foreach (var line in statutory) adjustments.Children.Add(UI.Stack(UI.Text(line.Label + " · " + line.Value, 14), UI.Muted(line.Detail)));
        body.Children.Add(new Microsoft.UI.Xaml.Controls.Expander { Header = "Contribution adjustments", Content = adjustments, HorizontalAlignment = HorizontalAlignment.Stretch });
    }

    private Task PayrollCorrectionHistory(long? payslip) => OpenPayrollCorrections(payslip);

    private Task PayrollCorrectionDetail(long id) => OpenPayrollCorrection(id);

    /// <summary>
    /// The decision string is used in the confirm label and sent unchanged. A callback is also
    /// passed that reopens this correction's detail.
    /// </summary>
    private Task DecidePayrollCorrection(CorrectionDetail data, string decision)
    {
        var reason = new TextBox { Header = "Decision reason", AcceptsReturn = true, MaxLength = 2000, MinHeight = 70 };
        var confirm = new CheckBox { Content = "I reviewed the correction and its original evidence" };
        return PayrollForm("Correction #" + data.Id, "Confirm " + decision, [UI.Text(data.Employee + " · " + data.Period), reason, confirm],
            "correction-decisions", () => { if (confirm.IsChecked != true || string.IsNullOrWhiteSpace(reason.Text))
                    throw new ArgumentException("Record and confirm the payroll decision.");
                // confirmed is always true here because the check above throws otherwise.
                return new { id = data.Id, decision, revision = data.Revision, reason = reason.Text.Trim(), confirmed = true }; },
            null, _ => PayrollCorrectionDetail(data.Id));
    }

    private Task PayrollProfileForm(PayrollProfileSettings settings)
    {
        // Defaults to policy mode when any compliance pack exists, and to existing payroll when
        // none do.
        var mode = new ComboBox { Header = "Calculation profile", ItemsSource = new[] { "Policy payroll", "Existing payroll" }, SelectedIndex = settings.Packs.Count > 0 ? 0 : 1 };
        // An index of -1 leaves the pack unselected when there are no packs.
        var pack = new ComboBox { Header = "Compliance pack", ItemsSource = settings.Packs, SelectedIndex = settings.Packs.Count > 0 ? 0 : -1 };
        // The default is the first day of next month. A December date rolls over to January of the
        // next year through AddMonths.
        var date = new CalendarDatePicker { Header = "Effective month", Date = new DateTimeOffset(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(1)) };
        // A placeholder string comes first, followed by the history entries. Using History.Count
        // as the index selects the last history entry, or the placeholder when the history is
        // empty. For example, with two entries index 2 is the second entry.
        var previous = new ComboBox { Header = "Replaces", ItemsSource = new object[] { "No previous profile" }.Concat(settings.History.Cast<object>()).ToArray(), SelectedIndex = settings.History.Count };
        var reason = new TextBox { Header = "Reason", MaxLength = 2000, AcceptsReturn = true, MinHeight = 70 };
        var confirmed = new CheckBox { Content = "I reviewed existing payroll and opening balances." };
        // pack_id is sent only in policy mode. supersedes is null when the placeholder is chosen,
        // because a string is not a PayrollProfile.
        return PayrollForm("Payroll calculation profile", "Save profile", [mode, pack, date, previous, reason, confirmed],
            "profiles", () => new { mode = mode.SelectedIndex == 0 ? "policy" : "existing", pack_id = mode.SelectedIndex == 0 && pack.SelectedItem is PayrollPack selected ? selected.Id : (long?)null, effective_at = date.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), supersedes = previous.SelectedItem is PayrollProfile old ? old.Id : (long?)null, reason = reason.Text.Trim(), confirmed = confirmed.IsChecked == true });
    }

    private async Task PayrollPolicyPrepare(PayrollWorkspace data)
    {
        PayrollRun run;
        // If the run lookup throws ApiException, an empty run for the period is used instead, so
        // the title falls back to "Payroll run".
        try { run = await api.PayrollRunDetailAsync(data.Period, connectionLifetime.Token); } catch (ApiException) { run = new(data.Period, null, null, null, null, [], false); }
        // A null employee list is treated as empty. Only editable employees are kept, up to 500.
        var employees = (data.Employees ?? []).Where(item => item.CanEdit).Take(500).ToArray();
        var employee = new ComboBox { Header = "Employee", ItemsSource = employees, DisplayMemberPath = "Name", HorizontalAlignment = HorizontalAlignment.Stretch };
        var useExisting = new CheckBox { Content = "Use existing payroll amounts once", IsChecked = true };
        var gross = PayrollAmount("Monthly gross pay (ZMW)", 0);
        var basic = PayrollAmount("Monthly basic pay / NAPSA base (ZMW)", 0);
        // Both fields start disabled to match the initially ticked checkbox, and the handlers
        // below keep them in step with it.
        gross.IsEnabled = basic.IsEnabled = false;
        useExisting.Checked += (_, _) => { gross.IsEnabled = basic.IsEnabled = false; };
        useExisting.Unchecked += (_, _) => { gross.IsEnabled = basic.IsEnabled = true; };
        // Choosing an employee fills both fields with that employee's saved amounts to two
        // decimals. For example, 12500 becomes "12500.00".
        employee.SelectionChanged += (_, _) => { if (employee.SelectedItem is SalaryEmployee selected) { gross.Text = selected.EditGross.ToString("0.00", CultureInfo.InvariantCulture); basic.Text = selected.EditBasic.ToString("0.00", CultureInfo.InvariantCulture); } };
        var expenses = new CheckBox { Content = "Include approved expense reimbursements", IsChecked = true };
        var attendance = new CheckBox { Content = "Use attendance" };
        var logs = new CheckBox { Content = "Include approved time logs" };
        // One dialog shows at a time: the comparison keeps the chosen employee, closes this dialog
        // and opens once it has closed.
        SalaryEmployee? compare = null;
        // Compare does nothing unless an employee is selected. It then hides every ContentDialog
        // found among the root's open popups.
        var panels = new UIElement[] { UI.Panel(employee, UI.Action("Compare another amount", () => { if (employee.SelectedItem is SalaryEmployee selected) { compare = selected; foreach (var open in Microsoft.UI.Xaml.Media.VisualTreeHelper.GetOpenPopupsForXamlRoot(Root.XamlRoot)) (open.Child as ContentDialog)?.Hide(); } }, false)), useExisting, gross, basic, UI.Muted("The policy runs in the same calculation used by payroll."), expenses, attendance, logs };
        // The request sends no revision and an empty id list; the typed gross and basic amounts
        // are sent as overrides only when existing amounts are not used.
        await PayrollForm((run.Reference ?? "Payroll run") + " · Prepare " + data.Period, "Prepare payroll", panels, "prepare-policy", () => new
        {
            period = data.Period, employee_id = employee.SelectedItem is SalaryEmployee selected ? selected.Id : (long?)null,
            use_existing_as_of = useExisting.IsChecked == true ? data.Effective ?? data.Period : null, revision = (long?)null, reviewed = false,
            confirmed = true, employee_ids = Array.Empty<long>(), use_attendance = attendance.IsChecked == true,
            include_approved_time_logs = logs.IsChecked == true, include_approved_expense_reimbursements = expenses.IsChecked == true,
            overrides = useExisting.IsChecked == true ? null : new { gross = PolicyTermValues.Number(gross.Text, 2), basic = PolicyTermValues.Number(basic.Text, 2) },
        });
        // This runs only after the prepare dialog's task has completed, so the comparison opens in
        // a fresh dialog.
        if (compare is not null) await PayrollScenarioForm(compare);
    }

    /// <summary>
    /// With no period given, this uses the current payroll period. It then resets to page 1 with
    /// the optional employee filter and reloads.
    /// </summary>
    private void OpenPayrollScenarios(string? period = null, long? employee = null)
    {
        var value = period ?? payrollPeriod;
        // selectedWorkspace is dereferenced straight after OpenWorkspace, which relies on that
        // call having set it.
        OpenWorkspace("payroll-scenarios"); selectedWorkspace!.PayrollPeriod = value;
        selectedWorkspace.State = new ScenarioFilter(employee, 1);
        ReloadWorkspace(selectedWorkspace);
    }

    private Task PayrollScenarioForm(SalaryEmployee employee)
    {
        // The period is captured when the form is built, so the payload and the follow-up list use
        // the same month.
        var period = payrollPeriod;
        var useSaved = new CheckBox { Content = "Use saved salary", IsChecked = true };
        // Both fields are prefilled with the employee's saved amounts. They stay disabled while
        // the saved salary is used, and no overrides are sent in that case.
        var gross = PayrollAmount("Proposed monthly gross pay (ZMW)", employee.EditGross);
        var basic = PayrollAmount("Proposed monthly basic pay (ZMW)", employee.EditBasic);
        gross.IsEnabled = basic.IsEnabled = false;
        useSaved.Checked += (_, _) => gross.IsEnabled = basic.IsEnabled = false;
        useSaved.Unchecked += (_, _) => gross.IsEnabled = basic.IsEnabled = true;
        var expenses = new CheckBox { Content = "Include approved expense reimbursements", IsChecked = true };
        var reason = new TextBox { Header = "Comparison purpose", AcceptsReturn = true, MaxLength = 2000, MinHeight = 70 };
        // The final callback opens the comparison list filtered to this period and employee.
        return PayrollForm("Compare pay · " + employee.Name, "Save comparison", [UI.Muted(period), useSaved, gross,
            basic, expenses, reason, UI.Action("Comparison help", () => ProductHelp("payroll-comparisons"), false)],
            "scenarios", () => new { employee_id = employee.Id, period, include_expense_claims = expenses.IsChecked == true,
                overrides = useSaved.IsChecked == true ? null : new { gross = PolicyTermValues.Number(gross.Text, 2), basic = PolicyTermValues.Number(basic.Text, 2) },
                reason = reason.Text.Trim() }, () => OpenPayrollScenarios(period, employee.Id));
    }
}
