/*
 * Shows the main window's confirmation dialogs for closing a checkout shift or moving cash through
 * the till, reviewing a quotation before saving, saving an employee's work ID PDF, and choosing
 * which payslips to pay. Each method captures the active connection before its first await and
 * checks SameConnection afterwards. Results that arrive after the user has switched connections
 * are dropped instead of being applied to the wrong workspace. Server calls run either through
 * Commands or through an API opened from the captured connection.
 */
using ObbeLio.Core;
using ObbeLio.Windows.Infrastructure;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;

namespace ObbeLio.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The action "close" turns the dialog into a shift close with a counted-cash field. The title
    /// check only tells "cash_in" apart from every other action, which all read as removing cash.
    /// The action string is passed to the server unchanged.
    /// </summary>
    private async Task ConfirmCashDrawerAsync(NativeConnection owner, RetailShiftSummary shift, string action, WorkspacePage tab)
    {
        var close = action == "close";
        var amount = new TextBox { Header = close ? "Counted cash · ZMW" : "Amount · ZMW", MaxLength = 15 };
        var reason = new TextBox { Header = close ? "Closing note" : "Reason", MaxLength = close ? 1000 : 255, AcceptsReturn = true, MinHeight = 70 };
        var feedback = UI.Muted("");
        var busy = false;
        var panel = UI.Stack(UI.Text($"Expected cash · {Money.Format(shift.ExpectedCash)}", 21, true), amount, reason, UI.Action("Help", () => ProductHelp("pos-checkout")), feedback);
        var dialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = close ? "Close checkout shift" : action == "cash_in" ? "Add cash to till" : "Remove cash from till", Content = panel, PrimaryButtonText = close ? "Confirm close" : "Record cash movement", CloseButtonText = "Cancel" };
        // The close button is held while a till action is being sent.
        var guard = new RetailShiftDialog();
        dialog.CloseButtonClick += guard.GuardClose;
        // The inputs are cleared only when no request is in flight, so cancelling mid-send keeps
        // what the user typed.
        dialog.CloseButtonClick += (_, _) => { if (!guard.Busy) { feedback.Text = ""; amount.Text = ""; reason.Text = ""; } };
        dialog.PrimaryButtonClick += async (_, e) =>
        {
            // A second click while a request runs is ignored.
            if (busy) { e.Cancel = true; return; }
            // The default close is always cancelled, which keeps the dialog open so errors can be
            // shown in feedback. On success the handler hides the dialog itself. The deferral
            // keeps the dialog waiting until the finally block completes it.
            e.Cancel = true;
            busy = true;
            feedback.Text = close ? "Closing and submitting count…" : "Recording movement…";
            var deferral = e.GetDeferral(); guard.Busy = true;
            try
            {
                // The closing count is read as the opening form reads its amount, so an empty drawer
                // closes with 0.00; a cash movement must be above zero.
                var values = new Dictionary<string, object?> { ["amount"] = close ? OpenShiftForm.ReadCash(amount.Text.Trim(), "Enter a valid counted cash amount.") : Money.Parse(amount.Text.Trim()), ["reason"] = reason.Text.Trim() };
                // The connection lifetime token cancels this request if the connection is torn
                // down while it runs.
                await Commands.RetailTask(owner, new RetailTaskRequest(action, shift.Id, values), connectionLifetime.Token);
                feedback.Text = close ? "Closed. Count submitted for management review and audit retention." : "Cash movement recorded in the audit trail.";
                RetailChanged(); dialog.Hide(); ReloadWorkspace(tab);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { feedback.Text = Friendly(ex); }
            finally { busy = false; guard.Busy = false; deferral.Complete(); }
        };
        await UI.ShowThemedAsync(dialog);
        // After the dialog closes, the tab is reloaded if the same connection still reports a
        // pending retail task.
        if (SameConnection(owner) && await Commands.PendingRetailTask(owner) is not null) ReloadWorkspace(tab);
    }

    /// <summary>
    /// Returns true only when the user picks Save. The preview API is disposed even if the call
    /// throws, and exceptions from the preview reach the caller. A connection switch during the
    /// preview returns false without showing anything.
    /// </summary>
    private async Task<bool> ConfirmQuotationReviewAsync(NativeConnection owner, long? id, Dictionary<string, object?> values)
    {
        var api = owner.Open(); QuotationReview preview;
        try { preview = await api.QuotationPreviewAsync(id, values, CancellationToken.None); } finally { api.Dispose(); }
        if (!SameConnection(owner)) return false;
        // Close is the default button, so pressing Enter returns to editing rather than saving.
        var dialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = "Review quotation", Content = UI.Stack(UI.Columns((UI.Muted("Subtotal"), 1), (UI.Text(Money.Format(preview.Subtotal, preview.Currency)), 1)), UI.Columns((UI.Muted("Discount"), 1), (UI.Text(Money.Format(preview.Discount, preview.Currency)), 1)), UI.Columns((UI.Muted("Tax"), 1), (UI.Text(Money.Format(preview.Tax, preview.Currency)), 1)), UI.Text(Money.Format(preview.Total, preview.Currency), 28, true), UI.Muted("Saved as a draft. No payment is collected.")), PrimaryButtonText = "Save quotation", CloseButtonText = "Keep editing", DefaultButton = ContentDialogButton.Close };
        return await UI.ShowThemedAsync(dialog) == ContentDialogResult.Primary;
    }

    private async Task OpenEmployeeCardAsync(long employee, long card, WorkspacePage tab)
    {
        // The connection and its token are captured up front so that later checks compare against
        // the connection that made the request.
        var owner = CaptureConnection(); var lifetime = connectionLifetime.Token;
        try
        {
            using var api = owner.Open(); var pdf = await api.WorkIdPdfAsync(employee, card, lifetime);
            // Bytes are read before the picker opens. The result is dropped if the connection
            // changed or the tab closed during the download.
            var bytes = pdf.ReadBytes(); if (!SameConnection(owner) || tab.Closed) return;
            var picker = new global::Windows.Storage.Pickers.FileSavePicker { SuggestedStartLocation = global::Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary, SuggestedFileName = Path.GetFileNameWithoutExtension(pdf.FileName) };
            // WinUI desktop pickers must be given the window handle before they can be shown.
            picker.FileTypeChoices.Add("Work ID PDF", [".pdf"]); WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
            // A null file means the user cancelled the picker. Connection and tab are checked
            // again because the picker can stay open for a long time.
            var file = await picker.PickSaveFileAsync(); if (file is null || !SameConnection(owner) || tab.Closed) return;
            await global::Windows.Storage.FileIO.WriteBytesAsync(file, bytes); SetNotice(tab, "Work ID PDF saved.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { if (SameConnection(owner) && !tab.Closed) SetNotice(tab, WorkIdError(ex)); }
    }

    private async Task ConfirmSalaryPaymentAsync(DalnomexWorkspace data)
    {
        if (data.Payslips.Count == 0)
        {
            await ShowNoticeAsync("No salaries ready", "Prepare and lock payslips in Payroll, then return here.");
            return;
        }
        var owner = CaptureConnection();
        // The set starts with every payslip ID because all boxes start checked. The per-box
        // handlers keep the set in step with the boxes.
        var selected = data.Payslips.Select(p => p.Id).ToHashSet();
        var panel = new StackPanel { Spacing = 10 };
        var choices = new List<CheckBox>();
        var all = new CheckBox { Content = "All ready employees", IsChecked = true };
        panel.Children.Add(all);
        foreach (var payslip in data.Payslips)
        {
            var choice = new CheckBox { Content = $"{payslip.Name} · {Money.Format(payslip.Net)}", IsChecked = true };
            choice.Checked += (_, _) => selected.Add(payslip.Id); choice.Unchecked += (_, _) => selected.Remove(payslip.Id);
            choices.Add(choice); panel.Children.Add(choice);
        }
        // Toggling "All" sets every box, and each box's own handler then updates the set.
        all.Checked += (_, _) => choices.ForEach(c => c.IsChecked = true);
        all.Unchecked += (_, _) => choices.ForEach(c => c.IsChecked = false);
        var error = UI.Muted(""); panel.Children.Add(error);
        var dialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = "Pay salaries", Content = new ScrollViewer { Content = panel, MaxHeight = 450 }, PrimaryButtonText = "Review payment", CloseButtonText = "Cancel" };
        dialog.PrimaryButtonClick += (_, e) =>
        {
            // The dialog stays open only when nothing is selected.
            if (selected.Count == 0) { error.Text = "Choose at least one employee."; e.Cancel = true; }
        };
        if (await UI.ShowThemedAsync(dialog) != ContentDialogResult.Primary || !SameConnection(owner)) return;
        // IDs are sent in ascending order. The flag is true only when the user is both company
        // admin and approver.
        await ReviewMoney(new DalnomexReviewRequest("salary", null, null, null, null, [.. selected.Order()], null), data.Permissions.CompanyAdmin && data.Permissions.Approve);
    }
}
