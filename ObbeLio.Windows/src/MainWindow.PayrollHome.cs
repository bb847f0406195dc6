/*
 * Builds the payroll area of the main window. It fetches a workspace snapshot for the chosen
 * month, search text, page and focused employee, then fills ContentArea in order: a settings
 * alert, any saved message, a panel for an unconfirmed change, the month picker and action menu, a
 * metric band, and one of four tabs. The period, tab, page and message are kept on the current
 * workspace through the properties below, and each change of month, tab, search or page writes
 * them before reloading through LoadArea. A payroll change whose result is not yet confirmed is
 * stored under a per-company, per-user key. While that record exists, most change actions are
 * hidden or disabled until ResolvePayrollPending checks or stops it.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using ObbeLio.Core;
using ObbeLio.Windows.Infrastructure;
using Windows.Storage.Pickers;
using Windows.System;

namespace ObbeLio.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Shows a read-only summary of a calculated pay item and hands the caller's input dictionary
    /// to PayrollForm under the "pay-items" section.
    /// </summary>
    private Task PayItemConfirmation(PayItemReview review, string employee, Dictionary<string, object> input, bool draft, bool approve)
    {
        // The cash amount comes from the classification's "cash_minor" value when present,
        // otherwise it equals the item value. Both are minor units divided by 100, so 150000
        // displays as 1500.00.
        var cashMinor = review.Calculation.Classification.TryGetProperty("cash_minor", out var cash) ? cash.GetInt64() : review.Calculation.AmountMinor;
        var rows = new List<UIElement> { UI.Text(employee, 20, true), UI.Text(review.Calculation.Code.Replace('_', ' '), 17, true), UI.Text("Pay-item value · " + Money.Format(review.Calculation.AmountMinor / 100m), 22, true), UI.Text("Cash amount · " + Money.Format(cashMinor / 100m), 18, true), UI.Muted("Payroll month · " + PayItemMonth.ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture)) };
        rows.AddRange(OvertimePayPresentation.Rows(review).Select(row => UI.Text(row.Key + " · " + row.Value, 14, false)));
        // The "Save as" choice is created every time but is added to the form only when both draft
        // and approve are set. Otherwise it stays at index 0 and is never shown.
        var status = new ComboBox { Header = "Save as", ItemsSource = new[] { "Approve for payroll", "Save draft" }, SelectedIndex = 0 };
        if (draft && approve) rows.Add(status);
        // Title and button follow the flags. With draft and approve it reads "Confirm"; with
        // approve only, "Approve"; with neither, "Save draft".
        return PayrollForm(draft ? "Confirm pay item" : "Approve pay item", draft && approve ? "Confirm" : (approve ? "Approve" : "Save draft"), rows.ToArray(), "pay-items", () =>
        {
            // Only draft submissions get an action. They become "approve_new" when approval is
            // allowed and the first option is still selected, and "save" otherwise. Non-draft
            // input goes out unchanged.
            if (draft) input["action"] = approve && status.SelectedIndex == 0 ? "approve_new" : "save";
            return input;
        });
    }
    /// <summary>
    /// With no workspace open, these getters fall back to defaults (the current month, the salaries
    /// tab, page 1, no message) and the setters are dropped, so nothing is remembered. A workspace
    /// whose payroll period is still empty (none chosen yet) also reads the current month.
    /// </summary>
    private string payrollPeriod { get => CurrentWorkspace?.PayrollPeriod is { Length: > 0 } period ? period : DateTime.Now.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture); set { var page = CurrentWorkspace; if (page != null) page.PayrollPeriod = value; } }
    private string payrollTab { get => CurrentWorkspace?.PayrollTab ?? "salaries"; set { var page = CurrentWorkspace; if (page != null) page.PayrollTab = value; } }
    private int payrollPage { get => CurrentWorkspace?.PayrollPage ?? 1; set { var page = CurrentWorkspace; if (page != null) page.PayrollPage = value; } }
    private string payrollMessage { get => CurrentWorkspace?.PayrollMessage ?? ""; set { var page = CurrentWorkspace; if (page != null) page.PayrollMessage = value; } }
    /// <summary>
    /// The company and user are part of the key, so an unconfirmed change is tracked separately for
    /// each signed-in user of each company.
    /// </summary>
    private string PayrollPendingKey => $"payroll-pending-{session.Company.Id}-{session.UserId}";
    private void PayrollHelp(string slug)
    {
        ProductHelp(slug);
    }
    /// <summary>
    /// Opens the given path on the web host in the system's default handler through shell
    /// execution.
    /// </summary>
    private void PayrollWeb(string path) => Process.Start(new ProcessStartInfo("https://hrsuite.example" + path) { UseShellExecute = true });
    private async Task PayrollHome(CancellationToken ct)
    {
        // A FocusEmployee of 0 is sent when no workspace is open.
        var data = await api.PayrollWorkspaceAsync(payrollPeriod, pageSearch, payrollPage, ct, CurrentWorkspace?.FocusEmployee ?? 0);
        // Checked after every await so that a load cancelled by a newer one adds no controls to
        // ContentArea.
        ct.ThrowIfCancellationRequested();
        // When the calculation profile needs review, this alert appears and the Prepare button
        // below is disabled.
        if (data.CalculationProfile?.Mode == "needs_review") ContentArea.Children.Add(UI.Panel(UI.Alert("Payroll settings", data.CalculationProfile.Message ?? "Review the statutory pack for this month.", InfoBarSeverity.Informational), UI.Action("Review payroll settings", () => PayrollHelp("payroll-accuracy-settings"))));
        if (payrollMessage != "") ContentArea.Children.Add(UI.Alert("Payroll", payrollMessage));
        var pending = await store.ReadAsync<PayrollPending>(PayrollPendingKey);
        ct.ThrowIfCancellationRequested();
        if (pending != null)
            ContentArea.Children.Add(UI.Panel(UI.Text("Check the previous change", 17, true), UI.Muted("Its result must be confirmed before another payroll change."), UI.Action("Check result", async () => { await ResolvePayrollPending(pending, false); }), UI.Action("Stop it if not completed", async () => { await ResolvePayrollPending(pending, true); })));
        var month = new ComboBox { Header = "Payroll month", MinWidth = 170 };
        // The month list runs from next month (offset 1) back to 24 months ago, which gives 26
        // entries. A stored period outside that range leaves nothing selected.
        var current = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
        for (var offset = 1; offset >= -24; offset--)
        {
            var value = current.AddMonths(offset);
            // The label uses the current culture, while the value is always invariant "yyyy-MM" so
            // it can be compared with payrollPeriod.
            var item = new PayrollMonth(value.ToString("MMMM yyyy"), value.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture));
            month.Items.Add(item);
            if (item.Value == payrollPeriod) month.SelectedItem = item;
        }
        // Choosing a month resets to page 1, because the old page number may not exist for the new
        // month.
        month.SelectionChanged += async (_, _) => { if (month.SelectedItem is PayrollMonth selectedMonth) { payrollPeriod = selectedMonth.Value; payrollPage = 1; await LoadArea(null); } };
        var controls = new List<UIElement> { month };
        var more = new MenuFlyout();
        // PayrollView bundles the window, the pending record, the snapshot and the menu, so its
        // methods can act on this load's state.
        var view = new PayrollView { window = this, pending = pending!, month = month, data = data, more = more };
        // Prepare is shown only with the Prepare permission. It is enabled only when no change is
        // pending, at least one employee is ready to prepare, and the profile does not need
        // review.
        if (data.Permissions.Prepare) { var prepare = UI.Action("Prepare payroll", view.Prepare, true); prepare.IsEnabled = pending == null && data.ReadyToPrepare > 0 && data.CalculationProfile?.Mode != "needs_review"; controls.Add(prepare); }
        void PayrollItem(string label, Action action) { var item = new MenuFlyoutItem { Text = label }; item.Click += (_, _) => action(); more.Items.Add(item); }
        PayrollItem("Pay items", OpenPayItems);
        PayrollItem("Corrections", view.ShowCorrections);
        if (data.Permissions.Prepare) PayrollItem("Saved comparisons", view.ShowScenarios);
        if (data.Permissions.Audit) PayrollItem("Audit trail", view.ShowAudit);
        PayrollItem("Payroll help", () => PayrollHelp("monthly-payroll"));
        controls.Add(UI.MenuButton("Payroll actions", more));
        // Buttons are bottom-aligned so they line up with the month box, whose header makes it
        // taller.
        foreach (var button in controls.OfType<Button>()) button.VerticalAlignment = VerticalAlignment.Bottom;
        ContentArea.Children.Add(UI.AdaptiveColumns(170, controls.ToArray()));
        // The payslip metric's caption is the selected period string.
        ContentArea.Children.Add(UI.MetricBand(UI.MetricValue("Salary setup", $"{data.ReadyEmployees} / {data.TotalEmployees}", "Employees with salary details"), UI.MetricValue("Monthly gross", Money.Format(data.SalaryEstimate), "Before deductions"), UI.MetricValue("Payslips", data.PayslipCount.ToString(), payrollPeriod), UI.MetricValue("Net pay", Money.Format(data.NetPay), "On prepared payslips")));
        var selector = new SelectorBar();
        AutomationProperties.SetName(selector, "Payroll views");
        // If the stored tab matches none of these keys, no item is selected and the page falls
        // through to the final branch below.
        foreach (var (key, label) in new[] { ("salaries", "Salaries"), ("payslips", "Payslips"), ("loans", "Loans & advances"), ("settings", "Settings") })
        {
            var item = new SelectorBarItem { Text = label, Tag = key };
            selector.Items.Add(item);
            if (key == payrollTab) selector.SelectedItem = item;
        }
        // Switching tabs also resets the page to 1 before reloading.
        selector.SelectionChanged += async (_, _) => { if (selector.SelectedItem is SelectorBarItem tab) { payrollTab = (string)tab.Tag; payrollPage = 1; await LoadArea(null); } };
        ContentArea.Children.Add(selector);
        if (payrollTab == "salaries")
        {
            // A new search resets to page 1. The reload task is discarded, so its errors are not
            // awaited here.
            var search = Search("Find an employee", query => { pageSearch = query; payrollPage = 1; _ = LoadArea(null); });
            search.Text = pageSearch; ContentArea.Children.Add(search);
            var rows = UI.Stack(new Border { Background = UI.Brush("TableHeaderBrush"), Padding = new Thickness(8), Child = UI.Columns((UI.Muted("Employee"), 2), (UI.Amount("Monthly gross", true), 1), (UI.Amount("Basic pay", true), 1), (UI.Muted("Status"), 1), (UI.Muted("Actions"), 1)) });
            foreach (var employee in data.Employees)
            {
                // Status shows "Payslip prepared" once a payslip exists, otherwise the employee's
                // state. Its colour depends only on Ready.
                rows.Children.Add(UI.Section(UI.Columns((UI.Stack(UI.Text(employee.Name, 14, true), UI.Muted(employee.Code)), 2), (UI.Amount(Money.Format(employee.Gross), false), 1), (UI.Amount(Money.Format(employee.Basic), false), 1), (UI.Status(employee.PayslipExists ? "Payslip prepared" : employee.State, employee.Ready ? InfoBarSeverity.Success : InfoBarSeverity.Informational), 1), (PayrollEmployeeActions(employee, data.Permissions, pending != null), 1))));
            }
            if (data.Employees.Count == 0) ContentArea.Children.Add(UI.EmptyState("No employees found", "Check the employee directory or search for a different name."));
            else ContentArea.Children.Add(UI.Panel(rows));
            var pagination = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            // Previous and Next appear only inside the range 1..Pages reported by the server. On
            // page 1 of 1, only the page label shows.
            if (data.Page > 1) pagination.Children.Add(UI.Action("Previous", async () => { payrollPage--; await LoadArea(null); }));
            pagination.Children.Add(UI.Muted($"Page {data.Page} of {data.Pages}"));
            if (data.Page < data.Pages) pagination.Children.Add(UI.Action("Next", async () => { payrollPage++; await LoadArea(null); }));
            ContentArea.Children.Add(pagination);
        }
        else if (payrollTab == "payslips")
        {
            // Opens the external pay tool through the view.
            ContentArea.Children.Add(UI.Action("Open Dalnomex Pay", view.OpenDalnomexPay, true));
            var payslips = UI.Stack(UI.SectionTitle("Prepared payslips"));
            foreach (var slip in data.Payslips)
            {
                var actions = new MenuFlyout();
                var slipActions = new PayslipActions { slip = slip, view = view };
                void PayslipItem(string label, Action action) { var item = new MenuFlyoutItem { Text = label }; item.Click += (_, _) => action(); actions.Items.Add(item); }
                // Viewing stays available even while an earlier change is unconfirmed.
                PayslipItem("View payslip", slipActions.View);
                // Every payslip state change is a payroll form and is held back while an earlier
                // change is still unconfirmed.
                if (slip.CanReview && pending == null)
                {
                    PayslipItem("Lock for payment", slipActions.Lock);
                    PayslipItem("Record existing payment", slipActions.MarkPaid);
                }
                // Reopening is offered only for locked slips.
                if (slip.CanReview && slip.Status == "locked" && pending == null) PayslipItem("Reopen for review", slipActions.Reopen);
                if (slip.CanRemove && pending == null) PayslipItem("Remove draft", slipActions.RemoveDraft);
                var actionButton = UI.MenuButton("Actions", actions);
                // The slip's name is part of the accessible name, so screen readers can tell the
                // many "Actions" buttons apart.
                AutomationProperties.SetName(actionButton, "Payslip actions for " + slip.Name);
                // Correction payments show their purpose next to the status so they stand out from
                // regular slips.
                var person = UI.Stack(UI.Text(slip.Name, 14, true), UI.Status(slip.Purpose == "Correction payment" ? $"{slip.Purpose} · {slip.Status}" : slip.Status));
                payslips.Children.Add(UI.Section(UI.AdaptiveColumns(135, person, UI.Stack(UI.Muted("Gross"), UI.Text(Money.Format(slip.Gross))), UI.Stack(UI.Muted("Deductions"), UI.Text(Money.Format(slip.Deductions))), UI.Stack(UI.Muted("Net pay"), UI.Text(Money.Format(slip.Net), 14, true)), actionButton)));
            }
            if (data.Payslips.Count == 0) ContentArea.Children.Add(UI.EmptyState("No payslips prepared", "Choose another month or prepare payroll using the actions above."));
            else ContentArea.Children.Add(UI.Panel(payslips));
        }
        else if (payrollTab == "loans")
        {
            var toolbar = UI.Toolbar();
            toolbar.Children.Add(UI.Action("Repayment help", () => PayrollHelp("employee-loans-advances")));
            if (data.Permissions.ManageSalaries)
            {
                var add = UI.Action("Add loan or advance", view.NewLoan, true);
                // Adding a loan stays visible but is disabled while a change is pending.
                add.IsEnabled = pending == null;
                toolbar.Children.Add(add);
            }
            ContentArea.Children.Add(toolbar);
            // Loans are fetched in a separate call, made only when this tab is open.
            var loans = await api.LoansAsync(ct);
            ct.ThrowIfCancellationRequested();
            if (loans.Loans.Count == 0) ContentArea.Children.Add(UI.EmptyState("No employee loans", "Loans and advances will appear here after they are recorded."));
            else
            {
                var list = UI.Stack(UI.SectionTitle("Loans & advances"));
                foreach (var loan in loans.Loans)
                {
                    var body = UI.Stack(UI.Text(loan.Employee, 15, true), UI.Muted(loan.Reference + " · Starts " + loan.StartPeriod), UI.Status(loan.State.Replace('_', ' ')));
                    var summary = UI.AdaptiveColumns(134, UI.Stack(UI.Muted("Principal"), UI.Amount(Money.Format(loan.Principal), true)), UI.Stack(UI.Muted("Monthly repayment"), UI.Amount(Money.Format(loan.Instalment))), UI.Stack(UI.Muted("To schedule"), UI.Amount(Money.Format(loan.Remaining))), UI.Stack(UI.Muted("In payroll"), UI.Amount(Money.Format(loan.InPayroll))), UI.Stack(UI.Muted("Repaid"), UI.Amount(Money.Format(loan.Repaid))));
                    var row = UI.Stack(body, summary);
                    var loanActions = new LoanActions { loan = loan, view = view };
                    if (data.Permissions.ManageSalaries && pending == null)
                    {
                        // Loan actions are written to loans/{id}, for example loans/42, through the
                        // same payroll form as the other payroll changes.
                        if (loan.State == "DRAFT") row.Children.Add(UI.Action("Mark issued", loanActions.Issue));
                        // One button covers both directions: ACTIVE loans offer Pause, PAUSED
                        // loans offer Resume. Other states get no button here.
                        if (loan.State is "ACTIVE" or "PAUSED") row.Children.Add(UI.Action(loan.State == "ACTIVE" ? "Pause" : "Resume", loanActions.PauseOrResume));
                    }
                    list.Children.Add(UI.Section(row));
                }
                ContentArea.Children.Add(list);
            }
        }
        else if (data.Permissions.Settings) await LoadPayrollProfiles(ct);
        else ContentArea.Children.Add(UI.Panel(UI.Action("Payroll help", () => PayrollHelp("monthly-payroll"))));
    }
    /// <summary>
    /// Either asks for the stored operation's result or asks to stop it. The call uses the
    /// connection's lifetime token rather than a page load's token, so a reload does not cancel it.
    /// </summary>
    private async Task ResolvePayrollPending(PayrollPending pending, bool cancel)
    {
        try
        {
            var result = cancel ? await api.CancelPayrollOperationAsync(pending.Operation, connectionLifetime.Token) : await api.PayrollOperationAsync(pending.Operation, connectionLifetime.Token);
            // The pending record is removed only on a confirmed result. Otherwise it stays and
            // keeps blocking new changes.
            if (result.Confirmed)
            {
                store.Remove(PayrollPendingKey);
                payrollMessage = result.Message ?? "Operation confirmed.";
            }
            else payrollMessage = "No completed operation is confirmed yet. Check again, or stop it before starting another change.";
            // The reload shows the message stored in payrollMessage through the alert near the top
            // of the page.
            await LoadArea(null);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { await ShowNoticeAsync("Unable to confirm", Friendly(exception)); }
    }
    /// <summary>
    /// Builds the per-employee action menu. Items that change pay are disabled while a change is
    /// pending, while Policy terms stays enabled.
    /// </summary>
    private UIElement PayrollEmployeeActions(SalaryEmployee person, PayrollPermissions permissions, bool pending)
    {
        var menu = new MenuFlyout();
        var actions = new SalaryActions { window = this, menu = menu, person = person };
        void Add(string label, bool enabled, Func<Task> run) { var item = new MenuFlyoutItem { Text = label, IsEnabled = enabled }; item.Click += async (_, _) => await run(); menu.Items.Add(item); }
        if (person.CanEdit) Add(person.Ready ? "Edit salary" : "Set salary", !pending, actions.Salary);
        if (permissions.Settings) Add("Policy terms", true, actions.PolicyTerms);
        if (permissions.Prepare) Add("Compare pay", !pending, actions.Scenario);
        // An empty muted text keeps the Actions column filled when the person has no permitted
        // actions.
        if (menu.Items.Count == 0) return UI.Muted("");
        return UI.MenuButton("Actions", menu);
    }
    /// <summary>
    /// Shows amounts with two decimals in invariant format, so 1234.5 appears as 1234.50. Input is
    /// capped at 16 characters.
    /// </summary>
    private static TextBox PayrollAmount(string header, decimal value) => new() { Header = header, Text = value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), MaxLength = 16 };
    private Task PayrollSalary(SalaryEmployee employee)
    {
        var gross = PayrollAmount("Monthly gross pay (ZMW)", employee.EditGross);
        var basic = PayrollAmount("Basic pay excluding allowances (ZMW)", employee.EditBasic);
        // The body holds a single row carrying the employee id, both parsed amounts and the salary
        // revision that was read when the form opened.
        return PayrollForm("Monthly salary · " + employee.Name, "Save salary", [gross, basic, UI.Muted("Saved payslips are unchanged.")], "salary-inputs", () => new { rows = new[] { new { employee_id = employee.Id, gross = Money.Parse(gross.Text), basic = Money.Parse(basic.Text), revision = employee.SalaryRevision } } });
    }
}
