/*
 * Loads one pay item and shows it in a dialog with its amount, code, status, presentation rows and
 * version history. Only when the local store holds no pending payroll operation does it add the
 * actions that the row's flags and the user's permissions allow: a three-step payroll preparation
 * wizard, a review-for-approval flow, a draft editor and cancellation. Every write passes through
 * WriteAsync, which records a pending operation in the store around the API call. The session
 * owner read at the start is compared again after most awaits, and the work stops when it has
 * changed. PayrollReview wraps one additional payroll review as the wizard's single batch.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Windows.Storage.Pickers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls.Primitives;
using System.Globalization;
using WinRT.Interop;
using ObbeLio.Core;

namespace ObbeLio.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The row's Id, Revision, Status and flags are used as listed and are never updated from the
    /// loaded item, so every write in this dialog carries the revision the row had when it was
    /// shown. The draft editor's Edit button calls this method again for the same row, which loads
    /// the item anew and opens a fresh dialog.
    /// </summary>
    async Task OpenPayItem(PayItemRow row)
    {
        // Captured before the first await. If another session takes over while a request runs,
        // later comparisons with SessionOwner end the work without showing or changing anything
        // for the old session.
        var owner = SessionOwner;
        // The loaded item must have an "input" object, because GetProperty throws
        // KeyNotFoundException when it is absent, both in the helpers below and in the save body.
        // Stored also gives "" for a non-string value such as {"effective_on": null}, and
        // Prepayment counts only the JSON literal true, so the string "true" reads as false.
        var data = await api.PayItemAsync(row.Id, connectionLifetime.Token);
        if (owner != SessionOwner) return;
        // Reads a text field of the item's stored input, or "" when it has none.
        string Stored(string key) => data.Item.GetProperty("input").TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
        // Whether the stored input marks the item as already paid through a prepayment.
        bool Prepayment() => data.Item.GetProperty("input").TryGetProperty("prepayment", out var value) && value.ValueKind == JsonValueKind.True;
        // Sends one pay-item write. As in the payroll forms, the operation is recorded as pending
        // before it is sent, and cleared once the server has answered.
        async Task WriteAsync(object body)
        {
            // Each write gets a new id. The same id is stored in the pending record and sent with
            // the request, so the record names exactly this operation.
            var operation = Guid.NewGuid();
            // The record is saved before the request. If the process stops before an answer, the
            // record stays, and the next OpenPayItem finds it and shows the item without any
            // actions.
            await store.SaveAsync(PayrollPendingKey, new PayrollPending(operation, "pay-items"));
            // Only an ApiException clears the record before being rethrown. Any other exception
            // leaves the record stored, which keeps the actions hidden the next time the item is
            // opened.
            try { await api.PayrollWriteAsync("pay-items", body, operation, connectionLifetime.Token); }
            catch (ApiException) { store.Remove(PayrollPendingKey); throw; }
            // Reached only after the request returned without an exception.
            store.Remove(PayrollPendingKey);
        }
        // Saves the stored input again as the item's draft, with another code when one is given. A
        // save carries the revision of the review it follows, so the input is reviewed first.
        async Task SaveDraftAsync(string input, string? code = null)
        {
            // The input is JSON object text whose values become JsonElement entries, and the JSON
            // literal null yields an empty draft. For example, the input {"amount_minor":9900}
            // with a code given becomes the same object plus a code entry.
            var draft = JsonSerializer.Deserialize<Dictionary<string, object?>>(input) ?? [];
            if (code is not null) draft["code"] = code;
            // The review is requested before the action keys are added, so it sees only the item's
            // input fields. Its ReviewRevision then goes into the save.
            var check = await api.ReviewPayItemAsync(draft, connectionLifetime.Token);
            // These four keys overwrite any input field with the same name. The revision is the
            // listed row's revision, not one from a reloaded item.
            draft["action"] = "save";
            draft["event_id"] = row.Id;
            draft["revision"] = row.Revision;
            draft["review_revision"] = check.ReviewRevision;
            await WriteAsync(draft);
        }
        // The amount arrives in minor units and is divided by 100 before formatting, so 9900 is
        // passed on as 99.00. Underscores in the code become spaces: "OT_REST_200" is shown as "OT
        // REST 200".
        var panel = UI.Stack(UI.Text(Money.Format(row.AmountMinor / 100m), 28, bold: true), UI.Text($"{row.Code.Replace('_', ' ')} · {row.Status}", 14), UI.Muted(row.Reference));
        // The dialog has only a close button. Every action lives as a control inside the panel and
        // opens its own dialog.
        var dialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = row.Employee, Content = new ScrollViewer { Content = panel }, CloseButtonText = "Close" };
        // Set only by the wizard's last step. It runs at the very end, after the item dialog has
        // closed, and only if the session is unchanged.
        Func<Task>? next = null;
        // One status line is shared by every action for results and error messages. It is added to
        // the panel last, after the actions.
        var status = UI.Muted("");
        foreach (var item in OvertimePayPresentation.Rows(data)) panel.Children.Add(UI.Text($"{item.Key} · {item.Value}", 14));
        // Lists the history in reverse of its stored order. An entry with revision 3 and action
        // "partially_approved" reads "Version 3 · partially approved · " followed by its
        // created_at text. GetProperty throws if an entry lacks one of these fields.
        foreach (var item in Enumerable.Reverse(data.History)) panel.Children.Add(UI.Muted($"Version {item.GetProperty("revision").GetInt32()} · {item.GetProperty("action").GetString()?.Replace('_', ' ')} · {item.GetProperty("created_at").GetString()}"));
        // Read after the details are built. A record left by an unfinished write is what
        // suppresses all four actions below.
        var recorded = await store.ReadAsync<PayrollPending>(PayrollPendingKey);
        if (owner != SessionOwner) return;
        // When a record exists, the dialog still opens, but with details and history only.
        if (recorded is null)
        {
        // Offered only for an approved item that is not yet claimed, and only to users allowed to
        // prepare payroll.
        if (row.Status == "approved" && !row.Claimed && Allowed("payroll.prepare")) panel.Children.Add(UI.Action("Review payroll", async () =>
        {
            status.Text = "";
            // Holds the key of the chosen batch; since PayrollReview.Batches has only key 1, that
            // is its only possible value once a card is chosen.
            int? batch = null;
            // The latest review shown; the last step prepares it.
            PayrollReview? reviewed = null;
            // Starts on the intro page. Its PrimaryButtonText names the current step and is what
            // each of the four handlers below checks.
            var wizard = new ContentDialog
            {
                XamlRoot = Root.XamlRoot,
                Title = "Prepare payroll",
                Content = UI.Stack(UI.Muted("By continuing, you confirm the reviewed changed payroll setting, effective work period, and pay basis for the selected employees."), UI.Muted("1. Choose kind. 2. Teams load immediately; employees load when you choose Teams. 3. Create files.")),
                PrimaryButtonText = "Choose kind",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary
            };
            // Every handler attached to PrimaryButtonClick runs on each primary click, in
            // subscription order; each acts only on the step its button text names. Setting
            // args.Cancel before the first await, under a deferral, keeps the wizard open for the
            // next step or so the user can see the error.
            wizard.PrimaryButtonClick += async (_, args) =>
            {
                // This check runs before any await, while the text still names the clicked step.
                // The step sets the next text only after its review returns, and by then the later
                // handlers of this click have already checked and returned, so one click advances
                // exactly one step.
                if (wizard.PrimaryButtonText != "Choose kind") return;
                args.Cancel = true;
                var deferral = args.GetDeferral();
                try
                {
                    // Each step reviews the employee's additional payroll for the item's month
                    // again; the last review shown is the one the final step prepares.
                    var review = new PayrollReview(await api.ReviewAdditionalPayrollAsync(row.EmployeeId, row.Period, connectionLifetime.Token));
                    // On a session change, the wizard stays open because Cancel is already set,
                    // but it shows nothing new.
                    if (owner != SessionOwner) return;
                    reviewed = review;
                    var kinds = new Grid();
                    // Batches holds one entry, so this builds one card in one grid row.
                    foreach (var item in review.Batches)
                    {
                        kinds.RowDefinitions.Add(new RowDefinition());
                        var card = new Grid();
                        card.RowDefinitions.Add(new RowDefinition()); card.RowDefinitions.Add(new RowDefinition()); card.RowDefinitions.Add(new RowDefinition());
                        // The heading names the batch's purpose, with underscores shown as spaces,
                        // followed by its net pay from PayrollReview.Summary.
                        var heading = UI.Text($"{item.Value.Purpose.Replace('_', ' ')} · {PayrollReview.Summary(item.Value)}", 14, bold: true);
                        Grid.SetRow(heading, 0); card.Children.Add(heading);
                        // Choosing a card records its batch key and keeps the wizard open. Later
                        // steps refuse to continue while batch is still null.
                        var choose = UI.Action("Review and verify", () => { batch = item.Key; });
                        Grid.SetRow(choose, 1); card.Children.Add(choose);
                        var views = new StackPanel();
                        // Created without an action; its click handler is attached below so that
                        // the handler can reach views.
                        var inspect = UI.Action("Review amounts", null);
                        // Opening the amounts also records the batch before the table is built.
                        // The table is added under the card, in the open wizard.
                        inspect.Click += (_, _) => { batch = item.Key; views.Children.Add(PayrollReview.Table(review, item.Key)); };
                        views.Children.Add(inspect);
                        Grid.SetRow(views, 2); card.Children.Add(views);
                        // Each card goes into the grid row just added, which is row 0 for the
                        // single batch.
                        Grid.SetRow(card, kinds.RowDefinitions.Count - 1); kinds.Children.Add(card);
                    }
                    var step = new StackPanel { Spacing = 14 };
                    step.Children.Add(UI.Status("Step 1 of 3: choose payment kind"));
                    // Each period is shown as its first and last day in invariant "dd MMM yyyy"
                    // form, so month abbreviations are English whatever the user's culture. For a
                    // 30-day month, the range ends on day 30.
                    step.Children.Add(UI.Text("Payment periods: " + string.Join(", ", review.Periods.Select(item => item.Start.ToString("dd MMM yyyy", CultureInfo.InvariantCulture) + "–" + item.End.ToString("dd MMM yyyy", CultureInfo.InvariantCulture))), 13));
                    step.Children.Add(kinds);
                    wizard.Content = new ScrollViewer { MaxHeight = 560, Content = step };
                    // Changing the text is what lets the "Teams" handler act on the next click.
                    wizard.PrimaryButtonText = "Teams";
                }
                catch (Exception ex)
                {
                    args.Cancel = true;
                    // Failures from the review request or from the date parsing in
                    // PayrollReview.Periods end up here. They are shown in the item dialog's
                    // status line while the wizard stays on its current step.
                    status.Text = ex.Message;
                }
                finally { deferral.Complete(); }
            };
            wizard.PrimaryButtonClick += async (_, args) =>
            {
                // Checked before any await, as in the first step, so this handler never acts on
                // the click that set "Teams".
                if (wizard.PrimaryButtonText != "Teams") return;
                args.Cancel = true;
                var deferral = args.GetDeferral();
                try
                {
                    if (owner != SessionOwner) return;
                    // The batch check comes before the review request, so nothing is fetched while
                    // no choice has been made.
                    if (batch is null) { args.Cancel = true; status.Text = "Choose a kind first."; return; }
                    // Fetches the review again and replaces reviewed, so the final step uses the
                    // newest one.
                    var review = new PayrollReview(await api.ReviewAdditionalPayrollAsync(row.EmployeeId, row.Period, connectionLifetime.Token));
                    if (owner != SessionOwner) return;
                    reviewed = review;
                    var teams = new Grid();
                    foreach (var item in review.Batches)
                    {
                        teams.RowDefinitions.Add(new RowDefinition());
                        var card = new Grid();
                        card.RowDefinitions.Add(new RowDefinition()); card.RowDefinitions.Add(new RowDefinition()); card.RowDefinitions.Add(new RowDefinition());
                        // Unlike the first step, the heading shows the batch key instead of its
                        // purpose.
                        var heading = UI.Text($"{item.Key} · {PayrollReview.Summary(item.Value)}", 14, bold: true);
                        Grid.SetRow(heading, 0); card.Children.Add(heading);
                        var choose = UI.Action("Review and verify", () => { batch ??= 1; });
                        Grid.SetRow(choose, 1); card.Children.Add(choose);
                        var views = new StackPanel();
                        var inspect = UI.Action("Review amounts", null);
                        inspect.Click += (_, _) => { batch ??= 3; views.Children.Add(PayrollReview.Table(review, item.Key)); };
                        views.Children.Add(inspect);
                        Grid.SetRow(views, 2); card.Children.Add(views);
                        Grid.SetRow(card, teams.RowDefinitions.Count - 1); teams.Children.Add(card);
                    }
                    var step = new StackPanel { Spacing = 14 };
                    step.Children.Add(UI.Status("Step 2 of 3: choose team or employee view"));
                    step.Children.Add(teams);
                    wizard.Content = new ScrollViewer { MaxHeight = 560, Content = step };
                    wizard.PrimaryButtonText = "Employees";
                    // Clearing the status after success removes an earlier "Choose a kind first."
                    // or error message.
                    status.Text = "";
                }
                catch (Exception ex)
                {
                    args.Cancel = true;
                    status.Text = ex.Message;
                }
                finally { deferral.Complete(); }
            };
            wizard.PrimaryButtonClick += async (_, args) =>
            {
                if (wizard.PrimaryButtonText != "Employees") return;
                args.Cancel = true;
                var deferral = args.GetDeferral();
                try
                {
                    if (owner != SessionOwner) return;
                    if (batch is null) { args.Cancel = true; status.Text = "Choose a team first."; return; }
                    // The review is fetched a third time. These cards are stacked in one
                    // StackPanel instead of grid rows.
                    var review = new PayrollReview(await api.ReviewAdditionalPayrollAsync(row.EmployeeId, row.Period, connectionLifetime.Token));
                    if (owner != SessionOwner) return;
                    reviewed = review;
                    var entries = new StackPanel();
                    foreach (var item in review.Batches)
                    {
                        var card = new StackPanel { Spacing = 8 };
                        card.Children.Add(UI.Text($"{item.Key} · {PayrollReview.Summary(item.Value)}", 14, bold: true));
                        var choose = UI.Action("Review and verify", () => { });
                        card.Children.Add(choose);
                        var inspect = UI.Action("Review amounts", null);
                        // As in the earlier steps, the table is added under the card, in the open wizard.
                        inspect.Click += (_, _) => { card.Children.Add(PayrollReview.Table(review, item.Key)); };
                        card.Children.Add(inspect);
                        entries.Children.Add(card);
                    }
                    var step = new StackPanel { Spacing = 14 };
                    step.Children.Add(UI.Status("Step 3 of 3: choose what to create"));
                    step.Children.Add(entries);
                    wizard.Content = new ScrollViewer { MaxHeight = 560, Content = step };
                    // The next click goes to the last handler, the only one that lets the wizard
                    // close.
                    wizard.PrimaryButtonText = "Create files";
                    status.Text = "";
                }
                catch (Exception ex)
                {
                    args.Cancel = true;
                    status.Text = ex.Message;
                }
                finally { deferral.Complete(); }
            };
            wizard.PrimaryButtonClick += async (_, args) =>
            {
                // This handler has no deferral and no await. It runs to completion during the
                // click, and unless it sets Cancel, the wizard closes.
                if (wizard.PrimaryButtonText != "Create files") return;
                try
                {
                    // A session change returns without setting Cancel, so the wizard closes and
                    // next stays unset.
                    if (owner != SessionOwner) return;
                    if (batch is null) { args.Cancel = true; status.Text = "Choose a kind first."; return; }
                    // reviewed is non-null here, because batch can only be set by a card built
                    // after reviewed was assigned. The follow-up captures that review and the
                    // employee name, and runs once the item dialog's ShowThemedAsync returns.
                    next = () => AdditionalPayrollConfirmation(reviewed!.Review, row.Employee);
                    if (owner != SessionOwner) return;
                    // Recording the pending preparation is what hides these actions the next time
                    // the item is opened; the payroll form records it once this dialog has closed.
                    dialog.Hide();
                    status.Text = "No payroll written. Teams: environment Teams Graph configuration, endpoint, and file approval.";
                }
                catch (Exception ex)
                {
                    args.Cancel = true;
                    status.Text = ex.Message;
                }
            };
            await wizard.ShowThemedAsync();
        }, true));
        // Offered only when the row can be approved and the user may review payroll.
        if (row.CanApprove && Allowed("payroll.review")) panel.Children.Add(UI.Action("Review for approval", async () =>
        {
            status.Text = "";
            object stepLock = new();
            // Step 1 shows the listed values read-only. A null SecondaryButtonText hides the Edit
            // button, so it appears only for requested, reviewed or partially approved items.
            var review = new ContentDialog
            {
                XamlRoot = Root.XamlRoot,
                Title = "Review this item",
                Content = UI.Stack(
                    UI.Status("Step 1 of 3"),
                    UI.Text(row.Employee + " · " + Money.Format(row.AmountMinor / 100m), 15, bold: true),
                    UI.Muted("Check the employee, amount, and prepayment before continuing. Nothing is saved until the final confirmation."),
                    UI.Field("Payment Period", new TextBox { Text = row.Period, IsReadOnly = true }),
                    UI.Field("Employee", new TextBox { Text = row.Employee, IsReadOnly = true }),
                    UI.Field("Code", new TextBox { Text = row.Code.Replace('_', ' '), IsReadOnly = true }),
                    UI.Field("Prepayment", new TextBox { Text = Prepayment() ? "Yes" : "No", IsReadOnly = true })),
                PrimaryButtonText = "Continue",
                SecondaryButtonText = row.Status is "requested" or "reviewed" or "partially_approved" ? "Edit" : null,
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                MaxWidth = 720,
                MinWidth = 620
            };
            // These two fields encode the step. maintenanceMode false with saveBody null is step
            // 1; true with saveBody set is the unsaved form; false with saveBody set means the
            // form was saved and the next click confirms.
            var maintenanceMode = false;
            Func<HttpContent>? saveBody = null;
            // All three handlers run on each click, in this order, and each reads the state before
            // its own first await. Traced: on click 1, this handler builds the form while the
            // other two return; on click 2, the second handler saves while this one finds saveBody
            // set; on click 3, the third handler opens the confirmation.
            review.PrimaryButtonClick += async (_, args) =>
            {
                args.Cancel = true;
                var deferral = args.GetDeferral();
                try
                {
                    if (owner != SessionOwner) return;
                    // Options are fetched for the item's month and employee, using the stored
                    // effective_on text, which is "" when absent.
                    var options = await api.PayItemOptionsAsync(row.Period, "", row.EmployeeId, Stored("effective_on"), connectionLifetime.Token);
                    if (owner != SessionOwner) return;
                    // The form is built only once. If the save body is already set, an earlier
                    // click already built it.
                    lock (stepLock) if (saveBody is not null) return;
                    var form = new StackPanel { Spacing=10 };
                    form.Children.Add(UI.Status("Step 2 of 3" + (maintenanceMode ? ": edit draft" : "")));
                    form.Children.Add(UI.Muted(maintenanceMode ? "Change the shown draft fields only. Employee and date are fixed for this approval path." : "You may adjust the employee, amount, and prepayment now. The review is saved before returning to details."));
                    var employeeField = new Microsoft.UI.Xaml.Controls.AutoSuggestBox();
                    AutomationProperties.SetName(employeeField, "Employee search");
                    // Suggestions are the names of the employees offered for the item's month and
                    // date.
                    employeeField.ItemsSource = options.People.Select(item => item.Name).ToList();
                    employeeField.QueryIcon = null;
                    employeeField.Text = row.Employee;
                    employeeField.MaxSuggestionListHeight = 180;
                    // Picking a suggestion puts its text in the box; a null selection keeps the
                    // typed text.
                    employeeField.SuggestionChosen += (_, eventArgs) => employeeField.Text = eventArgs.SelectedItem?.ToString() ?? employeeField.Text;
                    employeeField.TextChanged += (_, _) =>
                    {
                        List<string> matches;
                        // The search uses only the text before the first '·', trimmed, matched
                        // case-insensitively anywhere in a name, and lists at most eight names.
                        // Typing "abc · x" searches for "abc".
                        lock (options.People) matches = options.People.Where(item => item.Name.Contains(employeeField.Text.Split('·')[0].Trim(), StringComparison.OrdinalIgnoreCase)).Take(8).Select(item => item.Name).ToList();
                        UI.UpdateItems(employeeField, matches);
                    };
                    // Shows the listed amount in major units with two decimals and a point: 9900
                    // becomes "99.00".
                    var amountField = new TextBox { Text = (row.AmountMinor / 100m).ToString("0.00", CultureInfo.InvariantCulture), PlaceholderText = "0.00" };
                    // A change is refused when the new text is non-empty and does not parse as an
                    // invariant decimal with an optional point and sign, so "1,000" and a lone "-"
                    // are refused. Once the current text has a point, a new text with more than
                    // two digits after its point is refused, so "12.34" cannot become "12.345".
                    amountField.BeforeTextChanging += (_, eventArgs) => { var parts = amountField.Text.Split('.'); eventArgs.Cancel = eventArgs.NewText.Length > 0 && !decimal.TryParse(eventArgs.NewText, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var _) || parts.Length > 1 && eventArgs.NewText.Length > 2 && eventArgs.NewText.Contains('.') && eventArgs.NewText.Split('.').ElementAtOrDefault(1)?.Length > 2; };
                    var codes = new[] { "OT_SPLIT_65_130_150","OT_REST_200","OT_SPLIT_100_130_150","OT_NIGHT_130","OT_HOLIDAY_150","OT_HOLIDAY_200","OT_HOLIDAY_260","OT_HOLIDAY_OT_200_260_300","OT_SALARY_NONEXEMPT_100","OT_NEW_EMPLOYEE_HOLIDAY_260","OT_NEW_EMPLOYEE_HOLIDAY_OT_300","SPECIAL_PIONEER_100","ADJ_LABOR_CHARGE_POSITIVE","SUN_ALLOWANCE_100","OT_SPLIT_HOLIDAY_150","OT_SPLIT_HOLIDAY_200","OT_SPLIT_HOLIDAY_260","OT_SPLIT_HOLIDAY_OT_200_260","OT_SPLIT_HOLIDAY_OT_260_300","OT_SPLIT_ALIEN_150","OT_SPLIT_HOLIDAY_NEW_150","OT_SPLIT_HOLIDAY_NEW_OT_300" };
                    // When the options name no codes, every listed code is offered. Otherwise,
                    // only the codes the options name are offered, plus the row's own code so that
                    // the current selection stays available.
                    var codeField = new ComboBox { ItemsSource = codes.Where(item => options.Codes.Count is 0 || options.Codes.Any(code => code.Code == item) || item == row.Code).ToList(), SelectedItem = row.Code, PlaceholderText = "Select pay item" };
                    // If the row's code is not one of the fixed codes, nothing matches
                    // SelectedItem and the first offered code is selected instead.
                    if (codeField.SelectedItem is null) codeField.SelectedIndex = 0;
                    var prepaymentField = new CheckBox { Content = "Already paid through prepayment", IsChecked = Prepayment() };
                    form.Children.Add(UI.Field("Employee", employeeField));
                    // Calculate replaces the text with PolicyTermValues.Number of it divided by
                    // 100, formatted with two decimals. Any exception is shown in the status line
                    // and leaves the text as it was.
                    form.Children.Add(UI.Field("Amount (PHP)", UI.Row(amountField, UI.Action("Calculate", () =>
                    {
                        try { amountField.Text = (PolicyTermValues.Number(amountField.Text, 2) / 100m).ToString("0.00", CultureInfo.InvariantCulture); }
                        catch (Exception ex) { status.Text = ex.Message; }
                    })), 420));
                    form.Children.Add(UI.Field("Pay item", codeField));
                    form.Children.Add(UI.Field("Benefit", prepaymentField));
                    form.Children.Add(UI.Muted("Optional two-decimal PHP amount. If blank, this step is not saved unchanged."));
                    form.Children.Add(UI.Text("This step is not saved unchanged; the backend remains authoritative and the review will be checked before continuing.", 13));
                    // The body that is saved in the next handler. It is built when the user
                    // continues: the row's stored input with the form fields the user changed.
                    saveBody = () =>
                    {
                        // Starts from the input as loaded when the item dialog opened. Only fields
                        // that differ from the listed row are overwritten, so an unchanged form
                        // saves the stored input as it is.
                        var input = JsonSerializer.Deserialize<Dictionary<string, object?>>(data.Item.GetProperty("input").GetRawText()) ?? [];
                        // A changed name must match an offered employee exactly. Otherwise, the
                        // ArgumentException reaches the saving handler's catch, its message
                        // appears in the status line and the form stays open for another try.
                        if (employeeField.Text != row.Employee) input["employee_id"] = options.People.FirstOrDefault(item => item.Name == employeeField.Text)?.Id ?? throw new ArgumentException("Choose an employee.");
                        // A blank amount keeps the stored amount. A non-blank amount is written
                        // only when PolicyTermValues.Number of it differs from the listed
                        // AmountMinor.
                        if (amountField.Text.Length > 0 && PolicyTermValues.Number(amountField.Text, 2) != row.AmountMinor) input["amount_minor"] = PolicyTermValues.Number(amountField.Text, 2);
                        if (codeField.SelectedItem is string code && code != row.Code) input["code"] = code;
                        // Written only when the box differs from the stored flag, as true or
                        // false.
                        if (prepaymentField.IsChecked != Prepayment()) input["prepayment"] = prepaymentField.IsChecked == true;
                        // The body is serialized text. The saving handler reads it back as a
                        // string for SaveDraftAsync, which parses it again.
                        return new StringContent(JsonSerializer.Serialize(input));
                    };
                    // The form replaces the step-1 content. Setting maintenanceMode afterwards
                    // makes the next click save rather than build.
                    review.Content = form;
                    lock (stepLock) review.Title = "Review this item";
                    maintenanceMode = true;
                }
                catch (Exception ex)
                {
                    args.Cancel = true;
                    status.Text = ex.Message;
                }
                finally { deferral.Complete(); }
            };
            review.PrimaryButtonClick += async (_, args) =>
            {
                args.Cancel = true;
                var deferral = args.GetDeferral();
                try
                {
                    if (owner != SessionOwner) return;
                    // Saves only while the form is shown and not yet saved. saveBody is
                    // set by the previous handler when it showed the form, on an earlier click,
                    // and builds the body from the form fields as they are now.
                    if (!maintenanceMode) return;
                    // saveBody is non-null whenever maintenanceMode is true, since the flag is set
                    // only after the body was assigned. The body is built at this click, from the
                    // fields' current values.
                    await SaveDraftAsync(await saveBody!().ReadAsStringAsync());
                    if (owner != SessionOwner) return;
                    // Cleared only after a successful save. If the save throws, the flag stays set
                    // and the next click tries the save again.
                    maintenanceMode = false;
                    var refreshed = await api.PayItemAsync(row.Id, connectionLifetime.Token);
                    if (owner != SessionOwner) return;
                    // The reloaded rows are appended to the item dialog's panel after everything
                    // already there, including the status line; the earlier rows stay.
                    foreach (var item in OvertimePayPresentation.Rows(refreshed)) panel.Children.Add(UI.Text($"{item.Key} · {item.Value}", 14));
                    status.Text = "This step was saved. The reloaded details now include the complete review.";
                }
                catch (Exception ex)
                {
                    args.Cancel = true;
                    status.Text = ex.Message;
                }
                finally { deferral.Complete(); }
            };
            review.PrimaryButtonClick += async (_, args) =>
            {
                args.Cancel = true;
                var deferral = args.GetDeferral();
                try
                {
                    if (owner != SessionOwner) return;
                    // Continues only once the form has been shown and saved. The save path above
                    // clears this flag when its save has finished, so the confirmation step runs
                    // on the next click after the save, not on the click that saves.
                    if (maintenanceMode || saveBody is null) return;
                    // The listed status decides. Requested or reviewed items go on; partially
                    // approved ones, which still get the Edit button, stop here with a message.
                    if (row.Status is not "requested" and not "reviewed") { status.Text = "This item is already reviewed for approval."; return; }
                    // DefaultButton Close means that pressing Enter cancels rather than sends.
                    var approve = new ContentDialog
                    {
                        XamlRoot = Root.XamlRoot,
                        Title = "Confirm approval",
                        Content = UI.Stack(
                            UI.Status("Step 3 of 3"),
                            UI.Text("Sending this approval verifies the current review version on the server.", 13),
                            UI.Row(UI.Status(row.Employee), UI.Status(Money.Format(row.AmountMinor / 100m)), UI.Status(row.Code.Replace('_', ' '))),
                            UI.Muted("This will send the approval now.")),
                        PrimaryButtonText = "Send approval",
                        CloseButtonText = "Cancel",
                        DefaultButton = ContentDialogButton.Close
                    };
                    var answer = await approve.ShowThemedAsync();
                    // Cancelling, or a session change, returns to the review dialog without
                    // sending.
                    if (answer != ContentDialogResult.Primary || owner != SessionOwner) { args.Cancel = true; return; }
                    // The review revision comes from reviewing the input as loaded when the item
                    // dialog opened, and the revision comes from the listed row. The review is
                    // requested and the approval sent at this click.
                    await WriteAsync(new { action = "approve", event_id = row.Id, revision = row.Revision, review_revision = (await api.ReviewPayItemAsync(data.Item.GetProperty("input"), connectionLifetime.Token)).ReviewRevision });
                    // Keeps the review dialog open after sending; the message appears in the item
                    // dialog's status line.
                    args.Cancel = true;
                    status.Text = "Approval was sent. The approved result appears as soon as the server confirms it.";
                }
                catch (Exception ex)
                {
                    args.Cancel = true;
                    status.Text = ex.Message;
                }
                finally { deferral.Complete(); }
            };
            await review.ShowThemedAsync();
        }, true));
        // Offered when the row is editable and the user may prepare payroll.
        if (row.CanEdit && Allowed("payroll.prepare")) panel.Children.Add(UI.Action("Edit draft", async () =>
        {
            status.Text = "";
            // Fetched once per Edit draft click; Preview looks codes up in this result.
            var options = await api.PayItemOptionsAsync(row.Period, "", row.EmployeeId, Stored("effective_on"), connectionLifetime.Token);
            if (owner != SessionOwner) return;
            // Starts with the stored code when the input has a non-empty one, otherwise with the
            // listed code.
            var field = new TextBox { Text = Stored("code") is { Length: > 0 } requested ? requested : row.Code };
            // Set while the maintenance dialog is open, so that a call to ShowMaintenance in the
            // meantime does nothing.
            var active = false;
            var maintenance = UI.Stack(UI.Field("Pay item", field), UI.Action("Preview", async () =>
            {
                // Preview shows the offered name of the typed code, or the typed text itself when
                // no offered code matches exactly.
                if (owner == SessionOwner) status.Text = $"Selected pay item: {options.Codes.FirstOrDefault(code => code.Code == field.Text)?.Name ?? field.Text}.";
            }));
            async Task ShowMaintenance()
            {
                try
                {
                    if (active || owner != SessionOwner) return;
                    active = true;
                    // The same maintenance content is reused each time the dialog reopens, so the
                    // typed code carries over between saves.
                    var maintenanceDialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = "Edit draft", Content = maintenance, PrimaryButtonText = "Save", PrimaryButtonCommandParameter = "SaveMaintenance", SecondaryButtonText = row.Status is "requested" or "reviewed" or "partially_approved" ? "Edit" : null, SecondaryButtonCommandParameter = "EditPayItem", CloseButtonText = "Done", DefaultButton = ContentDialogButton.Close, MaxWidth = 720, MinWidth = 620 };
                    // Save returns Primary, Edit returns Secondary, and Done closes without
                    // saving.
                    var action = await maintenanceDialog.ShowThemedAsync();
                    if (owner != SessionOwner) return;
                    // After a successful save the dialog reopens so more edits can follow. This
                    // dialog has closed by then, so active is cleared before that nested call.
                    if (action is ContentDialogResult.Primary) { await SaveDraftAsync(data.Item.GetProperty("input").GetRawText(), field.Text); status.Text = "Draft updated. Latest amount is shown in the version history."; active = false; await ShowMaintenance(); }
                    // Opens a fresh item dialog for the same row, with a new load, after this one
                    // has closed; the finally below still clears active.
                    if (action is ContentDialogResult.Secondary) { await OpenPayItem(row); return; }
                }
                catch (Exception ex)
                {
                    // Errors from the save or from the reopened dialog show in the item dialog's
                    // status line, and a failed save does not reopen the editor.
                    status.Text = ex.Message;
                }
                finally { active = false; }
            }
            await ShowMaintenance();
        }, false));
        // Offered whenever the row can be cancelled, with no permission check here.
        if (row.CanCancel) panel.Children.Add(UI.Action("Cancel item", async () =>
        {
            var cancel = new ContentDialog { XamlRoot = Root.XamlRoot, Title = "Cancel item", Content = UI.Stack(UI.Text("Confirm removal", 15, bold:true), UI.Muted("Type cancel to enable the final confirmation."), UI.Field("Confirmation", new TextBox { PlaceholderText = "cancel" })), PrimaryButtonText = "Cancel item", CloseButtonText = "Back", DefaultButton = ContentDialogButton.Close };
            // GetFirstChild<TextBox> finds the confirmation box in the dialog content. If none is
            // found, the primary button stays disabled and the dialog can only go back.
            var box = cancel.Content.GetFirstChild<TextBox>();
            cancel.IsPrimaryButtonEnabled = false;
            // Enabled only for the word cancel, ignoring case and surrounding spaces: " Cancel "
            // enables it, "cancelled" does not.
            if (box is not null) box.TextChanged += (_, _) => cancel.IsPrimaryButtonEnabled = box.Text.Trim().Equals("cancel", StringComparison.OrdinalIgnoreCase);
            var result = await cancel.ShowThemedAsync();
            // The row's revision is sent with the cancellation request.
            if (result == ContentDialogResult.Primary) await WriteAsync(new { action = "cancel", event_id = row.Id, revision = row.Revision });
        }, false));
        }
        // Added after the actions, so the status line sits at the bottom of the panel, also when
        // no actions are shown.
        panel.Children.Add(status);
        await dialog.ShowThemedAsync();
        // Runs the wizard's follow-up only once the item dialog has closed, and only when the
        // session is unchanged.
        if (owner == SessionOwner && next is not null) await next();
    }

    /// <summary>
    /// The additional payroll review of a pay item's employee and month, as the pay-item wizard
    /// lists it: the review is its one batch (1), over the month the review covers.
    /// </summary>
    sealed class PayrollReview(AdditionalPayrollReview review)
    {
        /// <summary>
        /// The wrapped review, which the wizard's last step passes to
        /// AdditionalPayrollConfirmation.
        /// </summary>
        public AdditionalPayrollReview Review => review;

        /// <summary>
        /// Table looks batches up by key, so any key other than 1 makes its First call throw
        /// InvalidOperationException.
        /// </summary>
        public IReadOnlyList<KeyValuePair<int, AdditionalPayrollReview>> Batches => [new(1, review)];

        public IReadOnlyList<(DateTime Start, DateTime End)> Periods
        {
            get
            {
                // Period must be in "yyyy-MM" form. Any other form makes ParseExact throw a
                // FormatException, which the wizard step catches and shows.
                var start = DateTime.ParseExact(review.Period + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture);
                // One range per review, ending the day before the next month starts, so a
                // leap-year February ends on day 29.
                return [(start, start.AddMonths(1).AddDays(-1))];
            }
        }

        /// <summary>A batch's net pay; amounts are minor units, so 125050 shows as 1,250.50.</summary>
        public static string Summary(AdditionalPayrollReview batch) =>
            "Net pay " + Money.Format(AdditionalPayrollPresentation.Totals(batch).First(total => total.Key == "Net pay").Value / 100m);

        /// <summary>The totals of the chosen batch as a table.</summary>
        public static UIElement Table(PayrollReview review, int batch) =>
            UI.Table(["Total", "Amount"], AdditionalPayrollPresentation.Totals(review.Batches.First(item => item.Key == batch).Value).Select(total => new[] { total.Key, Money.Format(total.Value / 100m) }));
    }
}
