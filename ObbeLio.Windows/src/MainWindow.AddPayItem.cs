/*
 * Opens a dialog that adds a pay item or edits a saved draft, builds its fields from the options
 * the server returns for the pay month, and sends the entered values for review. The handler loads
 * any saved input, fetches options for the default date range, and hands the controls to a
 * PayItemEditor that reloads options and receipt pages as the employee or dates change. Local
 * functions show or hide fields by the chosen code and type, and the primary button builds an
 * input dictionary and awaits the review while the dialog stays open. After the dialog closes with
 * a review, the same dictionary becomes a save request for the confirmation step.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Windows.Graphics;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Windows.Storage.Pickers;
using ObbeLio.Core;

namespace ObbeLio.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// This is an async void event handler, so the whole body sits in a try and any failure ends as
    /// a notice instead of an unhandled exception.
    /// </summary>
    private async void AddPayItem_Click(object s, RoutedEventArgs e)
    {
        try
        {
            // The clicked element's Tag carries the saved row; a sender without a PayItemRow tag
            // opens the dialog for a new item.
            var saved = (s as FrameworkElement)?.Tag as PayItemRow;
            // The owner is captured once and compared with SessionOwner after later awaits, so
            // replies that arrive after the session changed are ignored.
            var owner = SessionOwner;
            // A saved row starts from its stored input; a new item starts empty.
            JsonElement? initial = saved is null ? null : (await api.PayItemAsync(saved.Id, connectionLifetime.Token)).Item.GetProperty("input");
            // A saved row keeps its own pay period. A new item takes the month shown in pay items.
            string period = saved?.Period ?? PayItemMonth.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
            // Appending "-01" gives a full date, so period "2024-02" parses to 2024-02-01; a
            // period in another form throws FormatException, which the outer catch reports.
            var month = DateTime.ParseExact(period + "-01", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            // Returns the stored value only when the key exists and holds a JSON string; for a new
            // item, a missing key or a non-string value it returns the fallback.
            string text(string key, string fallback = "") => initial.HasValue && initial.GetValueOrDefault().TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? fallback : fallback;
            // Returns the stored value only when it is a JSON number that fits in a long;
            // otherwise null, which the callers treat as no value.
            long? number(string key) => initial.HasValue && initial.GetValueOrDefault().TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : null;
            var from = new CalendarDatePicker { Header = "From", HorizontalAlignment = HorizontalAlignment.Stretch };
            // The default range is the whole pay month. A pay month of 2024-02 gives From
            // 2024-02-01 here and Through 2024-02-29 below.
            from.Date = new DateTimeOffset(month.Year, month.Month, 1, 0, 0, 0, TimeSpan.Zero);
            var through = new CalendarDatePicker { Header = "Through", HorizontalAlignment = HorizontalAlignment.Stretch };
            through.Date = new DateTimeOffset(month.Year, month.Month, DateTime.DaysInMonth(month.Year, month.Month), 0, 0, 0, TimeSpan.Zero);
            // The first options request uses an empty search text and the default month range
            // shown in the two pickers.
            var options = await api.PayItemOptionsAsync(period, "", null, through.Date?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? "", connectionLifetime.Token, from.Date?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            var employee = new ComboBox { Header = "Employee", DisplayMemberPath = "Name", IsEditable = true, HorizontalAlignment = HorizontalAlignment.Stretch, ItemsSource = options.People };
            // For a new item saved?.EmployeeId is null, so no person matches and no employee is
            // preselected.
            employee.SelectedItem = options.People.FirstOrDefault(person => person.Id == saved?.EmployeeId);
            var position = new ComboBox { Header = "Responsibility", HorizontalAlignment = HorizontalAlignment.Stretch, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 16) };
            // The responsibility box shows the same people collection and display path as the
            // employee box at this point.
            position.ItemsSource = employee.ItemsSource;
            position.ItemTemplate = employee.ItemTemplate;
            position.DisplayMemberPath = employee.DisplayMemberPath;
            // The work-time entry is seeded from the saved input and the From date; a null
            // overtime request list becomes an empty array.
            var clock = new OvertimeEntry(initial, from.Date.Value, options.OvertimeRequests ?? Array.Empty<OvertimeRequestChoice>(), options.AttendanceChoices);
            clock.View.Children.Add(UI.Action("Work-time help", () => PayrollHelp("overtime")));
            var code = new ComboBox { Header = "Statutory code", DisplayMemberPath = "Name", HorizontalAlignment = HorizontalAlignment.Stretch, ItemsSource = options.Codes };
            var kind = new ComboBox { Header = "Pay-item type", DisplayMemberPath = "Label", HorizontalAlignment = HorizontalAlignment.Stretch };
            // A stored "amount" string wins; otherwise amount_minor is read in cents, so 1250
            // shows as "12.50", and no value leaves the box empty. The next two boxes follow the
            // same rule.
            var amount = new TextBox { Header = "Amount (€)", Text = text("amount", (number("amount_minor") / 100m)?.ToString("0.00") ?? "") };
            var qualifying = new TextBox { Header = "Qualifying wages (€)", Text = text("qualifying", (number("qualifying_minor") / 100m)?.ToString("0.00") ?? "") };
            var monthly = new TextBox { Header = "Agreed monthly employer cost difference (€)", Text = text("monthly", (number("monthly_minor") / 100m)?.ToString("0.00") ?? "") };
            var receiptSearch = new TextBox { Header = "Search receipts", PlaceholderText = "Receipt, customer reference, or description", Margin = new Thickness(0, 0, 0, 8) };
            // Receipts are listed as check boxes, so a choice survives paging.
            var receiptList = new ListView { SelectionMode = ListViewSelectionMode.None, Height = 180, Margin = new Thickness(0, 0, 0, 8) };
            // Ids of the checked receipts, shared with the editor; they are sent sorted on submit
            // and cleared whenever a date changes.
            var selected = new HashSet<long>();
            var receiptCount = new TextBlock { Text = "No receipts selected", Foreground = (Brush)Application.Current.Resources["TextFillColorTertiaryBrush"] };
            var previous = new Button { Content = "Previous", MinWidth = 96 };
            var next = new Button { Content = "Next", MinWidth = 96 };
            var receiptPages = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
            var receipts = new Expander { Header = "Book receipts for a confirmed commission", Content = new StackPanel { Spacing = 8, Children = { receiptSearch, receiptList, receiptCount, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Stretch, Children = { previous, next, receiptPages } } } }, HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 0, 16), Visibility = Visibility.Collapsed };
            var separation = new ComboBox { Header = "Termination case", Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 16) };
            var leaveAccount = new ComboBox { Header = "Leave card", DisplayMemberPath = "Label", Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 16) };
            // Filled only when no string is stored under the key, from thousandths of an hour:
            // 7500 shows as "7.500".
            var leaveUnits = new TextBox { Header = "Leave reduction (h)", Text = text("leave_units_milli") is "" && number("leave_units_milli") is long units ? (units / 1000m).ToString("0.000") : "", Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 16) };
            var reference = new TextBox { Header = "Reference (optional)", Text = text("reference") };
            var feedback = new TextBlock { Foreground = UI.Brush("WarningBrush"), TextWrapping = TextWrapping.Wrap };
            // This permission sets both the primary button label and the for_approval flag sent
            // with the review.
            var canApprove = Allowed("payroll.review");
            // The editor loads the options for the chosen employee and dates, and pages the
            // receipts; each load takes a new epoch so an older reply cannot overwrite a newer one.
            var editor = new PayItemEditor { window = this, owner = owner, period = period, employee = employee, from = from, through = through, code = code, separation = separation, leaveAccount = leaveAccount, clock = clock, options = options, feedback = feedback, receiptSearch = receiptSearch, receiptList = receiptList, selected = selected, receiptCount = receiptCount, receiptPages = receiptPages };
            // Both stay null unless a submit succeeds; the code after the dialog closes continues
            // only when both are set.
            Dictionary<string, object?>? input = null;
            PayItemReview? review = null;
            var dialog = new ContentDialog
            {
                XamlRoot = Content.XamlRoot,
                Title = saved is null ? "Add pay item" : "Edit pay-item draft",
                PrimaryButtonText = canApprove ? "Approve" : "Send for approval",
                CloseButtonText = "Cancel",
                Content = new ScrollViewer { MaxHeight = 560, Margin = new Thickness(0, 8, 0, 0), Content = new StackPanel { Spacing = 8, Children = { employee, position, from, through, separation, leaveAccount, kind, code, amount, qualifying, monthly, receipts, clock.View, leaveUnits, reference, feedback } } }
            };
            // Visibility follows the chosen type and the code's mode. For example, type
            // "commission" with basis "confirmed_receipts" shows the receipt picker and hides
            // qualifying wages.
            void updateInputs()
            {
                var payItem = code.SelectedItem as PayItemCode;
                string? selectedKind = (kind.SelectedItem as PayItemKind)?.Key;
                amount.Visibility = selectedKind == "allowance" && payItem?.AmountMode == "voluntary_manual" ? Visibility.Visible : Visibility.Collapsed;
                qualifying.Visibility = selectedKind == "commission" && payItem?.CommissionBasis == "reconciled_sales" ? Visibility.Visible : Visibility.Collapsed;
                receipts.Visibility = selectedKind == "commission" && payItem?.CommissionBasis == "confirmed_receipts" ? Visibility.Visible : Visibility.Collapsed;
                monthly.Visibility = selectedKind == "acting" && payItem?.ActingBasis == "agreed_monthly_difference" ? Visibility.Visible : Visibility.Collapsed;
                position.Visibility = selectedKind == "acting" ? Visibility.Visible : Visibility.Collapsed;
                bool night = selectedKind == "allowance" && payItem?.AmountMode == "night_clock";
                // The work-time entry is shared by overtime and the night-clock allowance; night
                // mode switches it to the night attendance choices.
                clock.View.Visibility = selectedKind == "overtime" | night ? Visibility.Visible : Visibility.Collapsed;
                clock.SetNightMode(night);
                clock.SetAttendance(night ? editor.options.NightAttendanceChoices ?? Array.Empty<AttendanceOvertimeChoice>() : editor.options.AttendanceChoices ?? Array.Empty<AttendanceOvertimeChoice>());
                bool terminal = PayItemKind.Terminal(selectedKind);
                separation.Visibility = terminal ? Visibility.Visible : Visibility.Collapsed;
                leaveAccount.Visibility = leaveUnits.Visibility = selectedKind == "leave_payout" ? Visibility.Visible : Visibility.Collapsed;
                // For termination types the dates are locked, because the chosen termination case
                // supplies them.
                from.IsEnabled = through.IsEnabled = !terminal;
            }
            // Paging changes the page number and reloads in the background; the returned task is
            // discarded.
            void nextPage() { editor.receiptPage++; _ = editor.LoadReceipts(); }
            void previousPage() { editor.receiptPage--; _ = editor.LoadReceipts(); }
            void loadWhenOpened(Expander sender, ExpanderExpandingEventArgs args) => _ = editor.LoadReceipts();
            // Only Enter starts a new search, and it restarts at page 1.
            void refreshReceipts(object _, KeyRoutedEventArgs args) { if (args.Key == global::Windows.System.VirtualKey.Enter) { editor.receiptPage = 1; _ = editor.LoadReceipts(); } }
            // Each search takes a new epoch, so a slower reply to an older search cannot
            // overwrite the newer results.
            int searchEpoch = 0;
            // An async void helper, so its own catch puts any error into the feedback text.
            async void searchEmployees(string query)
            {
                int epoch = ++searchEpoch;
                try
                {
                    // The Through date is dereferenced with !, so this relies on the picker
                    // holding a date.
                    var choices = await api.PayItemOptionsAsync(period, query, null, through.Date!.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), connectionLifetime.Token, from.Date?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                    // Results are applied only if the session is unchanged and no newer search has
                    // started since.
                    if (owner == SessionOwner && epoch == searchEpoch)
                    {
                        employee.ItemsSource = choices.People;
                        // The old selection is cleared because it belonged to the previous list.
                        employee.SelectedIndex = -1;
                    }
                }
                catch (Exception error) when (error is not OutOfMemoryException) { feedback.Text = Friendly(error); }
            }
            // Builds the input and asks the server for a review, keeping the dialog open until a
            // review comes back.
            async void submit(ContentDialog sender, ContentDialogButtonClickEventArgs args)
            {
                // Cancelling the default close keeps the dialog open on errors; it is closed by
                // Hide only after a successful review, and the deferral holds the click until
                // then.
                args.Cancel = true;
                var deferral = args.GetDeferral();
                // Disabling the button and the form stops a second click from sending another
                // review while one is pending.
                dialog.IsPrimaryButtonEnabled = false;
                if (dialog.Content is ScrollViewer frozen) frozen.IsEnabled = false;
                try
                {
                    // Argument and InvalidOperation messages are shown as written in the feedback
                    // text; other errors go through Friendly.
                    if (owner != SessionOwner || editor.options.ActivePackId is null) throw new InvalidOperationException("Review the payroll profile and select the employee’s pay item.");
                    var payItem = code.SelectedItem as PayItemCode ?? throw new ArgumentException("Choose a pay item.");
                    // Hidden fields send null, so values left in collapsed boxes are not sent.
                    // service_until is the day after Through, so Through 2024-02-29 gives
                    // 2024-03-01. Receipt ids go in ascending order, and overtime request ids only
                    // for the overtime type.
                    input = new Dictionary<string, object?>
                    {
                        ["employee_id"] = (employee.SelectedItem as LeaveChoice ?? throw new ArgumentException("Choose an employee.")).Id,
                        ["pack_version_id"] = editor.options.ActivePackId,
                        ["pay_period"] = period,
                        ["effective_on"] = through.Date?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                        ["service_from"] = from.Date?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                        ["service_until"] = through.Date?.AddDays(1).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                        ["kind"] = (kind.SelectedItem as PayItemKind)?.Key ?? throw new ArgumentException("Choose a pay-item type."),
                        ["code"] = payItem.Code,
                        ["reference"] = reference.Text.Trim(),
                        ["for_approval"] = canApprove,
                        ["amount_minor"] = amount.Visibility == Visibility.Visible ? PolicyTermValues.Number(amount.Text, 2) : null,
                        ["qualifying_minor"] = qualifying.Visibility == Visibility.Visible ? PolicyTermValues.Number(qualifying.Text, 2) : null,
                        ["monthly_minor"] = monthly.Visibility == Visibility.Visible ? PolicyTermValues.Number(monthly.Text, 2) : null,
                        ["acting_position_id"] = (position.SelectedItem as LeaveChoice)?.Id,
                        ["payment_ids"] = selected.Order().ToArray(),
                        ["time_segments"] = clock.View.Visibility == Visibility.Visible ? clock.Read() : null,
                        ["overtime_request_ids"] = kind.SelectedItem is PayItemKind { Key: "overtime" } ? clock.Requests() : Array.Empty<long>(),
                        ["employment_case_id"] = (separation.SelectedItem as PayItemSeparation)?.Id,
                        ["leave_account_id"] = (leaveAccount.SelectedItem as LeaveChoice)?.Id,
                        ["leave_units_milli"] = leaveUnits.Visibility == Visibility.Visible ? PolicyTermValues.Number(leaveUnits.Text, 3) : null
                    };
                    review = await api.ReviewPayItemAsync(input, connectionLifetime.Token);
                    // Hiding the dialog ends ShowThemedAsync below; with a changed session the
                    // dialog stays open.
                    if (owner == SessionOwner) dialog.Hide();
                }
                catch (Exception error) when (error is not OutOfMemoryException) { feedback.Text = error is ArgumentException or InvalidOperationException ? error.Message : Friendly(error); }
                finally
                {
                    // Re-enabling in finally lets the user correct the form and retry after an
                    // error.
                    dialog.IsPrimaryButtonEnabled = true;
                    if (dialog.Content is ScrollViewer unfrozen) unfrozen.IsEnabled = true;
                    deferral.Complete();
                }
            }
            // The saved code is preselected; otherwise the first code is chosen when any exist.
            code.SelectedItem = options.Codes.FirstOrDefault(choice => choice.Code == saved?.Code);
            if (code.SelectedIndex < 0 && options.Codes.Count > 0) code.SelectedIndex = 0;
            // The type list comes from the chosen code's Kinds; a code without Kinds leaves the
            // list empty.
            kind.ItemsSource = (code.SelectedItem as PayItemCode)?.Kinds?.Select(key => new PayItemKind(key)).ToArray();
            // The stored kind is reselected if the code allows it; otherwise the first type is
            // chosen below.
            kind.SelectedItem = kind.ItemsSource is IEnumerable<PayItemKind> allowed ? allowed.FirstOrDefault(entry => entry.Key == text("kind")) : null;
            if (kind.SelectedIndex < 0 && kind.Items.Count > 0) kind.SelectedIndex = 0;
            separation.ItemsSource = options.Separations;
            // The termination case and leave card are matched by the ids stored in the saved
            // input.
            separation.SelectedItem = options.Separations?.FirstOrDefault(source => source.Id == number("employment_case_id"));
            leaveAccount.ItemsSource = options.LeaveAccounts;
            leaveAccount.SelectedItem = options.LeaveAccounts?.FirstOrDefault(card => card.Id == number("leave_account_id"));
            // Runs once before any handler is attached, so the first layout matches the
            // preselected code and type.
            updateInputs();
            // Rebuilds the types for a new code; the editor also receives it so it can rerun it
            // after reloading options.
            void codeChanged()
            {
                kind.ItemsSource = (code.SelectedItem as PayItemCode)?.Kinds?.Select(key => new PayItemKind(key)).ToArray();
                kind.SelectedItem = kind.ItemsSource is IEnumerable<PayItemKind> entries ? entries.FirstOrDefault(entry => entry.Key == text("kind")) : null;
                if (kind.SelectedIndex < 0 && kind.Items.Count > 0) kind.SelectedIndex = 0;
                updateInputs();
            }
            editor.codeChanged = codeChanged;
            code.SelectionChanged += (_, _) => codeChanged();
            kind.SelectionChanged += (_, _) => updateInputs();
            separation.SelectionChanged += (_, _) =>
            {
                // While the editor itself is updating the case list the dates are left alone;
                // otherwise the chosen case sets From and Through, which in turn reloads options.
                if (!editor.sourceUpdating && separation.SelectedItem is PayItemSeparation source)
                {
                    from.Date = DateTimeOffset.Parse(source.ServiceFrom, System.Globalization.CultureInfo.InvariantCulture);
                    through.Date = DateTimeOffset.Parse(source.LastWorkingDate, System.Globalization.CultureInfo.InvariantCulture);
                }
            };
            // A new employee reloads the options, since the choices are fetched per employee and
            // date range.
            employee.SelectionChanged += (_, _) => _ = editor.LoadOptions();
            // Typing a name and submitting searches the server instead of filtering locally.
            employee.TextSubmitted += (_, submitted) => searchEmployees(submitted.Text);
            from.DateChanged += (_, _) =>
            {
                // Checked receipts are dropped and the list emptied, so ids picked for the old
                // range are not submitted; options then reload for the new dates.
                selected.Clear();
                receiptCount.Text = "No receipts selected";
                receiptList.Items.Clear();
                _ = editor.LoadOptions();
            };
            // Same reset as for From, so changing either end of the range clears the receipt
            // choices.
            through.DateChanged += (_, _) =>
            {
                selected.Clear();
                receiptCount.Text = "No receipts selected";
                receiptList.Items.Clear();
                _ = editor.LoadOptions();
            };
            // Receipts are fetched only when the expander opens, not when the dialog is built.
            receipts.Expanding += loadWhenOpened;
            receiptSearch.KeyDown += refreshReceipts;
            previous.Click += (_, _) => previousPage();
            next.Click += (_, _) => nextPage();
            // Only the primary button runs the review; Cancel closes the dialog with input and
            // review still null.
            dialog.PrimaryButtonClick += submit;
            // Returns when the dialog closes, either by Cancel or by Hide after a review.
            await UI.ShowThemedAsync(dialog);
            // Nothing is saved after Cancel, or after the session changed while the dialog was
            // open.
            if (owner != SessionOwner || input is null || review is null) return;
            // The reviewed input becomes a save request, and review_revision ties the save to the
            // review that was shown.
            input.Remove("for_approval");
            input["action"] = "save";
            input["review_revision"] = review.ReviewRevision;
            // An edit also carries the draft's id and revision.
            if (saved is not null) { input["event_id"] = saved.Id; input["revision"] = saved.Revision; }
            // Falls back to the label "Employee" when no employee is selected.
            await PayItemConfirmation(review, employee.SelectedItem?.ToString() ?? "Employee", input, true, canApprove);
        }
        catch (Exception error) when (error is not OutOfMemoryException) { await ShowNoticeAsync("Pay item could not be reviewed", Friendly(error)); }
    }
}
