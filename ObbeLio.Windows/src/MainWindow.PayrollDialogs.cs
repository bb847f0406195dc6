/*
 * Opens payroll dialogs: the detail of one correction, a paged list of corrections, a generic
 * payroll form that sends one write, and the calculation profile section of the page. Each dialog
 * keeps its fields in a small state class whose methods are the handlers its buttons call. A
 * dialog that leads to another screen stores a follow-up in `next` and hides itself. The opener
 * waits for the close and then runs the follow-up, but only if the session owner is unchanged.
 * Cancellation sources are linked to the connection lifetime and cancelled on close, so answers
 * that arrive late are dropped.
 */
using System;
using System.Collections.Generic;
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
    /// Shows the dialog at once with a skeleton, loads the correction while it is open, then
    /// replaces the body with details and buttons. Returns only after the dialog has closed and any
    /// chosen follow-up has finished.
    /// </summary>
    private async Task OpenPayrollCorrection(long id)
    {
        var dialogState = new CorrectionDialogState();
        dialogState.window = this;
        // Cancelled either when the connection lifetime ends or when the dialog closes through
        // OnClosed.
        dialogState.cancel = CancellationTokenSource.CreateLinkedTokenSource(connectionLifetime.Token);
        using (dialogState.cancel)
        {
            // Captured before the await, so a response or follow-up that belongs to a session
            // which has since changed is ignored.
            string owner = SessionOwner;
            dialogState.next = null;
            StackPanel body = UI.Stack(new WorkspaceSkeleton());
            dialogState.dialog = new ContentDialog
            {
                XamlRoot = Root.XamlRoot,
                Title = "Payroll correction",
                CloseButtonText = "Close",
                Content = new ScrollViewer { Content = body, MinWidth = 450, MaxHeight = 590 },
            };
            dialogState.dialog.Closed += dialogState.OnClosed;
            // The show task is not awaited yet, so the load runs while the dialog is visible.
            var shown = UI.ShowThemedAsync(dialogState.dialog);
            try
            {
                try
                {
                    var state = new CorrectionState();
                    state.dialog = dialogState;
                    state.data = await api.PayrollCorrectionAsync(id, dialogState.cancel.Token);
                    // If the dialog was already closed or the session changed, the skeleton is
                    // left as it is; the finally block still waits for the close.
                    if (dialogState.cancel.IsCancellationRequested || owner != SessionOwner)
                        return;
                    dialogState.dialog.Title = state.data.Employee + " · Correction #" + id.ToString();
                    body.Children.Clear();
                    body.Children.Add(UI.Muted(state.data.Period + " · " + state.data.Status));
                    body.Children.Add(UI.Text(state.data.Reason, 14, false));
                    // The settlement panel receives Continue, so its own actions can close this
                    // dialog and hand over a follow-up in the same way as the buttons below.
                    body.Children.Add(CorrectionSettlementPanel(state.data, dialogState.Continue, dialogState.cancel.Token));
                    CorrectionMetrics(body, state.data.Metrics, state.data.Statutory);
                    if (state.data.DecisionReason != null)
                        body.Children.Add(UI.Text(state.data.DecisionReason + " · " + state.data.DecisionAt, 14, false));
                    body.Children.Add(UI.Action("Original paid payslip", state.OpenOriginalPayslip, false));
                    // Each dependent gets its own state object, so every button opens the payslip
                    // of its own later payroll.
                    foreach (var dependent in state.data.Dependents)
                    {
                        var dependentState = new CorrectionDependentState();
                        dependentState.correction = state;
                        dependentState.dependent = dependent;
                        body.Children.Add(UI.Action("Later payroll · " + dependentState.dependent.Period + " · " + dependentState.dependent.Status, dependentState.OpenDependent, false));
                    }
                    // Approve and reject buttons appear only when the server reports CanApprove;
                    // each one gets a separate decision state that carries its action string.
                    string[] actions = state.data.CanApprove ? new[] { "approved", "rejected" } : Array.Empty<string>();
                    foreach (string action in actions)
                    {
                        var decisionState = new CorrectionDecisionState();
                        decisionState.correction = state;
                        decisionState.action = action;
                        body.Children.Add(UI.Action(decisionState.action == "approved" ? "Approve correction" : "Reject correction", decisionState.Decide, false));
                    }
                    if (state.data.CanCancel)
                        body.Children.Add(UI.Action("Cancel proposal", state.CancelProposal, false));
                    body.Children.Add(UI.Action("Correction help", () => ProductHelp("payroll-corrections"), false));
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // A failure is shown only while the dialog is still open; once it has closed,
                    // the error is dropped.
                    if (!dialogState.cancel.IsCancellationRequested)
                    {
                        body.Children.Clear();
                        body.Children.Add(UI.Text(Friendly(ex), 14, false));
                    }
                }
            }
            finally
            {
                // Waiting for the close here, even after the early return or a caught error, keeps
                // the using block from disposing the cancellation source while OnClosed may still
                // call Cancel on it.
                await shown;
            }
            // The follow-up runs only after the dialog is gone, and is skipped if another session
            // owner took over while it was open.
            if (dialogState.next != null && owner == SessionOwner)
                await dialogState.next();
        }
    }

    /// <summary>
    /// Shows a paged list of corrections for the given payslip value and loads page 1 while the
    /// dialog is open. Choosing a row stores a follow-up that opens the detail dialog after this
    /// one closes.
    /// </summary>
    private async Task OpenPayrollCorrections(long? payslip)
    {
        var listState = new CorrectionListState();
        listState.window = this;
        listState.payslip = payslip;
        listState.cancel = CancellationTokenSource.CreateLinkedTokenSource(connectionLifetime.Token);
        using (listState.cancel)
        {
            listState.owner = SessionOwner;
            listState.generation = 0;
            listState.next = null;
            listState.body = UI.Stack();
            listState.dialog = new ContentDialog
            {
                XamlRoot = Root.XamlRoot,
                Title = "Payroll corrections",
                CloseButtonText = "Close",
                Content = new ScrollViewer { Content = listState.body, MinWidth = 450, MaxHeight = 590 },
            };
            listState.dialog.Closed += listState.OnClosed;
            var shown = UI.ShowThemedAsync(listState.dialog);
            // LoadPage catches its own failures, so this await does not stop the method from
            // waiting for the close below.
            await listState.LoadPage(1);
            await shown;
            if (listState.next != null && listState.owner == SessionOwner)
                await listState.next();
        }
    }

    /// <summary>
    /// Shows the fields in a dialog; `body` builds the payload on each submit and `action` names
    /// the write. After the close there are three outcomes. With afterSaved, a receipt, the same
    /// connection and an open tab, the area is reloaded and then afterSaved runs. Otherwise, if
    /// something changed and onSaved is given, only onSaved runs. In any other case the area
    /// reloads when something changed or a pending record is still stored.
    /// </summary>
    private async Task PayrollForm(string title, string submit, UIElement[] fields, string action, Func<object> body, Action? onSaved = null, Func<PayrollReceipt, Task>? afterSaved = null)
    {
        var formState = new PayrollFormState();
        formState.window = this;
        formState.body = body;
        formState.action = action;
        formState.pendingKey = PayrollPendingKey;
        // The connection is captured when the form opens; the client made from it serves every
        // submit and is disposed once the dialog has closed.
        formState.connection = CaptureConnection();
        formState.client = formState.connection.Open();
        using (formState.client)
        {
            formState.tab = CurrentWorkspace;
            formState.error = UI.Text("", 14, false);
            StackPanel content = UI.Stack(fields);
            content.Children.Add(formState.error);
            formState.dialog = new ContentDialog
            {
                XamlRoot = Root.XamlRoot,
                Title = title,
                PrimaryButtonText = submit,
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                Content = new ScrollViewer { Content = content, MaxHeight = 530 },
            };
            formState.changed = false;
            formState.acknowledgement = null;
            formState.dialog.PrimaryButtonClick += formState.OnSubmit;
            await UI.ShowThemedAsync(formState.dialog);
            // afterSaved is skipped if the connection was replaced or the tab closed while the
            // dialog was open; the later branches then decide what happens.
            if (formState.changed && afterSaved != null && formState.acknowledgement != null && SameConnection(formState.connection) && !formState.tab.Closed)
            {
                await LoadArea(null);
                await afterSaved(formState.acknowledgement);
                return;
            }
            if (formState.changed && onSaved != null)
            {
                onSaved();
                return;
            }
            bool reload = formState.changed;
            // Even when nothing was saved, a pending record left by an attempt whose answer never
            // arrived still causes a reload.
            if (!reload)
                reload = await store.ReadAsync<PayrollPending>(formState.pendingKey) != null;
            if (reload)
                await LoadArea(null);
        }
    }

    /// <summary>
    /// Fetches the profile settings, builds the action row and adds sections to ContentArea. The
    /// buttons that change settings need both the server's CanManage flag and the session
    /// capability "payroll.settings.write".
    /// </summary>
    private async Task LoadPayrollProfiles(CancellationToken ct)
    {
        var profileState = new PayrollProfileState();
        profileState.window = this;
        profileState.settings = await api.PayrollProfilesAsync(ct);
        // Stops before touching ContentArea if the load was cancelled while the request was in
        // flight.
        ct.ThrowIfCancellationRequested();
        var buttons = new List<Button>
        {
            UI.Action("Configuration checks", OpenPayrollChecks, false),
            UI.Action("Compliance calendar", OpenComplianceCalendar, false),
        };
        if (profileState.settings.CanManage)
        {
            CurrentSession? current = session;
            if (current != null && Enumerable.Contains(current.Capabilities, "payroll.settings.write"))
            {
                buttons.Add(UI.Action("Company details", profileState.OpenCompanyDetails, false));
                buttons.Add(UI.Action("Statutory details", profileState.OpenStatutoryDetails, false));
            }
        }
        if (profileState.settings.Packs.Count > 0)
            buttons.Add(UI.Action("Payroll & HR policies", profileState.OpenPolicies, false));
        if (profileState.settings.CanManage)
        {
            CurrentSession? current = session;
            if (current != null && Enumerable.Contains(current.Capabilities, "payroll.settings.write"))
                buttons.Insert(0, UI.Action("Change calculation profile", profileState.ChangeProfile, true));
        }
        buttons.Add(UI.Action("Help", profileState.OpenHelp, false));
        ContentArea.Children.Add(UI.Section(UI.Stack(UI.SectionTitle("Calculation profile"), UI.Actions(buttons.ToArray()))));
        if (profileState.settings.History.Count == 0)
            ContentArea.Children.Add(UI.Muted("Existing payroll calculations are active."));
        // History rows are listed in the reverse of the order the server returned them. A missing
        // EffectiveUntil shows as "Current", and any mode other than "policy" shows as "Existing
        // payroll".
        if (profileState.settings.History.Count > 0)
            ContentArea.Children.Add(UI.Section(UI.Stack(UI.SectionTitle("Profile history"), UI.Table(new[]
            {
                "Profile",
                "Effective from",
                "Effective until",
                "Reason"
            }, Enumerable.Reverse(profileState.settings.History).Select(profile => new[]
            {
                profile.Mode == "policy" ? "Policy payroll" : "Existing payroll",
                profile.EffectiveFrom,
                profile.EffectiveUntil ?? "Current",
                profile.Reason
            })))));
        if (profileState.settings.Packs.Count == 0)
            ContentArea.Children.Add(UI.Muted("No published compliance packs are available yet."));
    }

    /// <summary>
    /// Holds one form dialog's state across submits; `changed` and `acknowledgement` are read by
    /// PayrollForm after the close.
    /// </summary>
    private sealed class PayrollFormState
    {
        public MainWindow window = null!;
        public Func<object> body = null!;
        public string action = "";
        public string pendingKey = "";
        public ObbeLio.Windows.Infrastructure.NativeConnection connection = null!;
        public ObbeLioApi client = null!;
        public WorkspacePage tab = null!;
        public TextBlock error = null!;
        public ContentDialog dialog = null!;
        public bool changed;
        public PayrollReceipt? acknowledgement;
        // One operation id per attempt: it is kept after an answer that never arrived, so sending
        // again replays the same change instead of making a second one.
        Guid operation = Guid.NewGuid();
        bool busy;

        /// <summary>
        /// Runs as async void because it is an event handler. The deferral keeps the dialog waiting
        /// until the write finishes, and the dialog closes only if Cancel is set back to false.
        /// </summary>
        internal async void OnSubmit(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // The dialog stays open until the server confirms the change.
            args.Cancel = true;
            // Ignores clicks while a send is in flight.
            if (busy) return;
            object payload;
            // The form's own checks throw with the message the user needs.
            try { payload = body(); }
            catch (Exception invalid) when (invalid is ArgumentException or InvalidOperationException or FormatException) { error.Text = invalid.Message; return; }
            // The deferral is taken only after the payload is built; a validation error returns
            // before any await, so none is needed there.
            var deferral = args.GetDeferral();
            busy = true;
            sender.IsPrimaryButtonEnabled = false;
            error.Text = "Saving…";
            try
            {
                // The operation is remembered before it is sent, so a lost answer leaves a change
                // that payroll home can check or stop before another one starts.
                await window.store.SaveAsync(pendingKey, new PayrollPending(operation, action));
                // The same operation id is sent on every retry until the server answers or
                // refuses.
                acknowledgement = await client.PayrollWriteAsync(action, payload, operation, window.connectionLifetime.Token);
                window.store.Remove(pendingKey);
                changed = true;
                // The receipt message is stored for the page only if the user is still on the tab
                // the form was opened from.
                if (SameTab()) window.payrollMessage = acknowledgement.Message;
                args.Cancel = false;
            }
            catch (Exception refused) when (refused is ApiException or ArgumentException)
            {
                // The server answered, or the client refused the action before sending it, so
                // nothing is pending and the next attempt is a new one.
                window.store.Remove(pendingKey);
                operation = Guid.NewGuid();
                error.Text = Friendly(refused);
            }
            catch (Exception failure) when (failure is not OutOfMemoryException)
            {
                // Any other failure, such as a timeout, a lost connection or cancellation, leaves
                // both the pending record and the operation id in place for the next attempt.
                error.Text = Friendly(failure);
            }
            finally
            {
                busy = false;
                sender.IsPrimaryButtonEnabled = true;
                // Cancel is still true on every failure path, so the dialog stays open with the
                // error shown and the button enabled again.
                deferral.Complete();
            }
        }

        /// <summary>
        /// Compares by reference, so a different page object for the same workspace does not match.
        /// </summary>
        bool SameTab() => tab is not null && ReferenceEquals(window.CurrentWorkspace, tab);
    }

    /// <summary>
    /// Handlers for the profile buttons; each one starts its dialog and discards the task.
    /// </summary>
    private sealed class PayrollProfileState
    {
        public MainWindow window = null!;
        public PayrollProfileSettings settings = null!;

        internal void ChangeProfile() => _ = window.PayrollProfileForm(settings);
        internal void OpenCompanyDetails() => _ = window.CompanySetup("organisation");
        internal void OpenStatutoryDetails() => _ = window.CompanySetup("statutory");
        internal void OpenPolicies() => _ = window.PolicyTermsChoose(settings, null);
        internal void OpenHelp() => ProductHelp("payroll-accuracy-settings");
    }

    /// <summary>
    /// Shared by every button of one detail dialog, so any of them can set the single follow-up.
    /// </summary>
    private sealed class CorrectionDialogState
    {
        public MainWindow window = null!;
        public CancellationTokenSource cancel = null!;
        public Func<Task>? next;
        public ContentDialog dialog = null!;

        /// <summary>
        /// Closing by any means cancels a load that is still running.
        /// </summary>
        internal void OnClosed(ContentDialog sender, ContentDialogClosedEventArgs args) => cancel.Cancel();

        /// <summary>
        /// Keeps the follow-up and closes the dialog; the follow-up runs once it has closed, since
        /// a second ContentDialog cannot open while this one shows.
        /// </summary>
        internal void Continue(Func<Task> action)
        {
            next = action;
            dialog.Hide();
        }
    }

    /// <summary>
    /// Ties the loaded detail to the dialog, so its buttons hand follow-ups to Continue.
    /// </summary>
    private sealed class CorrectionState
    {
        public CorrectionDialogState dialog = null!;
        public CorrectionDetail data = null!;

        internal void OpenOriginalPayslip() => dialog.Continue(() => dialog.window.ViewPayslip(data.PayslipId));
        internal void CancelProposal() => dialog.Continue(() => dialog.window.DecidePayrollCorrection(data, "cancelled"));
    }

    /// <summary>
    /// One instance per later payroll of the correction.
    /// </summary>
    private sealed class CorrectionDependentState
    {
        public CorrectionState correction = null!;
        public CorrectionDependent dependent = null!;

        internal void OpenDependent() => correction.dialog.Continue(() => correction.dialog.window.ViewPayslip(dependent.PayslipId));
    }

    /// <summary>
    /// One instance per decision button, carrying "approved" or "rejected".
    /// </summary>
    private sealed class CorrectionDecisionState
    {
        public CorrectionState correction = null!;
        public string action = "";

        internal void Decide() => correction.dialog.Continue(() => correction.dialog.window.DecidePayrollCorrection(correction.data, action));
    }

    /// <summary>
    /// State of the list dialog; `generation` counts page requests, so only the newest one may
    /// update the body.
    /// </summary>
    private sealed class CorrectionListState
    {
        public MainWindow window = null!;
        public long? payslip;
        public CancellationTokenSource cancel = null!;
        public string owner = "";
        public int generation;
        public Func<Task>? next;
        public StackPanel body = null!;
        public ContentDialog dialog = null!;

        internal void OnClosed(ContentDialog sender, ContentDialogClosedEventArgs args) => cancel.Cancel();

        internal async Task LoadPage(int page)
        {
            // A response is shown only if no later page was asked for meanwhile.
            int loading = ++generation;
            body.Children.Clear();
            body.Children.Add(new WorkspaceSkeleton());
            try
            {
                var list = await window.api.PayrollCorrectionsAsync(payslip, page, cancel.Token);
                // Drops the result if the dialog closed, the session owner changed or a newer page
                // was requested.
                if (cancel.IsCancellationRequested || owner != window.SessionOwner || loading != generation) return;
                body.Children.Clear();
                if (list.Items.Count == 0) body.Children.Add(UI.Muted("No payroll corrections yet."));
                foreach (var row in list.Items)
                {
                    // Each row's button stores a follow-up that opens that correction and hides
                    // the list; the detail dialog opens after the list has closed.
                    body.Children.Add(UI.Panel(UI.Text($"Correction #{row.Id} · {row.Status}", 15, true), UI.Muted($"{row.Direction} · {row.Net} · {row.CreatedAt}"), UI.Muted(row.Reason),
                        UI.Action("Open correction", () => { next = () => window.OpenPayrollCorrection(row.Id); dialog.Hide(); }, false)));
                }
                // The pager appears only when there is more than one page. Its task is discarded,
                // which is safe here because LoadPage handles its own errors.
                if (list.Pages > 1) body.Children.Add(UI.Pager(list.Page, list.Pages, other => _ = LoadPage(other)));
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Errors from an older request are dropped as well, so they cannot replace a newer
                // page.
                if (cancel.IsCancellationRequested || loading != generation) return;
                body.Children.Clear();
                body.Children.Add(UI.Text(Friendly(ex), 14, false));
                // Retries the same page number, and starts a new generation.
                body.Children.Add(UI.Action("Try again", () => _ = LoadPage(page), false));
            }
        }
    }
}
