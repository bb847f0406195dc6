/*
 * Builds the Dalnomex Pay money workspace and the two leave workspaces, and refreshes the
 * workspace navigation catalog. Before each server call, money actions capture a connection
 * snapshot of company, user and token. After every await they compare it again with SameConnection
 * and drop results if the session changed meanwhile. Sends and recovery checks go through a lazily
 * created NativeCommands over the local store, which also reports a pending request that the
 * workspace offers to check or cancel. Leave workspaces keep their page number in the tab's State
 * and their search text in Search, and reload the tab to apply a change.
 */
using System.Globalization;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ObbeLio.Core;

namespace ObbeLio.Windows;

public sealed partial class MainWindow
{
    /// <summary>
    /// Created on first use from the window's store and then reused, so every money call in this
    /// class shares one NativeCommands instance.
    /// </summary>
    private ObbeLio.Windows.Infrastructure.NativeCommands Commands => nativeCommands ??= new ObbeLio.Windows.Infrastructure.NativeCommands(store);

    /// <summary>
    /// Snapshots the current company, user and token so later steps can tell whether the session
    /// changed under them. A missing session, or a token whose ExpiresAt is now or earlier, fails
    /// as a 401. Offline mode fails before any connection is built. The fourth value is always null
    /// here.
    /// </summary>
    private ObbeLio.Windows.Infrastructure.NativeConnection CaptureConnection()
    {
        if (session is null || activeToken is null || activeToken.ExpiresAt <= DateTimeOffset.UtcNow) throw new ApiException(401, "unauthenticated", "Please sign in again.");
        if (offlineMode) throw new IOException("Connect to ObbeLio to continue.");
        return new(session.Company.Id, session.UserId, activeToken.Token, null, reads);
    }

    /// <summary>
    /// True only when the live session still has the captured company, user and token. A refreshed
    /// token alone also makes it false, as does a signed-out session.
    /// </summary>
    private bool SameConnection(ObbeLio.Windows.Infrastructure.NativeConnection connection) => session?.Company.Id == connection.CompanyId && session.UserId == connection.UserId && activeToken?.Token == connection.Token;

    /// <summary>
    /// Turns server payment states into labels, with several states sharing one label; for example,
    /// PAID and SETTLED both show Completed. Any other state is shown lower-cased with underscores
    /// turned into spaces, so ON_HOLD would read on hold.
    /// </summary>
    private static string PaymentState(string state) => state switch
    {
        "SETTLED" or "PAID" or "SUCCESSFUL" => "Completed",
        "AWAITING_APPROVAL" => "Needs approval",
        "APPROVED" => "Approved · queued",
        "DRAFT" => "Prepared",
        "PENDING" or "UNKNOWN" or "PROCESSING" or "SUBMITTING" => "Checking payment",
        "CANCELLED" => "Cancelled",
        "FAILED" => "Failed",
        _ => state.Replace('_', ' ').ToLowerInvariant(),
    };

    /// <summary>
    /// Renders the money workspace after a permission check; if the session changed while the
    /// workspace data loaded, nothing is drawn.
    /// </summary>
    private async Task DalnomexPayWorkspace(CancellationToken ct)
    {
        if (!Allowed("money.read")) { Denied(); return; }
        var connection = CaptureConnection();
        using var client = connection.Open();
        var data = await client.DalnomexWorkspaceAsync(ct);
        ct.ThrowIfCancellationRequested();
        if (!SameConnection(connection)) return;
        // A request that NativeCommands still holds as pending gets a panel to check it, or to
        // cancel it if it was not sent.
        var pending = await Commands.PendingMoney(connection);
        if (pending is not null) ContentArea.Children.Add(UI.Panel(UI.Text("Checking your last request", 18, true),
            UI.Action("Check request", () => _ = RecoverMoney(connection, false)),
            UI.Action("Cancel if not sent", () => _ = RecoverMoney(connection, true))));
        ContentArea.Children.Add(UI.MetricBand(CurrencyMetric("Salary money", data.Salary, data.SalaryError), CurrencyMetric("Retail earnings", data.Retail, data.RetailError)));

        var actions = new List<UIElement>();
        // Buttons the user lacks permission for are left out entirely; permitted ones stay visible
        // but disabled until ready.
        void addAction(bool allowed, bool ready, string label, Action run)
        {
            if (!allowed) return;
            var button = UI.Action(label, run);
            button.IsEnabled = ready;
            actions.Add(button);
        }
        // Ready means the balance exists, has pricing ready and is not frozen, so a null Salary
        // fails the pattern and leaves the button disabled. The withdraw button tests the Retail
        // balance the same way.
        addAction(data.Permissions.Fund, data.Salary is { PricingReady: true, Frozen: false }, "Add salary money", () => _ = MoveMoneyAsync("fund", data));
        addAction(data.Permissions.Prepare, data.Salary is { PricingReady: true, Frozen: false }, "Pay salaries", () => _ = ConfirmSalaryPaymentAsync(data));
        addAction(data.Permissions.Withdraw, data.Retail is { PricingReady: true, Frozen: false }, "Withdraw retail earnings", () => _ = MoveMoneyAsync("withdraw", data));
        if (actions.Count > 0) ContentArea.Children.Add(UI.AdaptiveColumns(170, actions.ToArray()));
        if (!data.Approved) ContentArea.Children.Add(UI.Alert("Dalnomex Pay activation", PaymentState(data.ApprovalStatus), InfoBarSeverity.Informational));
        // Each row carries its batch summary as Source, so opening a row can load the full batch
        // by its Id.
        if (data.Batches.Count > 0) ContentArea.Children.Add(UI.Panel(UI.Text("Salary payments", 18, true), new ObbeLio.Windows.Controls.RecordTable(
            new[] { "Reference", "Created" },
            data.Batches.Select(b => (b.Id.ToString(), (IReadOnlyList<string>)new[] { b.Reference, b.CreatedAt }, (object?)b)),
            null,
            true,
            "Open record")
        { OpenRecord = record => { if (record.Source is DalnomexBatchSummary batch) _ = OpenMoneyBatch(batch.Id); } }));
        if (data.Withdrawals.Count > 0)
        {
            var withdrawals = new List<UIElement> { UI.Text("Retail withdrawals", 18, true) };
            foreach (var item in data.Withdrawals)
            {
                withdrawals.Add(UI.Columns((UI.Stack(UI.Text(item.Reference, 14, true), UI.Muted(item.Destination)), 2), (UI.Stack(UI.Text(Money.Format(item.Net)), UI.Muted("Fee · " + Money.Format(item.Fee))), 1), (UI.Text(PaymentState(item.State)), 1)));
                // Review buttons are withheld while a previous money request is still pending, and
                // the review they open uses payNow false.
                if (item.CanApprove && pending is null) withdrawals.Add(UI.Action("Review " + item.Reference, () => _ = ReviewMoney(new DalnomexReviewRequest("WITHDRAWAL", Id: item.Id), false)));
            }
            ContentArea.Children.Add(UI.Panel(withdrawals.ToArray()));
        }
        if (data.Funding.Count > 0) ContentArea.Children.Add(UI.Panel(UI.Text("Money added", 18, true), UI.Table(new[] { "Reference", "Amount", "Status", "Created" }, data.Funding.Select(f => new[] { f.Reference, Money.Format(f.Amount), PaymentState(f.State), f.CreatedAt }))));
        // The empty state appears only when batches, withdrawals and funding are all empty.
        if (data.Batches.Count == 0 && data.Withdrawals.Count == 0 && data.Funding.Count == 0)
            ContentArea.Children.Add(UI.EmptyState("No payment activity", "Salary payments, withdrawals and funding requests will appear here."));
        var controls = UI.Toolbar();
        controls.Children.Add(UI.Action("Refresh", () => ReloadWorkspace(CurrentWorkspace)));
        controls.Children.Add(UI.Action("Dalnomex Pay help", () => ProductHelp("dalnomex-pay")));
        ContentArea.Children.Add(controls);
    }

    /// <summary>
    /// Asks NativeCommands about the pending request, either just checking it or cancelling it when
    /// it was not sent. Because it passes CancellationToken.None, leaving the page does not stop
    /// the check. The workspace is reloaded only if the session is unchanged, and any failure
    /// except out-of-memory becomes a notice, since callers discard the task.
    /// </summary>
    private async Task RecoverMoney(ObbeLio.Windows.Infrastructure.NativeConnection connection, bool cancel)
    {
        try
        {
            var receipt = await Commands.CheckMoney(connection, cancel, CancellationToken.None);
            if (!SameConnection(connection)) return;
            await ShowNoticeAsync("Money request", receipt.Message);
            Navigate("dalnomex-pay");
            ReloadWorkspace(CurrentWorkspace);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { await ShowNoticeAsync("Request still being checked", Friendly(ex)); }
    }

    /// <summary>
    /// The server prices the request first; the payment password is asked for on the review, and
    /// the command goes through NativeCommands so an interrupted send can be checked or cancelled.
    /// payNow is true only when the user may also approve what they request.
    /// </summary>
    private async Task ReviewMoney(DalnomexReviewRequest request, bool payNow)
    {
        try
        {
            var connection = CaptureConnection();
            DalnomexReview review;
            // The review is fetched under the connection lifetime token, so it stops if that
            // lifetime is cancelled.
            using (var client = connection.Open()) review = await client.DalnomexReviewAsync(request, connectionLifetime.Token);
            if (!SameConnection(connection)) return;
            var password = new PasswordBox { Header = "Payment password", MaxLength = 128 };
            var error = UI.Muted("");
            var content = UI.Stack(
                UI.MetricBand(UI.MetricValue("Amount", Money.Format(review.Net), review.Items.Count + " payment(s)"), UI.MetricValue("Fees", Money.Format(review.Fee), ""), UI.MetricValue("Total", Money.Format(review.Total), "")),
                UI.Table(new[] { "Pay to", "Destination", "Amount", "Fee" }, review.Items.Select(i => new[] { i.Name, i.Destination, Money.Format(i.Net), Money.Format(i.Fee) })),
                password, error);
            // Close is the default button, so pressing Enter cancels rather than confirms.
            var dialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = "Review payment", Content = UI.DetailsScroll(content), PrimaryButtonText = payNow ? "Confirm and pay" : "Confirm", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Close };
            // Keeps the dialog open with an inline message when the password is empty; any
            // non-empty password is passed on without further checks here.
            dialog.PrimaryButtonClick += (_, e) => { if (password.Password.Length == 0) { error.Text = "Enter the payment password."; e.Cancel = true; } };
            // The session is checked again because it may change while the dialog is open.
            if (await UI.ShowThemedAsync(dialog) != ContentDialogResult.Primary || !SameConnection(connection)) return;
            // Sent with CancellationToken.None so the send is not cut off once started; the
            // receipt state is then labelled through PaymentState.
            var receipt = await Commands.SendMoney(connection, review, payNow, password.Password, CancellationToken.None);
            if (!SameConnection(connection)) return;
            await ShowNoticeAsync(PaymentState(receipt.State), receipt.Message);
            Navigate("dalnomex-pay");
            ReloadWorkspace(CurrentWorkspace);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { await ShowNoticeAsync("Payment not sent", Friendly(ex)); }
    }

    private async Task OpenMoneyBatch(long id)
    {
        try
        {
            var connection = CaptureConnection();
            DalnomexBatch batch;
            using (var client = connection.Open()) batch = await client.DalnomexBatchAsync(id, connectionLifetime.Token);
            if (!SameConnection(connection)) return;
            var content = UI.Stack(
                UI.MetricBand(UI.MetricValue("Net pay", Money.Format(batch.Net), PaymentState(batch.State)), UI.MetricValue("Fees", Money.Format(batch.Fee), ""), UI.MetricValue("Total", Money.Format(batch.Total), "")),
                UI.Table(new[] { "Employee", "Destination", "Net", "Fee", "Status" }, batch.Items.Select(i => new[] { i.Name, i.Destination, Money.Format(i.Net), Money.Format(i.Fee), PaymentState(i.State) })));
            // Approval is reviewed like any other money request, so it is priced again and needs the
            // payment password.
            var dialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = "Salary payment " + batch.Reference, Content = UI.DetailsScroll(content), PrimaryButtonText = batch.CanApprove ? "Review approval" : "", CloseButtonText = "Close" };
            // Approval goes back through ReviewMoney for this batch with payNow false, and only if
            // the session is unchanged after the dialog.
            if (await UI.ShowThemedAsync(dialog) == ContentDialogResult.Primary && SameConnection(connection)) await ReviewMoney(new DalnomexReviewRequest("BATCH", Id: batch.Id), false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { await ShowNoticeAsync("Salary payment unavailable", Friendly(ex)); }
    }

    /// <summary>
    /// Loads the leave plans page kept in the tab's State, defaulting to page 1, together with any
    /// leave change the store holds as pending.
    /// </summary>
    private async Task LeavePlansWorkspace(CancellationToken ct)
    {
        var tab = CurrentWorkspace;
        var data = await api.LeavePlansAsync(tab.State is int value ? value : 1, ct, 1);
        var pending = await store.ReadAsync<PendingLeave>(LeavePendingKey);
        ct.ThrowIfCancellationRequested();
        ContentArea.Children.Add(UI.Actions(UI.Action("Plan leave", () => _ = LeavePlanEditor(), true), UI.Action("Leave requests", () => Navigate("leave-requests")), UI.Action("Blackout periods", () => Navigate("leave-blackouts")), UI.Action("Help", () => ProductHelp("leave-policy"))));
        if (pending is not null) ContentArea.Children.Add(UI.Panel(UI.SectionTitle("Check the previous leave change"), UI.Actions(UI.Action("Check result", () => _ = RecoverLeave(pending, false)), UI.Action("Stop if unsent", () => _ = RecoverLeave(pending, true)))));
        if (data.Plans.Count == 0) ContentArea.Children.Add(UI.EmptyState("No leave plans", "Use Plan leave to enter your proposed dates."));
        else
        {
            // Units are divided by 1000 for the Days column and printed with up to three decimals:
            // 1500 shows as 1.5, 2000 as 2, and 1250 as 1.25.
            var table = new ObbeLio.Windows.Controls.RecordTable(
                new[] { "Employee", "From", "To", "Days", "Status", "Reason" },
                data.Plans.Select(row => (row.Id.ToString(CultureInfo.InvariantCulture), (IReadOnlyList<string>)new[] { row.Employee, row.FirstDate, row.LastDate, (row.UnitsMilli / 1000m).ToString("0.###"), row.Status, row.Reason }, (object?)row)),
                null,
                false,
                "Open record")
            { OpenRecord = record => { if (record.Source is LeavePlanRow item) _ = LeavePlanDialogAsync(item); } };
            ContentArea.Children.Add(UI.Panel(table));
        }
        // Picking a page stores it in the tab's State and reloads the tab, which reads it back at
        // the top of this method.
        if (data.Pages > 1) ContentArea.Children.Add(UI.Pager(data.Page, data.Pages, selected => { tab.State = selected; ReloadWorkspace(tab); }));
    }

    private async Task LeaveRequestsWorkspace(CancellationToken ct)
    {
        var tab = CurrentWorkspace;
        // State holds the page number; anything that is not an int, such as on a fresh tab, means
        // page 1.
        var page = tab.State is int value ? value : 1;
        var data = await api.LeaveRequestsAsync(tab.Search, page, ct);
        ct.ThrowIfCancellationRequested();
        var pending = await store.ReadAsync<PendingLeave>(LeavePendingKey);
        ct.ThrowIfCancellationRequested();
        ContentArea.Children.Add(UI.Actions(UI.Action("Request leave", () => _ = LeaveAsync(), true), UI.Action("Leave balances", () => Navigate("leave-ledger")), UI.Action("Leave planner", () => Navigate("leave-plans")), UI.Action("Help", () => ProductHelp("leave-policy"))));
        if (pending is not null) ContentArea.Children.Add(UI.Panel(UI.Text("Check the previous leave change", 14), UI.Action("Check result", () => _ = RecoverLeave(pending, false)), UI.Action("Stop if unsent", () => _ = RecoverLeave(pending, true))));
        // A new search stores the query and resets to page 1, since the old page number may not
        // exist in the new results.
        var search = Search("Find an employee", query => { tab.Search = query; tab.State = 1; ReloadWorkspace(tab); }); search.Text = tab.Search;
        ContentArea.Children.Add(search);
        // The empty message suggests another name only when a search is active.
        if (data.Requests.Count == 0) ContentArea.Children.Add(UI.EmptyState("No leave requests found", tab.Search.Length > 0 ? "Try a different employee name." : "New requests will appear here."));
        else
        {
            var table = new ObbeLio.Windows.Controls.RecordTable(
                new[] { "Employee", "Leave type", "Date", "Status" },
                data.Requests.Select(item => (item.Id.ToString(CultureInfo.InvariantCulture), (IReadOnlyList<string>)new[] { item.Employee, item.Type, item.Date, item.Status }, (object?)item)),
                null,
                false,
                "Open record")
            { ShowFilter = false, OpenRecord = record => { if (record.Source is LeaveRequestRow item) _ = ReviewLeaveAsync(item); } };
            ContentArea.Children.Add(UI.Panel(table));
        }
        if (data.Pages > 1) ContentArea.Children.Add(UI.Pager(data.Page, data.Pages, selected => { tab.State = selected; ReloadWorkspace(tab); }));
    }

    private async Task RefreshWorkspaceNavigation()
    {
        // Offline the saved navigation stays as it is, and so does the offline notice.
        if (navigationLoading || offlineMode || !Allowed("workspace.read")) return;
        // The flag stops a second refresh from starting while one runs. Owner, token and
        // cancellation token are captured first so that a failure can be matched to the session
        // that started it.
        navigationLoading = true;
        var owner = SessionOwner;
        var token = activeToken;
        var ct = connectionLifetime.Token;
        try
        {
            await GetWorkspaceCatalog(ct);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A failure that belongs to an earlier session or to a cancelled lifetime is ignored.
            if (owner != SessionOwner || ct.IsCancellationRequested) return;
            // A 401 is passed to ConfirmSessionRejection with the token captured at the start;
            // when that returns true, nothing more is done here.
            if (ex is ApiException { StatusCode: 401 } rejected && await ConfirmSessionRejection(rejected, token, ct)) return;
            if (owner != SessionOwner || ct.IsCancellationRequested) return;
            // Falls back to the cached catalog if it belongs to the same owner; otherwise
            // navigation is built with no catalog and the second argument set.
            if (workspaceCatalog is not null && catalogOwner == owner) BuildWorkspaceNavigation(workspaceCatalog, false);
            else BuildWorkspaceNavigation(null, true);
            ConnectionLabel.Text = "Workspaces could not refresh. " + Friendly(ex);
        }
        finally
        {
            navigationLoading = false;
            // If the session owner changed during the run, another refresh is queued after the
            // next frame for the new owner, because this run's result was dropped.
            if (owner != SessionOwner && Allowed("workspace.read")) AfterFrame(() => _ = RefreshWorkspaceNavigation());
        }
    }

    /// <summary>
    /// Returns the cached catalog when it belongs to the current owner and is under two minutes
    /// old. For example, one loaded 90 seconds ago is reused, while one loaded 120 seconds ago is
    /// fetched again. Navigation is rebuilt only after a fresh fetch, not on a cache hit.
    /// </summary>
    private async Task<WorkspaceCatalog> GetWorkspaceCatalog(CancellationToken ct)
    {
        var owner = SessionOwner;
        if (workspaceCatalog is not null && catalogOwner == owner && DateTimeOffset.UtcNow - catalogLoadedAt < TimeSpan.FromMinutes(2)) return workspaceCatalog;
        var catalog = await api.WorkspaceCatalogAsync(ct);
        ct.ThrowIfCancellationRequested();
        // A catalog fetched for a session that has since changed is discarded by throwing
        // OperationCanceledException, which RefreshWorkspaceNavigation swallows.
        if (owner != SessionOwner) throw new OperationCanceledException();
        workspaceCatalog = catalog;
        catalogOwner = owner;
        catalogLoadedAt = DateTimeOffset.UtcNow;
        BuildWorkspaceNavigation(catalog, false);
        return catalog;
    }
}
