/*
 * Builds the dialogs and panels for a record's connected work and for payroll correction
 * settlements. The reconciliation form builds its controls and hands them to a
 * ReconciliationControls object, whose Prepare step PayrollForm calls on save. ConnectedRecordWork
 * fetches a record's linked metrics, actions and groups and renders them. Each action button goes
 * through FollowRecordAction, which opens a draft, a workspace, a money batch or a web address.
 * The correction forms read the correction's Settlement, fail early when it is missing, and return
 * a payload carrying its Revision for PayrollForm to submit under correction-settlements. Work
 * tied to a connection captures it first and drops its result once SameConnection reports a
 * change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ObbeLio.Core;
using ObbeLio.Windows.Infrastructure;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Core;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;

namespace ObbeLio.Windows;

public sealed partial class MainWindow : Window
{
    private async Task ComplianceReconciliationForm(ComplianceCalendar calendar, ComplianceDeadline item)
    {
        // The flag stops a second form from opening while one is already open. It is cleared in
        // finally, so a form that fails to build still allows another try.
        if (reconciliationOpening) return;
        reconciliationOpening = true;
        // Linking to connectionLifetime stops form requests when the connection ends. The finally
        // block also cancels this source once the dialog returns, which stops any compare still
        // running.
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(connectionLifetime.Token);
        try
        {
            // The form's state and its compare, history and save steps live in
            // ReconciliationControls.
            var form = new ReconciliationControls { window = this, calendar = calendar, item = item, cancel = cancel, owner = SessionOwner };
            var basis = new ComboBox
            {
                Header = "Compare payroll using",
                SelectedIndex = 0,
                ItemsSource = new[]
                {
                    "Approved payroll for this payroll month",
                    "Salaries paid during this month"
                }
            };
            basis.HorizontalAlignment = HorizontalAlignment.Stretch;
            // The two arrays pair by index: component key i is shown with label names[i].
            var amountKeys = new[] { "paye", "napsa_total", "nhima_total", "sdl_employer" };
            var names = new[] { "PAYE", "NAPSA employee + employer", "NHIMA employee + employer", "Skills Development Levy" };
            // Each checkbox carries its component code in Tag, which the compare step reads.
            var choices = amountKeys.Select((key, i) => new CheckBox { Content = names[i], Tag = key }).ToArray();
            form.basis = basis;
            form.choices = choices;
            form.results = UI.Stack();
            form.reason = new TextBox { Header = "Reconciliation notes", AcceptsReturn = true, MaxLength = 2000, MinHeight = 70 };
            form.confirm = new CheckBox { Content = "I checked the recognition basis and original authority statement" };
            // Changing the basis clears the review and unticks every amount, so a saved comparison
            // always matches the basis it was made on. A basis change made during a request leaves
            // the boxes ticked, and drops that request's reply by moving the generation on.
            basis.SelectionChanged += (_, _) => { form.review = null; if (form.loading) { form.generation++; form.results.Children.Clear(); } else foreach (var choice in choices) choice.IsChecked = false; };
            // Ticking or unticking any amount also clears the review, so an earlier comparison
            // cannot be kept for a different set of components.
            foreach (var choice in choices) { choice.Checked += (_, _) => form.review = null; choice.Unchecked += (_, _) => form.review = null; }
            // The task from Load is discarded, so the button does not wait for the comparison to
            // finish.
            form.preview = UI.Action("Compare amounts", () => _ = form.Load());
            var forms = new List<UIElement> { UI.Text($"{item.Title} · {calendar.Period}", 18, true), basis };
            forms.AddRange(choices);
            forms.Add(form.preview);
            forms.Add(form.results);
            forms.Add(form.reason);
            forms.Add(form.confirm);
            forms.Add(UI.Action("Reconciliation help", () => ProductHelp("payroll-reconciliation")));
            // PayrollForm shows these controls and calls form.Prepare to build the saved payload.
            await PayrollForm("Reconcile statutory payment", "Save reconciliation", forms.ToArray(), "compliance-reconciliation", form.Prepare);
        }
        finally { cancel.Cancel(); reconciliationOpening = false; }
    }

    private async Task ConnectedRecordWork(WorkspacePage tab, string resource, long id, CancellationToken ct)
    {
        // The connection is captured before the await so the reply can be checked against the live
        // connection afterwards.
        var owner = CaptureConnection();
        using var client = owner.Open();
        var connections = await client.ConnectionsAsync(resource, id, ct);
        ct.ThrowIfCancellationRequested();
        // A reply that arrives after the connection changed or the tab closed is dropped without
        // touching the UI.
        if (!SameConnection(owner) || tab.Closed) return;
        var panel = new StackPanel { Spacing = 16 };
        panel.Children.Add(UI.Text("Connected work", 20, true));
        if (connections.Metrics.Count > 0)
        {
            // Each metric becomes an equal-weight column, with its label above its value.
            panel.Children.Add(UI.Columns(connections.Metrics.Select(m => ((UIElement)UI.Stack(
                UI.Muted(m.Label),
                UI.Text(m.Value, 20, true)),
                1D)).ToArray()));
        }
        if (connections.Actions.Count > 0)
        {
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            foreach (var action in connections.Actions)
            {
                actions.Children.Add(UI.Action(action.Label, () => FollowRecordAction(action), true));
            }
            // The action row scrolls sideways only, so many actions stay on one line instead of
            // making the panel taller.
            panel.Children.Add(new ScrollViewer
            {
                Content = actions,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                VerticalScrollMode = ScrollMode.Disabled
            });
        }
        foreach (var group in connections.Groups)
        {
            // The first entry is a heading that is used only to collect the links below it.
            var content = new List<UIElement> { UI.Text($"{group.Label} · {group.Total}", 15, true) };
            foreach (var link in group.Items)
            {
                content.Add(UI.Action(link.Label, () => OpenRecord(link.Resource, link.Id, link.Label)));
            }
            // Total can exceed the returned links. For example, Total 25 with 10 items adds
            // "Showing 10 most recent linked records."
            if (group.Total > group.Items.Count) content.Add(UI.Muted($"Showing {group.Items.Count} most recent linked records."));
            // Skip(1) drops the heading from the body because the Expander header already shows
            // the same label and total.
            panel.Children.Add(new Expander
            {
                Header = $"{group.Label} · {group.Total}",
                Content = UI.Stack(content.Skip(1).ToArray()),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            });
        }
        // Nothing is added when the server returns no metrics, actions or groups. The panel goes
        // into the body being built for this load, which replaces tab.Body when the load commits.
        if (connections.Actions.Count > 0 || connections.Groups.Count > 0 || connections.Metrics.Count > 0) ContentArea.Children.Add(UI.Panel(panel));
    }

    private async Task FollowRecordAction(RecordConnectionAction action)
    {
        try
        {
            // Each kind that needs an Id matches only when Id is present. Without an Id, the
            // action falls through the later checks and ends at the web-address path.
            if (action.Kind == "bill-time" && action.Id is { } billId)
            {
                // The three draft kinds share one pattern: fetch a draft, then open it as a new
                // record only if the connection is unchanged. They use CancellationToken.None, so
                // the request finishes even if the source page closes.
                var owner = CaptureConnection();
                using var client = owner.Open();
                var draft = await client.ProjectInvoiceDraftAsync(billId, CancellationToken.None);
                if (SameConnection(owner)) NewRecord(draft.Definition, draft.Values, draft.Source, draft.Summary);
                return;
            }
            if (action.Kind == "convert-quotation" && action.Id is { } quoteId)
            {
                var owner = CaptureConnection();
                using var client = owner.Open();
                var draft = await client.InvoiceDraftAsync(quoteId, CancellationToken.None);
                if (SameConnection(owner)) NewRecord(draft.Definition, draft.Values, draft.Source, draft.Summary);
                return;
            }
            if (action.Kind == "hire" && action.Id is { } offerId)
            {
                var owner = CaptureConnection();
                using var client = owner.Open();
                var draft = await client.HireDraftAsync(offerId, CancellationToken.None);
                if (SameConnection(owner)) NewRecord(draft.Definition, draft.Values, draft.Source, draft.Summary);
                return;
            }
            if (action.Kind == "create")
            {
                var catalog = await GetWorkspaceCatalog(CancellationToken.None);
                // A catalog entry is used only when its key matches and it still grants create
                // permission. Otherwise the user is told to refresh.
                var resource = catalog.Resources.FirstOrDefault(r => r.Key == action.Resource && r.Permissions.Create);
                if (resource is null) throw new InvalidOperationException("Your access changed. Refresh this workspace.");
                NewRecord(resource, action.Defaults);
                return;
            }
            if (action.Kind == "salary" && action.Id is { } employeeId)
            {
                OpenWorkspace("payroll", "Salary & payroll", $"payroll-employee:{employeeId}");
                // The null-forgiving access assumes OpenWorkspace leaves a selected workspace. The
                // focus and tab are set before ReloadWorkspace, so the reload uses them.
                selectedWorkspace!.FocusEmployee = employeeId;
                selectedWorkspace.PayrollTab = "salaries";
                ReloadWorkspace(selectedWorkspace);
                return;
            }
            // A money action navigates to the fixed dalnomex-pay page and ignores the action's Id.
            if (action.Kind == "money") { Navigate("dalnomex-pay"); return; }
            if (action.Kind == "money-batch" && action.Id is { } batchId)
            {
                await OpenMoneyBatch(batchId);
                return;
            }
            // WebUrl is resolved against api.Origin. The result must use https, match the origin's
            // host and port, carry no user info, and have a path under /account/. A relative
            // "/account/x" passes, while an absolute address on another host fails and shows the
            // notice.
            if (!Uri.TryCreate(api.Origin, action.WebUrl, out var url) || url.Scheme != Uri.UriSchemeHttps || url.Host != api.Origin.Host || url.Port != api.Origin.Port || !string.IsNullOrEmpty(url.UserInfo) || !url.AbsolutePath.StartsWith("/account/", StringComparison.Ordinal)) throw new InvalidOperationException("This linked address is not a trusted ObbeLio workspace.");
            // UseShellExecute hands the address to the system's default handler instead of
            // starting it as a program.
            Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception error) when (error is not OutOfMemoryException) { await ShowNoticeAsync("Could not open linked work", Friendly(error)); }
    }

    private StackPanel CorrectionSettlementPanel(CorrectionDetail data, Action<Func<Task>> follow, CancellationToken ct)
    {
        // The scope pages the settlement history and renders each page with AppendCash; its
        // actions hand their forms to follow, which opens them once the correction dialog closes.
        var scope = new CorrectionSettlementScope { window = this, data = data, follow = follow, ct = ct, owner = SessionOwner, body = UI.Stack() };
        // show renders a settlement into scope.body. The initial settlement is shown at once when
        // present; otherwise the panel starts empty.
        scope.show = cash => AppendCash(scope.body, data, cash, scope);
        if (data.Settlement is { } settlement) scope.show(settlement);
        return scope.body;
    }

    private Task CorrectionPaymentForm(CorrectionDetail data)
    {
        // Every correction form needs the settlement's revision, so a missing settlement asks the
        // user to refresh.
        var cash = data.Settlement ?? throw new InvalidOperationException("Refresh this correction.");
        var confirm = new CheckBox { Content = "Prepare this additional salary for the existing payment workflow" };
        // After saving, the receipt's payslip opens when it names one; otherwise the correction
        // detail reopens.
        return PayrollForm("Additional salary", "Prepare payment", new UIElement[] { UI.Text($"{data.Employee} · {data.Period}", 18, true), UI.Text(cash.Outstanding, 24, true), confirm }, "correction-settlements", () =>
        {
            if (!confirm.IsChecked.GetValueOrDefault()) throw new ArgumentException("Confirm the additional salary amount.");
            // expected sends the settlement revision this form was built from, tying the request
            // to that state.
            return new { action = "payment", payslipId = data.PayslipId, expected = cash.Revision, confirmed = true };
        }, null, receipt => receipt.PayslipId is { } id ? ViewPayslip(id) : PayrollCorrectionDetail(data.Id));
    }

    private Task CorrectionRecoveryForm(CorrectionDetail data)
    {
        var cash = data.Settlement ?? throw new InvalidOperationException("Refresh this correction.");
        // An account is preselected only when exactly one exists. With none or several, the user
        // must pick one, and the save check rejects an empty choice.
        var account = new ComboBox { Header = "Receiving bank or cash account", ItemsSource = cash.Accounts, SelectedIndex = cash.Accounts.Count == 1 ? 0 : -1, HorizontalAlignment = HorizontalAlignment.Stretch };
        // The outstanding minor-unit amount is prefilled as positive major units. For example,
        // -12550 becomes 125.50.
        var amount = PayrollAmount("Money already received (ZMW)", Math.Abs(cash.OutstandingMinor) / 100m);
        // MaxDate keeps the receipt date from being later than when the form opened.
        var date = new CalendarDatePicker { Header = "Date received", Date = DateTimeOffset.Now, MaxDate = DateTimeOffset.Now };
        var reference = new TextBox { Header = "Original receipt reference", MaxLength = 191 };
        var reason = new TextBox { Header = "Evidence or recovery notes", AcceptsReturn = true, MaxLength = 2000, MinHeight = 70 };
        var confirm = new CheckBox { Content = "The company has already received this money from the employee" };
        var items = new List<UIElement> { UI.Text(data.Employee, 18, true), account, amount, date, reference, reason, confirm, UI.Action("Recovery help", () => ProductHelp("payroll-corrections")) };
        // With no accounts to choose from, the hint is inserted at index 1, directly under the
        // employee name.
        if (cash.Accounts.Count == 0) items.Insert(1, UI.Muted("Add an active ZMW receiving account in Finance."));
        return PayrollForm("Record employee recovery", "Record receipt", items.ToArray(), "correction-settlements", () =>
        {
            // Account, date, confirmation, reference and notes are all required. Any one missing
            // blocks the save with the same message.
            if (account.SelectedItem is not CorrectionBankAccount receiving || date.Date is null || !confirm.IsChecked.GetValueOrDefault() || string.IsNullOrWhiteSpace(reference.Text) || string.IsNullOrWhiteSpace(reason.Text)) throw new ArgumentException("Choose the receiving account and confirm the actual receipt evidence.");
            // The invariant culture keeps the date in Gregorian yyyy-MM-dd form whatever the
            // user's regional settings. The text fields are trimmed before sending.
            return new { action = "recovery", payslipId = data.PayslipId, expected = cash.Revision, accountId = receiving.Id, amount = PolicyTermValues.Number(amount.Text, 2), receivedDate = date.Date.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), reference = reference.Text.Trim(), reason = reason.Text.Trim(), confirmed = true };
        }, null, receipt => PayrollCorrectionDetail(data.Id));
    }

    private Task CorrectionCancelForm(CorrectionDetail data, CorrectionCashEntry row, bool recovery)
    {
        var cash = data.Settlement ?? throw new InvalidOperationException("Refresh this correction.");
        // The recovery flag chooses the labels here and the action sent on save.
        var reason = new TextBox { Header = recovery ? "Reason the receipt was recorded incorrectly" : "Cancellation reason", AcceptsReturn = true, MaxLength = 2000, MinHeight = 70 };
        var confirm = new CheckBox { Content = recovery ? "Correct this recorded receipt with a retained bank counter-entry" : "Cancel this unpaid instruction and retain its history" };
        return PayrollForm(recovery ? "Correct recorded recovery" : "Cancel unpaid correction", recovery ? "Correct receipt" : "Cancel instruction", new UIElement[] { UI.Text($"{data.Employee} · {row.Amount}", 14), reason, confirm }, "correction-settlements", () =>
        {
            if (!confirm.IsChecked.GetValueOrDefault() || string.IsNullOrWhiteSpace(reason.Text)) throw new ArgumentException("Record and confirm the correction reason.");
            // A recovery correction names the cash entry by row.Id, while a payment cancellation
            // names it by row.CashPayslipId.
            return recovery ? new { action = "cancel_recovery", payslipId = data.PayslipId, expected = cash.Revision, entryId = row.Id, reason = reason.Text.Trim(), confirmed = true } : new { action = "cancel_payment", payslipId = data.PayslipId, expected = cash.Revision, paymentId = row.CashPayslipId, reason = reason.Text.Trim(), confirmed = true };
        }, null, receipt => PayrollCorrectionDetail(data.Id));
    }

}
