/*
 * Shows one payslip in a dialog, offers a corrections editor for paid payroll, and hosts a generic
 * workspace save form. The payslip dialog opens at once with a loading skeleton, and the content
 * is replaced once the data arrives. Each action button stores a follow-up in the shared
 * PayslipDialog host, and that follow-up runs only after the dialog has closed and the connection
 * is unchanged. Both payslip loading and the correction editor check that the connection or
 * session owner captured at the start still holds before they touch the UI.
 */
namespace ObbeLio.Windows;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

using ObbeLio.Core;

using ObbeLio.Windows.Controls;
using ObbeLio.Windows.Infrastructure;

public sealed partial class MainWindow
{
    private async Task OpenPayslipAsync(long id)
    {
        // Guard against re-entry: while one payslip dialog is loading or open, a second call
        // returns at once and does nothing.
        if (payslipOpening) { return; }
        payslipOpening = true;
        // Cancelled when the connection lifetime ends; the host also holds this source, so its
        // Closed handler can reach it.
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(connectionLifetime.Token);
        var connection = CaptureConnection();
        using var api = connection.Open();
        var content = UI.Stack(new WorkspaceSkeleton());
        var dialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = "Payslip", CloseButtonText = "Close", Content = new ScrollViewer { Content = content, MaxHeight = 590, MinWidth = 400 } };
        var host = new PayslipDialog { window = this, cancel = cancel, dialog = dialog };
        dialog.Closed += host.Closed;
        try
        {
            // The dialog is shown before the fetch so the skeleton is visible during loading; it
            // is awaited only at the end, so the method waits until the dialog closes.
            var shown = UI.ShowThemedAsync(dialog);
            try
            {
                var data = await api.PayslipAsync(id, cancel.Token);
                // A cancellation that lands after the fetch completes still aborts here and falls
                // into the silent cancellation catch below.
                cancel.Token.ThrowIfCancellationRequested();
                // This return leaves the method entirely, so the flag is cleared by the finally
                // but no follow-up runs.
                if (!SameConnection(connection)) { dialog.Hide(); return; }
                dialog.Title = $"{data.Employee} · {data.Period}";
                content.Children.Clear();
                content.Children.Add(UI.Muted($"{data.EmployeeCode} · {data.Purpose} · {data.Status}"));
                content.Children.Add(UI.Columns((UI.Metric("Gross pay", data.Gross, ""), 1), (UI.Metric("Deductions", data.Deductions, ""), 1), (UI.Metric("Net pay", data.Net, ""), 1)));
                content.Children.Add(UI.Muted($"{data.From} to {data.To}{(data.PaidOn == null ? "" : $" · Paid {data.PaidOn}")}"));
                foreach (var section in data.Sections)
                {
                    var rows = UI.Stack();
                    foreach (var row in section.Rows) { rows.Children.Add(UI.Columns((UI.Stack(UI.Text(row.Label, 14, true), UI.Muted(row.Detail)), 2), (UI.Text(row.Value, 14, false), 1))); }
                    // Only these three exact section titles start expanded; every other section
                    // starts collapsed.
                    content.Children.Add(new Expander { Header = section.Title, Content = rows, IsExpanded = section.Title is "Pay" or "Employee statutory deductions" or "Employer contributions", HorizontalAlignment = HorizontalAlignment.Stretch });
                }
                content.Children.Add(UI.Muted($"{data.Evidence}{(data.CalculationId is { } calculationId ? $" · Calculation #{calculationId}" : "")}"));
                var accounts = data.Accounts;
                if (accounts is not null)
                {
                    content.Children.Add(UI.Muted(accounts.Label));
                    // Each action assigns host.next, so the last button pressed replaces any
                    // earlier choice; buttons that don't call dialog.Hide run their follow-up only
                    // after the user closes the dialog.
                    if (accounts.ExpenseId is { } expense) { content.Children.Add(UI.Action("Open accounts record", () => _ = host.next = () => { OpenRecord("expenses", expense, "Accounts record"); return Task.CompletedTask; }, false)); }
                    // A retry needs both the server's CanRetry flag and the local payroll.review
                    // permission.
                    if (accounts.CanRetry && Allowed("payroll.review")) { content.Children.Add(UI.Action("Recheck accounts posting", () => _ = host.next = () => RetryPayslipPostingAsync(id), false)); }
                }
                if (data.OriginalPayslipId is { } original) { content.Children.Add(UI.Action("Original paid payslip", new PayslipLink { slip = original, host = host }.Open, false)); }
                if (data.CorrectionId is { } correctionId) { content.Children.Add(UI.Action("Open correction", () => _ = host.next = () => OpenPayrollCorrection(correctionId), false)); }
                // Shown only when a correction exists, the status is exactly "locked", and the
                // permission is granted.
                if (data.CorrectionId is not null && data.Status == "locked" && Allowed("dalnomex-pay.read")) { content.Children.Add(UI.Action("Pay with Dalnomex Pay", () => { _ = host.next = () => { Navigate("dalnomex-pay"); return Task.CompletedTask; }; dialog.Hide(); }, false)); }
                if (data.CanCorrect) { content.Children.Add(UI.Action("Correct paid payroll", () => { _ = host.next = () => CorrectPayslipAsync(id); dialog.Hide(); }, false)); }
                // A paid payslip has its saved files: the payslip PDF and the bank files. Their
                // view is a dialog of its own, so this one closes to let it open.
                if (data.Status == "paid") { content.Children.Add(UI.Action("Saved payslip files", () => { _ = host.next = () => OpenSavedSlipAsync(id); dialog.Hide(); }, false)); }
                // History is offered only for paid payslips that have no OriginalPayslipId.
                if (data.Status == "paid" && data.OriginalPayslipId is null) { content.Children.Add(UI.Action("Correction history", () => _ = host.next = () => OpenPayrollCorrections(id), false)); }
                content.Children.Add(UI.Action("Payslip help", () => ProductHelp("payroll-payslips"), false));
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // Errors stay silent if the dialog was cancelled or the connection has changed;
                // otherwise the skeleton is replaced by an informational alert.
                if (!cancel.IsCancellationRequested && SameConnection(connection))
                {
                    content.Children.Clear();
                    content.Children.Add(UI.Alert("Payslip unavailable", Friendly(exception), InfoBarSeverity.Informational));
                    content.Children.Add(UI.Muted("Close this view and open the payslip again to retry."));
                }
            }
            // Waits for the user or a Hide call to close the dialog before the flag is cleared.
            await shown;
        }
        finally { payslipOpening = false; }
        // The follow-up runs after the flag is cleared and outside the load's try, so it may open
        // another payslip and its own errors are not caught here.
        if (host.next is not null && SameConnection(connection)) { await host.next(); }
    }

    /// <summary>
    /// Thin alias; it shares the same re-entry guard as OpenPayslipAsync.
    /// </summary>
    private Task ViewPayslip(long id) => OpenPayslipAsync(id);

    /// <summary>
    /// Sends the payslip's accounts posting again; the payslip itself is unchanged.
    /// </summary>
    private Task RetryPayslipPostingAsync(long payslip) => PayrollForm("Recheck accounts posting", "Recheck posting",
        [UI.Muted("The payslip is posted to accounts again. No money is sent.")], "retry-accounts", () => new { payslip_id = payslip }, null, _ => OpenPayslipAsync(payslip));

    /// <summary>
    /// Corrects a paid payslip: the corrected amounts are compared first, and only the compared
    /// figures are submitted, with the reviewed revision and a reason.
    /// </summary>
    private async Task CorrectPayslipAsync(long payslip)
    {
        // The session owner is captured before the await and compared after it, so an editor
        // loaded for a previous session is dropped.
        var owner = SessionOwner;
        CorrectionEditor editor;
        // This uses the window's api field with the connection lifetime token; a failure shows a
        // notice and ends the correction.
        try { editor = await api.PayrollCorrectionEditorAsync(payslip, connectionLifetime.Token); }
        catch (Exception error) when (error is not OutOfMemoryException) { await ShowNoticeAsync("Correct paid payroll", Friendly(error)); return; }
        if (owner != SessionOwner) return;
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(connectionLifetime.Token);
        // Amounts arrive in minor units and are shown divided by 100, so a GrossMinor of 1234500
        // appears as 12345.00.
        var form = new CorrectionForm
        {
            cancel = cancel, owner = owner, corrections = new PayslipCorrections { window = this, payslip = payslip },
            gross = PayrollAmount("Corrected monthly gross pay (ZMW)", editor.GrossMinor / 100m),
            basic = PayrollAmount("Corrected basic pay (ZMW)", editor.BasicMinor / 100m),
            earnings = editor.Earnings.Select(earning => (earning, PayrollAmount(earning.Label + " (ZMW)", earning.AmountMinor / 100m))).ToArray(),
            confirmed = new CheckBox { Content = "I checked the original evidence for these corrected amounts." },
            reason = new TextBox { Header = "Reason for correction", AcceptsReturn = true, MaxLength = 2000, MinHeight = 70 },
            result = UI.Stack(),
        };
        // The compare button and the change handlers belong to the form object, which keeps the
        // shared cancel source and owner for its own work.
        form.compare = UI.Action("Compare corrected pay", form.CompareClicked, false);
        form.gross.TextChanged += form.GrossChanged;
        form.basic.TextChanged += form.BasicChanged;
        foreach (var (_, box) in form.earnings) box.TextChanged += form.EarningChanged;
        var fields = new List<UIElement> { UI.Text($"{editor.Employee} · {editor.Period}", 18, true), form.gross, form.basic };
        fields.AddRange(form.earnings.Select(entry => entry.Box));
        fields.AddRange([form.compare, form.result, form.reason, form.confirmed, UI.Action("Correction help", () => ProductHelp("payroll-corrections"), false)]);
        // The reason, confirmation and compare result are placed in the fields after the amount
        // boxes, and form.Submission provides the payload.
        await PayrollForm("Correct paid payroll", "Submit correction", [.. fields], "corrections", form.Submission, null, form.corrections.ShowReceipt);
        // Once the form returns, the linked token given to the form is cancelled, so any work
        // still tied to it stops.
        cancel.Cancel();
    }

    /// <summary>
    /// Shows a save dialog for a workspace tab and reloads that tab afterwards when the save
    /// reports that a refresh is needed and the connection has not changed.
    /// </summary>
    private async Task ShowWorkspaceFormAsync(StackPanel fields, WorkspacePage tab, Func<ObbeLioApi, CancellationToken, Task> save, string title, string action)
    {
        var connection = CaptureConnection();
        var ct = connectionLifetime.Token;
        var feedback = UI.Text("", 14, false);
        // With a polite live setting, screen readers announce feedback text changes without
        // interrupting the user.
        AutomationProperties.SetLiveSetting(feedback, AutomationLiveSetting.Polite);
        var dialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = title, PrimaryButtonText = action, CloseButtonText = "Cancel", Content = new ScrollViewer { Content = UI.Stack(fields, feedback), MaxHeight = 480 } };
        // WireSaveDialog keeps the dialog open while saving, with the Work ID message in feedback
        // on failure; a 409 offers "Close and refresh". The save uses the connection lifetime
        // token, not a per-dialog token, so Cancel does not stop a save already running.
        var refresh = WireSaveDialog(dialog, fields, feedback, connection, tab, save, ct);
        await UI.ShowThemedAsync(dialog);
        // refresh is the delegate returned by WireSaveDialog, and it is read only after the dialog
        // closes.
        if (refresh() && SameConnection(connection))
        {
            // A Work ID page is reset to its first page through a record with-expression before
            // the reload.
            if (tab.State is WorkIdPage open) { tab.State = open with { Page = 1 }; }
            ReloadWorkspace(tab);
        }
    }
}
