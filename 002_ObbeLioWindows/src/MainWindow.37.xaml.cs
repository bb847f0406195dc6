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
    private async Task OpenPayrollCorrection(long id)
    {
        var dialogState = new CorrectionDialogState();
        dialogState.Owner = this;
        // Linked to the connection lifetime so closing the dialog or dropping the connection both
        // cancel the load; disposed by the using block below.
        dialogState.cancel = CancellationTokenSource.CreateLinkedTokenSource(connectionLifetime.Token);
        using (dialogState.cancel)
        {
            string owner = SessionOwner;
            // A child action sets this to run after the dialog closes, since a second
            // ContentDialog cannot open while this one is showing.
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
            // Not awaited yet: loading proceeds while the skeleton is visible, and the dialog task
            // is joined in the finally block.
            var shown = UI.ShowThemedAsync(dialogState.dialog);
            try
            {
                try
                {
                    var state = new CorrectionState();
                    state.Dialog = dialogState;
                    state.data = await api.PayrollCorrectionAsync(id, dialogState.cancel.Token);
                    // The dialog may have been closed or the session switched while the request
                    // was pending; rendering then would write into a dead dialog or show another
                    // user's data.
                    if (dialogState.cancel.IsCancellationRequested || owner != SessionOwner)
                        return;
                    dialogState.dialog.Title = state.data.Employee + " · Correction #" + id.ToString();
                    body.Children.Clear();
                    body.Children.Add(UI.Muted(state.data.Period + " · " + state.data.Status));
                    body.Children.Add(UI.Text(state.data.Reason, 14, false));
                    body.Children.Add(CorrectionSettlementPanel(state.data, dialogState.Continue, dialogState.cancel.Token));
                    CorrectionMetrics(body, state.data.Metrics, state.data.Statutory);
                    if (state.data.DecisionReason != null)
                        body.Children.Add(UI.Text(state.data.DecisionReason + " · " + state.data.DecisionAt, 14, false));
                    body.Children.Add(UI.Action("Original paid payslip", state.OpenOriginalPayslip, false));
                    foreach (var dependent in state.data.Dependents)
                    {
                        var dependentState = new CorrectionDependentState();
                        dependentState.Correction = state;
                        dependentState.dependent = dependent;
                        body.Children.Add(UI.Action("Later payroll · " + dependentState.dependent.Period + " · " + dependentState.dependent.Status, dependentState.OpenDependent, false));
                    }
                    // Approve and reject are offered only when the server allows it; otherwise the
                    // array is empty and no decision buttons appear.
                    string[] actions = state.data.CanApprove ? new[] { "approved", "rejected" } : Array.Empty<string>();
                    foreach (string action in actions)
                    {
                        var decisionState = new CorrectionDecisionState();
                        decisionState.Correction = state;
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
                    // A failure caused by closing the dialog is not reported; only live dialogs
                    // replace their content with the error text.
                    if (!dialogState.cancel.IsCancellationRequested)
                    {
                        body.Children.Clear();
                        body.Children.Add(UI.Text(Friendly(ex), 14, false));
                    }
                }
            }
            finally
            {
                // Awaited in finally so the dialog has closed before the token source is disposed
                // and before any queued follow-up runs, even after a load failure or early return.
                await shown;
            }
            // The follow-up runs only if the signed-in owner is still the one captured at open, so
            // actions never carry over into a different session.
            if (dialogState.next != null && owner == SessionOwner)
                await dialogState.next();
        }
    }

    private async Task OpenPayrollCorrections(long? payslip)
    {
        var listState = new CorrectionListState();
        listState.Owner = this;
        listState.payslip = payslip;
        listState.cancel = CancellationTokenSource.CreateLinkedTokenSource(connectionLifetime.Token);
        using (listState.cancel)
        {
            listState.owner = SessionOwner;
            // Generation starts at zero; page loads presumably compare it to drop stale responses
            // when a newer page is requested.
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
            // The first page loads while the dialog is open; awaiting it before the dialog task
            // keeps the token source alive for the whole load.
            await listState.LoadPage(1);
            await shown;
            if (listState.next != null && listState.owner == SessionOwner)
                await listState.next();
        }
    }

    private async Task PayrollForm(string title, string submit, UIElement[] fields, string action, Func<object> body, Func<PayrollReceipt, Task>? afterSaved = null, Action? onSaved = null)
    {
        var formState = new PayrollFormState();
        formState.Owner = this;
        formState.body = body;
        formState.action = action;
        // The pending key and connection are captured before showing the dialog so post-save
        // checks refer to the state at open time.
        formState.pendingKey = PayrollPendingKey;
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
            // The richer follow-up runs only when a receipt came back, the same connection is
            // still active and the originating workspace tab is still open.
            if (formState.changed && afterSaved != null && formState.acknowledgement != null && SameConnection(formState.connection) && !formState.tab.Closed)
            {
                await LoadArea(null);
                await afterSaved(formState.acknowledgement);
                return;
            }
            // Without a usable receipt or follow-up, onSaved takes over the refresh and the area
            // reload is skipped.
            if (formState.changed && onSaved != null)
            {
                onSaved();
                return;
            }
            bool reload = formState.changed;
            // Even when nothing saved, a stored pending payroll entry means a submission may have
            // gone through, so the area is reloaded anyway.
            if (!reload)
                reload = await store.ReadAsync<PayrollPending>(formState.pendingKey) != null;
            if (reload)
                await LoadArea(null);
        }
    }

    private async Task LoadPayrollProfiles(CancellationToken ct)
    {
        var profileState = new PayrollProfileState();
        profileState.Owner = this;
        profileState.settings = await api.PayrollProfilesAsync(ct);
        // Checked again after the await so a cancelled navigation does not add sections to a
        // content area now showing something else.
        ct.ThrowIfCancellationRequested();
        var buttons = new List<Button>
        {
            UI.Action("Configuration checks", OpenPayrollChecks, false),
            UI.Action("Compliance calendar", OpenComplianceCalendar, false),
        };
        if (profileState.settings.CanManage)
        {
            CurrentSession? current = session;
            // Settings buttons need both the server's CanManage flag and the session's write
            // capability; either alone is not enough.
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
}
