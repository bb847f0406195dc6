/*
 * Shows payroll audit events, payroll comparisons and saved payslips in content dialogs, with a
 * save-to-file flow for payslip PDFs and OFX text. Each dialog opens at once with a skeleton
 * placeholder. Its fetch runs on a token linked to the connection lifetime, which closing the
 * dialog also cancels. Results are drawn only if the session owner is unchanged and nothing was
 * cancelled. Failures other than cancellation become friendly text in the dialog. Any exception
 * caught by the outer handler is held until the dialog has been awaited, then rethrown. A per-kind
 * flag drops repeat opens while one is in progress.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using ObbeLio.Core;
using ObbeLio.Windows.Controls;

namespace ObbeLio.Windows;

public sealed partial class MainWindow : Window
{
    private async Task OpenPayrollAuditEventAsync(string id)
    {
        // Reentrancy guard: a second call while this one is still running returns at once and does
        // nothing; the finally below clears the flag however the method exits.
        if (payrollAuditOpening)
        {
            return;
        }

        payrollAuditOpening = true;

        try
        {
            // Captured before any await so a sign-out or account switch during the fetch can be
            // detected and its result discarded.
            var owner = SessionOwner;
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(connectionLifetime.Token);
            // Holds a follow-up action chosen inside the dialog; it runs only after this dialog's
            // task completes, so the two dialogs never overlap.
            Func<Task>? next = null;
            var detail = UI.Stack(new WorkspaceSkeleton());
            var dialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = "Audit event", CloseButtonText = "Close", Content = new ScrollViewer { Content = detail, MaxHeight = 560, MinWidth = 400 } };
            dialog.Closed += (_, _) => cancel.Cancel();
            // The dialog task is started but not awaited yet, so the fetch below fills the dialog
            // while it is already on screen.
            var opened = UI.ShowThemedAsync(dialog);
            Exception? failure = null;

            try
            {
                try
                {
                    var audit = await api.PayrollAuditEventAsync(id, cancel.Token);

                    // If the owner changed or the dialog was closed, the skeleton is left as is
                    // and the result is ignored.
                    if (owner == SessionOwner && !cancel.IsCancellationRequested)
                    {
                        dialog.Title = audit.Title;
                        detail.Children.Clear();
                        detail.Children.Add(UI.Muted($"{audit.Actor} · {audit.CreatedAt}"));
                        detail.Children.Add(UI.Text(audit.Record, 16, true));

                        foreach (var row in audit.Rows)
                        {
                            detail.Children.Add(UI.Stack(UI.Muted(row.Label), UI.Text(row.Value)));
                        }

                        detail.Children.Add(new Expander
                        {
                            Header = "Retained event evidence",
                            Content = UI.Stack(UI.Muted(audit.Id), UI.Muted(audit.Seal)),
                            HorizontalAlignment = HorizontalAlignment.Stretch
                        });

                        // Only payslip records with a numeric id get a link; any other kind, or a
                        // null id, shows no action.
                        if (audit.RecordKind == "payslip" && audit.RecordId is long payslip)
                        {
                            // Clicking only records the payslip to open; if clicked more than
                            // once, the last click wins.
                            detail.Children.Add(UI.Action("Open payslip", () => next = () => OpenPayslipAsync(payslip)));
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    // An error that arrives after the dialog closed is not drawn.
                    if (!cancel.IsCancellationRequested)
                    {
                        detail.Children.Clear();
                        detail.Children.Add(UI.Text(Friendly(exception), 14));
                    }
                }
            }
            catch (Exception exception)
            {
                // Catches what the inner handlers let through, such as OutOfMemoryException or an
                // exception thrown while rendering the error text, so it can be held until the
                // dialog finishes.
                failure = exception;
            }

            await opened;

            if (failure is not null)
            {
                // Rethrowing through ExceptionDispatchInfo keeps the original stack trace instead
                // of starting a new one here.
                ExceptionDispatchInfo.Capture(failure).Throw();
            }

            if (next is not null)
            {
                await next();
            }
        }
        finally
        {
            payrollAuditOpening = false;
        }
    }

    /// <summary>
    /// Same show-then-fill pattern as the audit dialog, but it has no follow-up action.
    /// </summary>
    private async Task OpenPayrollScenarioAsync(long id)
    {
        if (payrollScenarioOpening)
        {
            return;
        }

        payrollScenarioOpening = true;

        try
        {
            var owner = SessionOwner;
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(connectionLifetime.Token);
            var detail = UI.Stack(new WorkspaceSkeleton());
            var dialog = new ContentDialog
            {
                XamlRoot = Root.XamlRoot,
                Title = "Payroll comparison",
                CloseButtonText = "Close",
                Content = new ScrollViewer { Content = detail, MaxHeight = 590, MinWidth = 440 }
            };
            dialog.Closed += (_, _) => cancel.Cancel();
            var opened = UI.ShowThemedAsync(dialog);
            Exception? failure = null;

            try
            {
                try
                {
                    var scenario = await api.PayrollScenarioAsync(id, cancel.Token);

                    if (owner == SessionOwner && !cancel.IsCancellationRequested)
                    {
                        dialog.Title = $"{scenario.Employee} · {scenario.Period}";
                        detail.Children.Clear();
                        detail.Children.Add(UI.Text(scenario.Reason, 14));
                        // Header row: the empty first cell is 1.4 units wide to line up with the
                        // wider metric-label column below; the other three columns share equal
                        // widths.
                        detail.Children.Add(UI.Columns((UI.Muted(""), 1.4), (UI.Muted("Saved inputs"), 1), (UI.Muted("Comparison"), 1), (UI.Muted("Difference"), 1)));

                        foreach (var metric in scenario.Metrics)
                        {
                            detail.Children.Add(UI.Columns((UI.Text(metric.Label), 1.4), (UI.Text(metric.Baseline), 1), (UI.Text(metric.Comparison, 14, true), 1), (UI.Muted(metric.Difference), 1)));
                        }

                        // Builds one collapsible block for the baseline sections and one for the
                        // comparison sections from the same rendering code, so the two lists are
                        // laid out identically.
                        foreach (var (title, sections) in new[]
                        {
                            ("Saved input details", scenario.BaselineSections),
                            ("Comparison details", scenario.ComparisonSections)
                        })
                        {
                            var rows = UI.Stack();

                            foreach (var section in sections)
                            {
                                rows.Children.Add(UI.Text(section.Title, 17, true));

                                foreach (var row in section.Rows)
                                {
                                    rows.Children.Add(UI.Stack(UI.Text($"{row.Label} · {row.Value}"), UI.Muted(row.Detail)));
                                }
                            }

                            detail.Children.Add(new Expander { Header = title, Content = rows, HorizontalAlignment = HorizontalAlignment.Stretch });
                        }

                        detail.Children.Add(UI.Muted("Saved comparison only. No salary, payslip, loan allocation or payment was changed."));
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    if (!cancel.IsCancellationRequested)
                    {
                        detail.Children.Clear();
                        detail.Children.Add(UI.Text(Friendly(exception), 14));
                    }
                }
            }
            catch (Exception exception)
            {
                failure = exception;
            }

            await opened;

            if (failure is not null)
            {
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }
        finally
        {
            payrollScenarioOpening = false;
        }
    }

    /// <summary>
    /// Saves a saved payslip's PDF where the user picks; name is the payslip's file name, with or
    /// without ".pdf". The result, with the size the server gave (zero when unknown), is shown on
    /// the current tab.
    /// </summary>
    private async Task SavePdfAsync(string name, byte[] pdf, long size, string title)
    {
        // Captured before the picker awaits, so the notice goes to the tab that was active when
        // the save began, even if the user switches tabs meanwhile.
        var tab = CurrentWorkspace;
        try
        {
            // Strips any extension from the suggestion, e.g. "slip-42.pdf" becomes "slip-42"; the
            // picker adds ".pdf" from the single type choice.
            var picker = new global::Windows.Storage.Pickers.FileSavePicker { SuggestedStartLocation = global::Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary, SuggestedFileName = System.IO.Path.GetFileNameWithoutExtension(name) };
            // A desktop WinUI app must tie the picker to its window handle before showing it.
            picker.FileTypeChoices.Add(title, [".pdf"]); WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
            // A null file means the user cancelled; the method returns without writing or showing
            // a notice.
            if (await picker.PickSaveFileAsync() is not { } target) return;
            await FileIO.WriteBytesAsync(target, pdf);
            // The size is formatted with N0 grouping, e.g. 12345 shows as "(12,345 bytes)." in an
            // English culture; a size of zero or less prints no byte count.
            SetNotice(tab, title + " saved" + (size > 0 ? $" ({size:N0} bytes)." : "."));
        }
        catch (Exception error) when (error is not OutOfMemoryException) { SetNotice(tab, Friendly(error)); }
    }

    /// <summary>
    /// Saves a text file of a saved payslip where the user picks: file ("Salary.ofx") names the
    /// kind and extension after the payslip's name.
    /// </summary>
    private async Task SaveTextAsync(string name, string file, string text, long size, string title)
    {
        var tab = CurrentWorkspace;
        try
        {
            // For name "slip-42" and file "Salary.ofx" the suggestion is "slip-42-Salary" and the
            // only type choice is ".ofx".
            var picker = new global::Windows.Storage.Pickers.FileSavePicker { SuggestedStartLocation = global::Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary, SuggestedFileName = name + "-" + System.IO.Path.GetFileNameWithoutExtension(file) };
            picker.FileTypeChoices.Add(title, [System.IO.Path.GetExtension(file)]); WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
            if (await picker.PickSaveFileAsync() is not { } target) return;
            await FileIO.WriteTextAsync(target, text);
            SetNotice(tab, title + " saved" + (size > 0 ? $" ({size:N0} bytes)." : "."));
        }
        catch (Exception error) when (error is not OutOfMemoryException) { SetNotice(tab, Friendly(error)); }
    }

    /// <summary>
    /// A second call while the dialog is open is ignored; the flag is set once the dialog shows and
    /// cleared when it closes.
    /// </summary>
    private async Task OpenSavedSlipAsync(long id)
    {
        // The flag is set further down and cleared by the dialog's Closed handler rather than by a
        // finally block. No await comes between this check and the set, so a second click on the
        // UI thread cannot slip past the check.
        if (savedSlipOpening) { return; }
        var owner = SessionOwner;
        // With no session, no token or offline mode, no connection is captured and the method
        // returns before any dialog is shown.
        var connection = session is null || activeToken is null || offlineMode ? null : CaptureConnection();
        // This local client shadows the window's api field; it is disposed when the method
        // returns, which is after the dialog has closed.
        using var api = connection?.Open();

        if (connection is null || api is null)
        {
            return;
        }

        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(connectionLifetime.Token);
        var detail = UI.Stack(new WorkspaceSkeleton());
        var dialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = "View slip", CloseButtonText = "Close", Content = new ScrollViewer { Content = detail, MaxHeight = 590, MinWidth = 460 } };
        dialog.Closed += (_, _) => { cancel.Cancel(); savedSlipOpening = false; };
        var opened = UI.ShowThemedAsync(dialog);
        savedSlipOpening = true;
        Exception? failure = null;

        try
        {
            var saved = await api.SavedPayslipAsync(id, cancel.Token);

            if (owner == SessionOwner && !cancel.IsCancellationRequested)
            {
                dialog.Title = $"{saved.Employee} · {saved.Period}";
                detail.Children.Clear();
                detail.Children.Add(UI.Text(saved.PaymentLabel, 14, true));
                detail.Children.Add(UI.Columns((UI.Muted(""), 1.4), (UI.Muted("Employee"), 1), (UI.Muted("Bank"), 1), (UI.Muted("Hardship"), 1)));

                foreach (var value in saved.Values)
                {
                    detail.Children.Add(UI.Columns((UI.Text(value.Label), 1.4), (UI.Text(value.Employee), 1), (UI.Text(value.Bank, 14, true), 1), (UI.Muted(value.Hardship), 1)));
                }

                foreach (var section in saved.Sections)
                {
                    var rows = UI.Stack();

                    foreach (var row in section.Rows)
                    {
                        rows.Children.Add(UI.Stack(UI.Text($"{row.Label} · {row.Value}"), UI.Muted(row.Detail)));
                    }

                    detail.Children.Add(new Expander { Header = section.Title, Content = rows, HorizontalAlignment = HorizontalAlignment.Left });
                }

                // The download actions use data already held in the fetched payslip, so they do
                // not depend on the client after it is disposed.
                detail.Children.Add(UI.Action("Download PDF", () => SavePdfAsync(saved.Name, saved.Pdf, saved.PdfSize, "Saved payslip PDF")));
                // The OFX text is built from the entries only when the button is clicked, not when
                // the dialog renders.
                detail.Children.Add(UI.Action("Download OFX", () => SaveTextAsync(saved.Name, "Salary.ofx", new Ofx().Document(saved.SalaryEntries), saved.SalaryFileSize, "Salary OFX")));
                detail.Children.Add(UI.Action("Download loan OFX", () => SaveTextAsync(saved.Name, "Loans.ofx", new Ofx().Document(saved.LoanEntries), saved.LoanFileSize, "Loan OFX")));

                // The hardship letter button appears only when both its bytes and its file name
                // are present; a missing size falls back to zero, so the notice omits the byte
                // count.
                if (saved.HardshipPdf is byte[] pdf && saved.HardshipFile is string file)
                {
                    detail.Children.Add(UI.Action("Download hardship letter", () => SavePdfAsync(file, pdf, saved.HardshipPdfSize ?? 0, "Hardship letter")));
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (!cancel.IsCancellationRequested)
            {
                detail.Children.Clear();
                detail.Children.Add(UI.Text(Friendly(exception), 14));
            }
        }
        catch (Exception exception)
        {
            failure = exception;
        }

        // Waiting for the dialog first means a held exception surfaces only after the user has
        // closed it.
        await opened;

        if (failure is not null)
        {
            throw failure;
        }
    }
}
