/*
 * Helper objects nested in the main window back the payroll screens: each one holds references to
 * the window and its controls and passes user actions on to window methods. PayItemEditor loads
 * pay-item options and service receipts from the api for the chosen employee and dates, and it
 * drops any response that arrives after a newer request or after the session owner has changed.
 * The view and action classes set payroll fields on the window, such as period, tab and page, and
 * then call LoadArea to redraw. CorrectionForm sends proposed salary and earning amounts for
 * review. Submission is allowed only once a review matches the current inputs, the confirm box is
 * ticked and a reason is given.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ObbeLio.Core;

namespace ObbeLio.Windows;

public sealed partial class MainWindow : Window
{
    sealed partial class PayItemEditor
    {
        public MainWindow window = null!;
        /// <summary>
        /// Compared with window.SessionOwner after every await, so results fetched for a previous
        /// session are not applied.
        /// </summary>
        public string owner = "";
        public string period = "";
        public ComboBox employee = null!;
        public CalendarDatePicker from = null!;
        public CalendarDatePicker through = null!;
        public ComboBox code = null!;
        public ComboBox separation = null!;
        public ComboBox leaveAccount = null!;
        public OvertimeEntry clock = null!;
        public PayItemOptions options = null!;
        /// <summary>
        /// True only while LoadOptions replaces the separation and leave-account sources and
        /// selections.
        /// </summary>
        public bool sourceUpdating;
        public TextBlock feedback = null!;
        /// <summary>
        /// Raised at the start of each LoadOptions call; a response is applied only if its captured
        /// value is still current, so the latest request wins.
        /// </summary>
        public int definitionEpoch;
        /// <summary>
        /// Works like definitionEpoch, but for LoadReceipts.
        /// </summary>
        public int receiptEpoch;
        public TextBox receiptSearch = null!;
        /// <summary>
        /// One-based; Previous and Next change it before reloading, and the page number the server
        /// returns then replaces it.
        /// </summary>
        public int receiptPage = 1;
        public ListView receiptList = null!;
        /// <summary>
        /// Ticked receipt ids. The list is rebuilt on every page or search, but this set is not
        /// cleared there, so ticks carry across pages.
        /// </summary>
        public HashSet<long> selected = [];
        public TextBlock receiptCount = null!;
        public StackPanel receiptPages = null!;
        /// <summary>Refreshes the pay-item types and the inputs the chosen code needs.</summary>
        public Action codeChanged = null!;

        /// <summary>
        /// codeChanged must be assigned before LoadOptions reaches this call.
        /// </summary>
        void UpdateCodeFields() => codeChanged();

        internal async Task LoadOptions()
        {
            // The epoch is raised before the early return, so even a call that stops for a missing
            // employee or date causes older in-flight loads to be dropped.
            int epoch = ++definitionEpoch;
            if (employee.SelectedItem is not LeaveChoice choice || through.Date is null) return;
            try
            {
                feedback.Text = "Updating pay items…";
                // The through date is required and the from date is optional. Both are sent as
                // invariant yyyy-MM-dd, so the user's locale cannot change the format.
                PayItemOptions loaded = await window.api.PayItemOptionsAsync(period, "", choice.Id, through.Date.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), window.connectionLifetime.Token, from.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                if (owner != window.SessionOwner || epoch != definitionEpoch) return;
                // The old selections are kept as keys because the reloaded lists hold new objects.
                // Each one is restored by matching Code or Id.
                string? oldCode = (code.SelectedItem as PayItemCode)?.Code;
                long? oldCase = (separation.SelectedItem as PayItemSeparation)?.Id;
                long? oldLeave = (leaveAccount.SelectedItem as LeaveChoice)?.Id;
                options = loaded;
                // The response's lists may be null; each is replaced with an empty array before
                // use.
                clock.SetRequests(loaded.OvertimeRequests ?? Array.Empty<OvertimeRequestChoice>());
                clock.SetAttendance(loaded.AttendanceChoices ?? Array.Empty<AttendanceOvertimeChoice>());
                sourceUpdating = true;
                separation.ItemsSource = loaded.Separations ?? Array.Empty<PayItemSeparation>();
                separation.SelectedItem = (loaded.Separations ?? Array.Empty<PayItemSeparation>()).FirstOrDefault(item => item.Id == oldCase);
                leaveAccount.ItemsSource = loaded.LeaveAccounts ?? Array.Empty<LeaveChoice>();
                leaveAccount.SelectedItem = (loaded.LeaveAccounts ?? Array.Empty<LeaveChoice>()).FirstOrDefault(item => item.Id == oldLeave);
                sourceUpdating = false;
                code.ItemsSource = loaded.Codes;
                // If the old code is not in the new list, FirstOrDefault gives null and the box is
                // left with no selection before the dependent inputs refresh.
                code.SelectedItem = loaded.Codes.FirstOrDefault(item => item.Code == oldCode);
                UpdateCodeFields();
                // In "policy" mode a message appears only when no codes are eligible, otherwise
                // feedback is cleared. Any other mode asks for a calculation profile.
                feedback.Text = loaded.ProfileMode == "policy" ? loaded.Codes.Count == 0 ? "Review the employee’s pay-item eligibility in payroll policies." : "" : "Choose the reviewed payroll calculation profile for this month.";
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                // The error is shown only if no newer load has started since this one.
                if (epoch == definitionEpoch) feedback.Text = Friendly(error);
            }
        }

        internal async Task LoadReceipts()
        {
            int epoch = ++receiptEpoch;
            try
            {
                // Missing dates are raised as ArgumentException, so the catch below shows this
                // text as it is.
                if (from.Date is null || through.Date is null) throw new ArgumentException("Choose the service dates.");
                // The end sent is the day after the through date, so a through date of the 30th is
                // sent as the 31st and the whole last service day is in range.
                PayItemReceiptPage page = await window.api.PayItemReceiptsAsync(from.Date.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), through.Date.Value.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), receiptSearch.Text, receiptPage, window.connectionLifetime.Token);
                if (owner != window.SessionOwner || epoch != receiptEpoch) return;
                // The server's page number is adopted, so later Previous and Next steps start from
                // the page actually shown.
                receiptPage = page.Page;
                receiptList.Items.Clear();
                foreach (PayItemReceipt row in page.Receipts)
                {
                    // AmountMinor is in hundredths, so 12345 becomes 123.45 before formatting. The
                    // tick is taken from the selected set, so earlier choices reappear.
                    CheckBox box = new() { Content = $"{row.Reference} · {Money.Format((decimal)row.AmountMinor / 100)} · {row.Date}", IsChecked = selected.Contains(row.Id) };
                    // Each handler edits the shared set and rewrites the count, which therefore
                    // counts ticks on every page, not just this one.
                    box.Checked += (_, _) => { selected.Add(row.Id); receiptCount.Text = selected.Count + " selected"; };
                    box.Unchecked += (_, _) => { selected.Remove(row.Id); receiptCount.Text = selected.Count + " selected"; };
                    receiptList.Items.Add(box);
                }
                receiptPages.Children.Clear();
                // The buttons start a new load without awaiting it; any failure is reported
                // through LoadReceipts' own catch.
                if (page.Page > 1) receiptPages.Children.Add(UI.Action("Previous", () => { receiptPage--; _ = LoadReceipts(); }, false));
                receiptPages.Children.Add(UI.Muted($"Page {page.Page} of {page.Pages}"));
                if (page.Page < page.Pages) receiptPages.Children.Add(UI.Action("Next", () => { receiptPage++; _ = LoadReceipts(); }, false));
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                // ArgumentException carries a message meant for the user and is shown as it is;
                // other errors go through Friendly.
                if (owner == window.SessionOwner && epoch == receiptEpoch) feedback.Text = error is ArgumentException ? error.Message : Friendly(error);
            }
        }
    }

    sealed class LeaveMatch
    {
        public long id;
        /// <summary>
        /// Two choices match when their Id equals the stored id; no other field is compared.
        /// </summary>
        internal bool Matches(LeaveChoice choice) => choice.Id == id;
    }

    /// <summary>
    /// Event targets for the payroll area. Most of them change window state and call LoadArea(null)
    /// to rebuild the area.
    /// </summary>
    sealed class PayrollView
    {
        public MainWindow window = null!;
        public PayrollPending pending = null!;
        public ComboBox month = null!;
        public PayrollWorkspace data = null!;
        public MenuFlyout more = null!;

        internal void OpenSettings() { window.payrollTab = "settings"; window.LoadArea(null); }
        internal void CheckPending() => window.ResolvePayrollPending(pending, false);
        internal void StopPending() => window.ResolvePayrollPending(pending, true);
        internal void MonthChanged(object _, SelectionChangedEventArgs __)
        {
            // The handler acts only when the chosen month differs from window.payrollPeriod, so
            // re-selecting the current period does not reload.
            if (month.SelectedItem is PayrollMonth chosen && chosen.Value != window.payrollPeriod)
            {
                window.payrollPeriod = chosen.Value;
                // The page number belongs to the previous month's list, so it goes back to 1.
                window.payrollPage = 1;
                window.LoadArea(null);
            }
        }
        internal void Prepare() => window.PayrollPrepare(data);
        internal void AddMenuItem(string label, Action action)
        {
            MenuFlyoutItem item = new() { Text = label };
            item.Click += (_, _) => action();
            more.Items.Add(item);
        }
        internal void ShowCorrections() => window.PayrollCorrectionHistory(null);
        internal void ShowScenarios() => window.OpenPayrollScenarios(null, null);
        internal void ShowAudit() => window.OpenWorkspace("payroll-audit", null, null, null);
        internal void ShowHelp() => window.PayrollHelp("payroll");
        internal void TabChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs args)
        {
            // The tab key is read from the Tag of the selected item; items without a string Tag
            // are ignored.
            if ((sender.SelectedItem as FrameworkElement)?.Tag is string tab && tab != window.payrollTab)
            {
                window.payrollTab = tab;
                window.LoadArea(null);
            }
        }
        /// <summary>
        /// A new query resets the page to 1, because the old page may not exist in the filtered
        /// result.
        /// </summary>
        internal void Search(string query) { window.pageSearch = query; window.payrollPage = 1; window.LoadArea(null); }
        internal void PreviousPage() { window.payrollPage--; window.LoadArea(null); }
        internal void NextPage() { window.payrollPage++; window.LoadArea(null); }
        internal void OpenDalnomexPay() => window.Navigate("dalnomex-pay");
        internal void ShowLoanHelp() => window.PayrollHelp("payroll-loans");
        internal void NewLoan() => window.PayrollNewLoan(data);
        internal void ShowPayrollHelp() => window.PayrollHelp("payroll");
    }

    sealed class PayslipActions
    {
        public WorkspacePayslip slip = null!;
        public PayrollView view = null!;

        internal void View() => view.window.ViewPayslip(slip.Id);
        internal void Lock() => view.window.PayrollStatus(slip, "locked");
        internal void MarkPaid() => view.window.PayrollStatus(slip, "paid");
        /// <summary>
        /// The callback builds a payload for this payslip with status "review" and confirmed set.
        /// </summary>
        internal void Reopen() => view.window.PayrollForm("Reopen unpaid payslip", "Reopen for review", new UIElement[] { UI.Text($"{slip.Name} · {Money.Format(slip.Net)}", 14, false), UI.Muted("Resolve any existing Dalnomex Pay request first.") }, "payslip-state", () => new { payslipIds = new[] { slip.Id }, status = "review", confirmed = true }, null, null);
        /// <summary>
        /// The payload names the single payslip to remove.
        /// </summary>
        internal void RemoveDraft() => view.window.PayrollForm("Remove unsubmitted draft", "Remove draft", new UIElement[] { UI.Text($"{slip.Name} · {Money.Format(slip.Net)}", 14, false), UI.Muted("Loan instalments will be released for recalculation.") }, "remove-draft", () => new { payslipId = slip.Id, confirmed = true }, null, null);
    }

    sealed class LoanActions
    {
        public EmployeeLoan loan = null!;
        public PayrollView view = null!;

        internal void Issue() => view.window.PayrollIssue(loan);
        /// <summary>
        /// Only the state "ACTIVE" leads to "pause"; every other state sends "resume".
        /// </summary>
        internal void PauseOrResume() => view.window.PayrollChangeLoan(loan, loan.State == "ACTIVE" ? "pause" : "resume");
    }

    sealed class SalaryActions
    {
        public MainWindow window = null!;
        public MenuFlyout menu = null!;
        public SalaryEmployee person = null!;

        internal Task Salary() => window.PayrollSalary(person);
        internal Task PolicyTerms() => window.EmployeePolicyTerms(person.Id);
        internal Task Scenario() => window.PayrollScenarioForm(person);
    }

    /// <summary>
    /// Wraps a payslip dialog. The token is cancelled when the dialog closes, and next can hold an
    /// action set from inside the dialog.
    /// </summary>
    sealed class PayslipDialog
    {
        public MainWindow window = null!;
        public CancellationTokenSource cancel = null!;
        public Func<Task>? next;
        public ContentDialog dialog = null!;

        /// <summary>
        /// Closing the dialog cancels its token, which work started through the dialog can use to
        /// stop.
        /// </summary>
        internal void Closed(ContentDialog _, ContentDialogClosedEventArgs __) => cancel.Cancel();
    }

    sealed class PayslipLink
    {
        public long slip;
        public PayslipDialog host = null!;

        internal void Open()
        {
            // The navigation is stored in host.next instead of being run while the dialog is still
            // open, and then the dialog is hidden.
            host.next = () => host.window.ViewPayslip(slip);
            host.dialog.Hide();
        }
    }

    sealed class PayslipCorrections
    {
        public MainWindow window = null!;
        public long payslip;

        /// <summary>
        /// A receipt with a correction id opens that correction; otherwise the correction history
        /// of this payslip opens.
        /// </summary>
        internal Task ShowReceipt(PayrollReceipt receipt) => receipt.CorrectionId is long correction ? window.PayrollCorrectionDetail(correction) : window.PayrollCorrectionHistory(payslip);
    }

    sealed partial class CorrectionForm
    {
        public CancellationTokenSource cancel = null!;
        public string owner = "";
        public TextBox gross = null!;
        public TextBox basic = null!;
        public (CorrectionEarning Earning, TextBox Box)[] earnings = Array.Empty<(CorrectionEarning, TextBox)>();
        /// <summary>
        /// Raised by every edit through Reset; a compare result is applied only if the generation
        /// is unchanged.
        /// </summary>
        public int generation;
        /// <summary>
        /// Set together with changes only after a successful, current compare, and cleared by
        /// Reset.
        /// </summary>
        public CorrectionPreview? reviewed;
        public object? changes;
        public CheckBox confirmed = null!;
        public StackPanel result = null!;
        public bool loading;
        public Button compare = null!;
        public TextBox reason = null!;
        public PayslipCorrections corrections = null!;

        /// <summary>
        /// CompareAsync treats an ArgumentException thrown while building this object as invalid
        /// input and shows its message.
        /// </summary>
        internal object Changes() => new
        {
            salary = new { gross = PolicyTermValues.Number(gross.Text, 2), basic = PolicyTermValues.Number(basic.Text, 2) },
            earnings = earnings.Select(entry => new { resource = entry.Earning.Resource, id = entry.Earning.Id, amount = PolicyTermValues.Number(entry.Box.Text, 2) }).ToArray()
        };

        internal void Reset()
        {
            // Any earlier review is dropped and the confirm box is cleared, so Submission has to
            // wait for a fresh compare.
            generation++;
            reviewed = null;
            changes = null;
            confirmed.IsChecked = false;
            result.Children.Clear();
        }

        internal void GrossChanged(object _, TextChangedEventArgs __) => Reset();
        internal void BasicChanged(object _, TextChangedEventArgs __) => Reset();
        internal void EarningChanged(object _, TextChangedEventArgs __) => Reset();
        internal void CompareClicked() => _ = CompareAsync();

        internal async Task CompareAsync()
        {
            // This guard stops a second compare while one is still running.
            if (loading) return;
            object proposed;
            try { proposed = Changes(); }
            catch (ArgumentException invalid) { result.Children.Clear(); result.Children.Add(UI.Muted(invalid.Message)); return; }
            // Any edit while the comparison runs raises the generation, so its result is dropped.
            int compared = generation;
            loading = true;
            compare.IsEnabled = false;
            result.Children.Clear();
            result.Children.Add(UI.Progress());
            try
            {
                var preview = await corrections.window.api.ReviewPayrollCorrectionAsync(corrections.payslip, proposed, cancel.Token);
                // The result is dropped if the dialog closed, the session changed or an edit
                // happened during the await.
                if (cancel.IsCancellationRequested || owner != corrections.window.SessionOwner || compared != generation) return;
                reviewed = preview;
                // The exact object that was reviewed is stored, so Submission sends the compared
                // values and not whatever the boxes hold later.
                changes = proposed;
                result.Children.Clear();
                CorrectionMetrics(result, preview.Metrics, preview.Statutory);
                foreach (var dependent in preview.Dependents) result.Children.Add(UI.Muted($"Later payroll · {dependent.Period} · {dependent.Status}"));
            }
            catch (OperationCanceledException) { }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                // A failure from a compare that is no longer current is not shown.
                if (compared != generation) return;
                result.Children.Clear();
                result.Children.Add(UI.Text(Friendly(error), 14, false));
            }
            finally
            {
                loading = false;
                compare.IsEnabled = true;
            }
        }

        internal object Submission()
        {
            // Submission needs all four: a review, its changes, a ticked confirm box and a
            // non-blank reason. Otherwise the ArgumentException's message tells the user what to
            // do.
            if (reviewed is null || changes is null || confirmed.IsChecked != true || string.IsNullOrWhiteSpace(reason.Text)) throw new ArgumentException("Compare the corrected amounts and confirm the original evidence.");
            // The review's revision is sent along with the changes, and the reason is trimmed.
            return new { payslipId = corrections.payslip, changes, revision = reviewed.Revision, reason = reason.Text.Trim(), confirmed = true };
        }
    }
}
