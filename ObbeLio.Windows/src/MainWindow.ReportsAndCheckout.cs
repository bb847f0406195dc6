/*
 * Builds the screens for workspace search results, the report catalogue, a single monthly report,
 * and the point-of-sale checkout. The report list is built once, and typing in its search box only
 * toggles the Visibility of rows and sections. A report tab keeps its month and page in a
 * ReportState stored on the workspace tab, so a reload redraws the same view. Checkout and sale
 * recovery share the checkoutBusy flag and capture the connection first. After each await they
 * call SameConnection, so a result from a connection that has since changed does not touch the
 * live basket.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using ObbeLio.Core;
using ObbeLio.Windows.Infrastructure;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace ObbeLio.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Hits are grouped by Resource, and each group becomes one panel with a heading. Each hit adds
    /// an action that opens its record, followed by its detail line. With no hits, only a muted
    /// message is added.
    /// </summary>
    private async Task WorkspaceSearch(string query, CancellationToken ct)
    {
        var results = await api.SearchWorkspaceAsync(query, ct);
        // The token is checked right after the await, so a cancelled load adds nothing to
        // ContentArea.
        ct.ThrowIfCancellationRequested();
        if (results.Data.Count == 0) { ContentArea.Children.Add(UI.Muted("No matching records in your workspace.")); return; }
        foreach (var group in results.Data.GroupBy(row => row.Resource))
        {
            var children = new List<UIElement> { UI.Text(group.Key, 18, true) };
            foreach (var hit in group)
            {
                // Each loop iteration has its own hit variable, so every button opens its own
                // record.
                children.Add(UI.Action(hit.Title, () => OpenRecord(hit.Resource, hit.Id, hit.Title), primary: true));
                children.Add(UI.Muted(hit.Detail));
            }
            ContentArea.Children.Add(UI.Panel(children.ToArray()));
        }
    }
    private async Task Reports(CancellationToken ct)
    {
        // Either permission is enough to see the catalogue.
        if (!Allowed("reports.read") && !Allowed("workspace.read")) { Denied(); return; }
        var reports = await api.WindowsReportsAsync(ct);
        ct.ThrowIfCancellationRequested();
        var search = new TextBox { PlaceholderText = "Find a report", MaxWidth = 600, HorizontalAlignment = HorizontalAlignment.Stretch };
        ContentArea.Children.Add(UI.Columns((search, 4), (UI.Action("Help", () => ProductHelp("reports"), primary: true), 1)));
        ContentArea.Children.Add(UI.Muted(reports.Count + " reports available for your role"));
        
        // Each category section is kept together with its rows and their search text, so the
        // filter can hide and show them without rebuilding anything.
        var groups = new List<(FrameworkElement Group, List<(FrameworkElement Element, string Text)> Rows)>();
        foreach (var category in reports.GroupBy(report => report.Category))
        {
            var stack = UI.Stack(UI.SectionTitle(category.Key));
            var section = UI.Section(stack);
            var items = new List<(FrameworkElement Element, string Text)>();
            foreach (var report in category)
            {
                // Every open starts a new ReportState at the current month and page 1.
                var open = UI.Action("Open report", () => OpenWorkspace("report:" + report.Key, report.Name, state: new ReportState(DateTime.Now.ToString("yyyy-MM"))), primary: true);
                AutomationProperties.SetName(open, "Open " + report.Name);
                var row = UI.Columns((UI.Stack(UI.Text(report.Name, 14, true), UI.Muted(report.Description)), 4), (open, 1));
                stack.Children.Add(row);
                // The search text joins category, name and description, so a query that matches a
                // category name shows every row in that category.
                items.Add((row, category.Key + " " + report.Name + " " + report.Description));
            }

            ContentArea.Children.Add(section);
            groups.Add((section, items));
        }
        var noMatches = UI.Muted("No reports match this search.");
        noMatches.Visibility = Visibility.Collapsed;
        ContentArea.Children.Add(noMatches);
        search.TextChanged += (_, _) =>
        {
            var query = search.Text.Trim();
            var any = false;
            foreach (var (group, items) in groups)
            {
                var groupVisible = false;
                foreach (var (element, text) in items)
                {
                    // An empty query, which is what a cleared box gives after Trim, is contained
                    // in every string, so clearing the box shows everything again. The match
                    // ignores case under the current culture.
                    var visible = text.Contains(query, StringComparison.CurrentCultureIgnoreCase);
                    element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                    groupVisible |= visible;
                }
                group.Visibility = groupVisible ? Visibility.Visible : Visibility.Collapsed;
                any |= groupVisible;
            }
            // The no-match line appears only when there were sections to search; with zero
            // reports, the empty state below explains instead.
            noMatches.Visibility = !any && groups.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        };
        if (reports.Count == 0)
        {
            ContentArea.Children.Add(UI.EmptyState("No reports available", "Your administrator can assign reporting permissions in company settings."));
        }
    }
    /// <summary>
    /// The tab's existing ReportState is reused, or a new one is made for the current month. It is
    /// stored back on the tab so the View, Previous and Next closures change that same object
    /// before ReloadWorkspace redraws the tab.
    /// </summary>
    private async Task ReportWorkspace(string key, CancellationToken ct)
    {
        var tab = CurrentWorkspace;
        var state = tab.State as ReportState ?? new(DateTime.Now.ToString("yyyy-MM"));
        tab.State = state;
        var date = new DatePicker
        {
            Header = "Report month",
            Date = DateTimeOffset.Parse(state.Period + "-01"),
            DayVisible = false,
            MinYear = new(2000, 1, 1, 0, 0, 0, TimeSpan.Zero),
            MaxYear = DateTimeOffset.Now.AddYears(1)
        };
        // The page resets to 1 because page numbers belong to the previously shown month.
        var view = UI.Action("View month", () => { state.Period = date.Date.ToString("yyyy-MM"); state.Page = 1; ReloadWorkspace(tab); });
        ContentArea.Children.Add(UI.Columns((date, 2), (view, 1), (UI.Action("Help", () => ProductHelp("reports"), primary: true), 1)));
        var report = await api.WindowsReportAsync(key, state.Period, state.Page, ct);
        ct.ThrowIfCancellationRequested();
        // If the first element in ContentArea is a TextBlock, its text is replaced with the
        // report's title.
        if (ContentArea.Children.FirstOrDefault() is TextBlock title) title.Text = report.Title;
        ContentArea.Children.Add(UI.Muted(report.AsOf));
        var status = UI.Muted("");
        // The whole period is collected page by page, checked and rendered by the exporter; its
        // busy flag ignores repeat clicks while it is fetching or saving.
        var exporter = new ReportCsvExporter { window = this, key = key, state = state, status = status, tab = tab };
        var export = UI.Action("Export full CSV", exporter.Export, primary: true);
        ContentArea.Children.Add(export);
        ContentArea.Children.Add(status);
        if (report.Rows.Count == 0)
        {
            ContentArea.Children.Add(UI.Panel(UI.Text("No records for this month", 20, true), UI.Muted("Choose another month above.")));
        }
        else
        {
            ContentArea.Children.Add(UI.Table(report.Columns.ToArray(), report.Rows.Select(row => row.ToArray())));
        }

        // The pager appears only when the rows span more than one page. Next stays enabled while
        // Page × PerPage < Total. For example, with PerPage 50 and Total 120, Next is enabled on
        // page 2 (100 < 120) and disabled on page 3 (150). Previous is disabled on page 1.
        if (report.Total > report.PerPage)
        {
            var previous = UI.Action("Previous", () => { state.Page--; ReloadWorkspace(tab); }, primary: true); previous.IsEnabled = state.Page > 1;
            var next = UI.Action("Next", () => { state.Page++; ReloadWorkspace(tab); }, primary: true); next.IsEnabled = state.Page * report.PerPage < report.Total;
            ContentArea.Children.Add(UI.Columns((previous, 1), (UI.Muted($"Page {state.Page} · {report.Total:N0} rows"), 1), (next, 1)));
        }
    }
    private async Task Checkout()
    {
        // Checkout does nothing while busy, offline, without permission, with an empty basket,
        // with an unresolved sale, or while a collection is pending.
        if (checkoutBusy || offlineMode || !Allowed("pos.checkout") || basket.Count == 0 || uncertainSale || retailCollectionPending) return;
        checkoutBusy = true; NativeConnection? owner = null; DrawBasket();
        // The finally block clears the busy flag. It redraws the basket only if no connection was
        // captured or the connection is still the same one.
        try
        {
            owner = CaptureConnection();
            using var client = owner.Open();
            var retail = await client.RetailAsync(connectionLifetime.Token);
            if (!SameConnection(owner)) return;
            // With no open shift, the shift dialog is shown and the sell tab is reloaded instead
            // of checking out, so the cashier starts checkout again afterwards.
            if (retail.Shift == null)
            {
                await OpenCheckoutShift(owner, retail);
                if (SameConnection(owner) && selectedWorkspace is { Route: "sell" } tab) ReloadWorkspace(tab);
                return;
            }
            var lines = basket.Select(b => new RetailLine(b.ProductId, b.Quantity, b.DiscountBasisPoints)).ToArray();
            // The operation id is read together with the basket lines before the quote await, so
            // the payment workspace receives the id that matches those lines.
            var operation = basketOperation;
            var quote = await client.QuoteRetailAsync(lines, connectionLifetime.Token);
            if (!SameConnection(owner)) return;
            await OpenRetailPaymentWorkspace(owner, operation, retail, lines, quote);
        }
        catch (Exception e) when (!(e is OutOfMemoryException)) { await ShowNoticeAsync("Checkout unavailable", Friendly(e)); }
        finally { checkoutBusy = false; if (owner == null || SameConnection(owner)) DrawBasket(); }
    }
    /// <summary>
    /// Opens a shift on a chosen till with its opening cash; the dialog stays open until the shift
    /// is opened or the cashier cancels.
    /// </summary>
    private async Task OpenCheckoutShift(NativeConnection owner, RetailWorkspace retail)
    {
        // A till is preselected only when there is exactly one; otherwise the cashier must choose.
        var terminal = new ComboBox { Header = "Till", ItemsSource = retail.Terminals, DisplayMemberPath = nameof(RetailTerminal.Name), SelectedIndex = retail.Terminals.Count == 1 ? 0 : -1, HorizontalAlignment = HorizontalAlignment.Stretch };
        var opening = new TextBox { Header = "Opening cash · ZMW", MaxLength = 15, Text = "0.00" };
        var feedback = UI.Muted("");
        var dialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = "Open checkout shift", Content = UI.Stack(terminal, opening, feedback), PrimaryButtonText = "Open shift", CloseButtonText = "Cancel" };
        var form = new OpenShiftForm { dialog = dialog, window = this, owner = owner, terminal = terminal, opening = opening, feedback = feedback };
        dialog.PrimaryButtonClick += form.OnOpenShiftClick;
        await UI.ShowThemedAsync(dialog);
        // RetailChanged runs once the dialog closes, whether the shift was opened or the dialog
        // was cancelled.
        RetailChanged();
    }
    private async Task RecoverSale(bool cancel)
    {
        if (checkoutBusy) return;
        checkoutBusy = true;
        try
        {
            var owner = CaptureConnection();
            // The cancel flag is passed to Commands.CheckSale. A receipt means the sale went
            // through; confirmed and cancelled means it did not; anything else leaves the result
            // unknown.
            var result = await Commands.CheckSale(owner, cancel, connectionLifetime.Token);
            if (!SameConnection(owner)) return;
            if (result.Sale is { } receipt)
            {
                await FinishLocalSale(owner, receipt);
                await ShowNoticeAsync("Sale completed", receipt.Reference + "\nChange · " + Money.Format(receipt.Change));
            }
            else if (result.Confirmed && result.Cancelled)
            {
                // A fresh operation id makes the next payment attempt a new operation. The basket
                // is saved before the pending sale is acknowledged.
                uncertainSale = false; basketOperation = Guid.NewGuid(); await SaveBasket();
                Commands.AcknowledgeSale(owner);
                await ShowNoticeAsync("Sale not sent", "You can review this basket and collect payment.");
            }
            else
            {
                // uncertainSale is left set here, so Checkout stays blocked until a later check
                // settles the sale.
                await ShowNoticeAsync("Sale is being checked", "Keep this basket until the server confirms its result.");
            }
        }
        catch (Exception e) when (!(e is OutOfMemoryException)) { await ShowNoticeAsync("Sale still being checked", Friendly(e)); }
        finally { checkoutBusy = false; DrawBasket(); }
    }
    private async Task FinishLocalSale(NativeConnection owner, RetailSaleReceipt receipt)
    {
        // The live scanner cursor is kept only when this connection is still current; otherwise
        // the saved basket gets null.
        var scanner = SameConnection(owner) ? retailScannerCursor : null;
        await basketSaveLock.WaitAsync();
        try
        {
            await store.SaveAsync(owner.Key("sale-receipt"), receipt);
            var key = $"basket-{owner.CompanyId}-{owner.UserId}";
            // For a connection that is no longer current, held baskets are read back from the
            // store under that account's key, so they survive the reset.
            var holds = SameConnection(owner) ? heldRetailBaskets : (await store.ReadAsync<SavedBasket>(key))?.Holds;
            var next = Guid.NewGuid();
            // The stored basket is replaced by an empty one with a new operation id. The receipt
            // is saved first, and both saves happen before the sale is acknowledged.
            await store.SaveAsync(key, new SavedBasket(next, Array.Empty<BasketLine>(), false, default, false, scanner, holds));
            Commands.AcknowledgeSale(owner);
            if (SameConnection(owner))
            {
                // In-memory basket state is cleared only for the current connection.
                basket.Clear(); basketOperation = next; uncertainSale = false;
            }
        }
        finally { basketSaveLock.Release(); }
    }
    private async Task<RetailShiftWorkspace?> LiveRetailTill(CancellationToken ct)
    {
        // Because && binds tighter than ||, this returns null when offline or when neither
        // permission is held.
        if (offlineMode || !Allowed("pos.checkout") && !Allowed("pos.shifts")) return null;
        // A connection failure gives null. If the token is already cancelled, the exception
        // propagates instead.
        try { return await api.RetailShiftAsync(ct); }
        catch (Exception e) when (OfflinePolicy.IsConnectionFailure(e) && !ct.IsCancellationRequested) { return null; }
    }

    /// <summary>
    /// This object is shared by the report view's closures, which change Period and Page in place
    /// before reloading the tab.
    /// </summary>
    private class ReportState
    {
        public string Period { get; set; }
        public int Page { get; set; } = 1;
        public ReportState(string period) => Period = period;
    }
}
