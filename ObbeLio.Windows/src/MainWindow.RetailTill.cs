/*
 * Builds and runs the retail till screen, plus its related dialogs: held baskets, the phone
 * scanner, the retail menu and the draft sync queue. ShowRetailTill checks permission and reuses
 * or creates the page's catalogue state. It loads the catalogue and the live till together,
 * restores the phone scanner and checks for pending sales and collections, then hands everything
 * to BuildCashierWorkspace and draws the basket. Basket switches share basketSaveLock and the
 * changingRetailBasket flag with other basket work. Each switch saves the new basket before
 * replacing the in-memory one.
 */
using System.Net.Http;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Markup;
using ObbeLio.Core;
using ObbeLio.Windows.Infrastructure;
using Windows.System;

namespace ObbeLio.Windows;

public sealed partial class MainWindow
{
    /// <summary>
    /// Order matters here: drafts are initialised before loading, every await is followed by a
    /// cancellation check before the UI is touched, and the workspace is built only after the till
    /// flags are set, because BuildCashierWorkspace reads them.
    /// </summary>
    private async Task ShowRetailTill(CancellationToken ct)
    {
        if (!Allowed("pos.read"))
        {
            Denied();
            return;
        }
        var page = CurrentWorkspace;
        // Reusing the page's existing state keeps its page, category and totals across reloads; a
        // fresh state is stored back so later calls find it.
        var state = page.State as RetailCatalogueState ?? new RetailCatalogueState();
        page.State = state;
        await InitializeDrafts();
        // The till request starts first and is awaited together with the catalogue load, so both
        // run at once; Task.WhenAll throws if either fails.
        var tillTask = LiveRetailTill(ct);
        await Task.WhenAll(LoadCatalogue(ct), tillTask);
        ct.ThrowIfCancellationRequested();
        // tillTask has already completed, so this await only reads its result and sends no second
        // request.
        var till = await tillTask;
        // Offline mode turns discount and checkout off whatever the till says; a null till also
        // gives false.
        retailCanDiscount = !offlineMode && (till?.CanDiscount ?? false);
        retailCanCheckout = !offlineMode && (till?.CanCheckout ?? false);
        var shift = till?.Shift;
        if (shift is not null)
        {
            // If restoring the scanner fails with an API or HTTP error, the till still opens with
            // the scanner marked inactive. If cancellation was requested, the exception propagates
            // instead.
            try
            {
                await RestoreRetailScanner(shift.Id, ct);
            }
            catch (ApiException) when (!ct.IsCancellationRequested)
            {
                retailScannerActive = false;
            }
            catch (HttpRequestException) when (!ct.IsCancellationRequested)
            {
                retailScannerActive = false;
            }
        }
        else
        {
            retailScannerActive = false;
        }
        // This only ever sets uncertainSale; nothing here clears it.
        if (!offlineMode && Allowed("pos.checkout") && await Commands.PendingSale(CaptureConnection()) is not null)
            uncertainSale = true;
        var collections = offlineMode ? [] : await Commands.PendingRetailCollections(CaptureConnection());
        // A collection counts only when its operation id equals the current basketOperation;
        // offline gives an empty list, so the flag becomes false.
        retailCollectionPending = collections.Any(x => x.Operation == basketOperation);
        ct.ThrowIfCancellationRequested();
        ContentArea.Padding = new Thickness(14);
        ContentArea.Children.Add(BuildCashierWorkspace(page, state, till));
        DrawBasket();
    }

    /// <summary>
    /// Kept in a field so code outside BuildCashierWorkspace can reach the current search box.
    /// </summary>
    AutoSuggestBox? retailSearch;

    /// <summary>
    /// The till: product search and catalogue tiles on the left, the basket on the right, the phone
    /// scanner status above, and the F-key shortcuts of ShowPosShortcuts.
    /// </summary>
    private Grid BuildCashierWorkspace(WorkspacePage page, RetailCatalogueState state, RetailShiftWorkspace? till)
    {
        // The box starts with page.Search, so the active filter text survives a workspace reload.
        var search = new AutoSuggestBox { PlaceholderText = "Scan a barcode or search products   F4", QueryIcon = new SymbolIcon(Symbol.Find),
            Text = page.Search, DisplayMemberPath = nameof(ProductRow.Name), HorizontalAlignment = HorizontalAlignment.Stretch };
        retailSearch = search;
        var focus = UI.Button("Full screen");
        var more = new MenuFlyout();
        AddRetailMenuItem(more, "Sales & receipts   F10", OpenRetailSales);
        if (Allowed("pos.shifts") || Allowed("pos.checkout")) AddRetailMenuItem(more, "My till", OpenRetailShift);
        if (Allowed("pos.manage")) AddRetailMenuItem(more, "Retail settings", OpenRetailSettings);
        AddRetailMenuItem(more, "Pending Dalnomex Pay payments", () => _ = ShowPendingRetailBills());
        // The phone scanner entry needs an open shift, online mode and checkout permission; it
        // captures the shift id for pairing.
        if (till?.Shift is { } shift && !offlineMode && Allowed("pos.checkout"))
            AddRetailMenuItem(more, "Phone scanner", () => _ = OpenScannerPairing(shift.Id));
        AddRetailMenuItem(more, "Keyboard shortcuts", () => _ = ShowPosShortcuts());
        var header = UI.Columns((search, 4), (UI.Action("New sale  F2", () => _ = StartNewRetailBasket(search), false), 1),
            (UI.Action("Hold  F5", () => _ = HoldSaleAsync(), false), 1), (UI.Action("Held  F6", () => _ = OpenBasketHoldPickerAsync(), false), 1),
            (focus, 1), (UI.MenuButton("More", more), 1));
        // If the scanner is connected, that text wins over the offline notice; otherwise the line
        // stays empty.
        retailScanStatus = UI.Muted(retailScannerActive ? "Phone scanner connected" : offlineMode ? "Offline · saved products only" : "");
        // Passing true to PollRetailScanner skips the current barcode; the button stays hidden
        // until shown elsewhere.
        retailSkipScan = UI.Action("Skip this barcode", () => _ = PollRetailScanner(true), false);
        retailSkipScan.Visibility = Visibility.Collapsed;
        // Catalogue tiles for the products LoadCatalogue fetched for this page and category.
        var grid = new GridView { IsItemClickEnabled = true, SelectionMode = ListViewSelectionMode.None,
            ItemTemplate = (DataTemplate)XamlReader.Load("<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><StackPanel Width='160' Padding='10' Spacing='4'><TextBlock Text='{Binding Name}' FontWeight='SemiBold' TextWrapping='Wrap' MaxLines='2'/><TextBlock Text='{Binding Price}'/><TextBlock Text='{Binding Stock}' Opacity='0.7'/></StackPanel></DataTemplate>") };
        grid.ItemClick += async (_, e) => { if (e.ClickedItem is RetailTile tile) await AddProduct(tile.Product); };
        var empty = UI.Muted(offlineMode ? "No saved products match." : "No products match.");
        var categories = new ComboBox { Header = "Category", DisplayMemberPath = nameof(CatalogueCategory.Name), MinWidth = 200,
            ItemsSource = new[] { new CatalogueCategory(0, "All items") }.Concat(state.Categories).ToArray() };
        var catalogue = new RetailCatalogueView { state = state, rows = products, window = this, grid = grid, empty = empty, categories = categories, tab = page };
        // If the saved category is no longer in the list, FirstOrDefault yields null and nothing
        // is selected.
        categories.SelectedItem = state.CategoryId is null ? ((CatalogueCategory[])categories.ItemsSource)[0]
            : state.Categories.FirstOrDefault(catalogue.IsSelectedCategoryId);
        // The handler is attached after the initial selection, so restoring the saved category
        // does not trigger a reload.
        categories.SelectionChanged += catalogue.OnCategoryChanged;
        catalogue.ShowTiles();
        var previous = UI.Action("Previous", catalogue.PreviousPage, false); previous.IsEnabled = !offlineMode && state.Page > 1;
        // Next is enabled while earlier pages have not reached Total; for example, page 2 with 25
        // per page and a total of 60 gives 50 < 60, so it is enabled. With a total of 50 it is
        // disabled. Offline disables both buttons.
        var next = UI.Action("Next", catalogue.NextPage, false); next.IsEnabled = !offlineMode && state.Page * state.PerPage < state.Total;
        var productsCard = UI.Panel(categories, new ScrollViewer { Content = grid, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, empty,
            UI.Columns((previous, 1), (UI.Muted($"Page {state.Page}"), 1), (next, 1)));
        retailBasketInfo = UI.Muted("");
        basketPanel = UI.Stack(); basketSummary = UI.Stack();
        var basketCard = UI.Panel(UI.Text("Basket", 18, true), retailBasketInfo, new ScrollViewer { Content = basketPanel, MaxHeight = 520 }, basketSummary);
        var content = new Grid { ColumnSpacing = 14, RowSpacing = 14 };
        // Products and basket split the width 3:2 after the 14-pixel column spacing.
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0) });
        content.Children.Add(productsCard); content.Children.Add(basketCard);
        var workspace = new Grid { RowSpacing = 10 };
        workspace.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        workspace.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Rows are header, scanner status, then content filling the rest; the header stays in row
        // 0 by default.
        workspace.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var scanner = UI.Columns((retailScanStatus, 3), (retailSkipScan, 1));
        Grid.SetRow(scanner, 1); Grid.SetRow(content, 2);
        workspace.Children.Add(header); workspace.Children.Add(scanner); workspace.Children.Add(content);
        // The product index is built from the rows loaded for this page, so exact matches only
        // cover those products.
        WireRetailWorkspace(page, search, new RetailProductIndex(products), focus, workspace, content, basketCard);
        AddRetailShortcut(page, workspace, VirtualKey.F2, () => _ = StartNewRetailBasket(search));
        AddRetailShortcut(page, workspace, VirtualKey.F4, () => search.Focus(FocusState.Programmatic));
        AddRetailShortcut(page, workspace, VirtualKey.F5, () => _ = HoldSaleAsync());
        AddRetailShortcut(page, workspace, VirtualKey.F6, () => _ = OpenBasketHoldPickerAsync());
        // F9 opens payment review and F10 opens sales; F2, F4, F5 and F6 match the header buttons
        // and search box.
        AddRetailShortcut(page, workspace, VirtualKey.F9, ReviewRetailPayment);
        AddRetailShortcut(page, workspace, VirtualKey.F10, OpenRetailSales);
        return workspace;
    }

    /// <summary>
    /// A submitted search adds the product whose barcode or SKU matches exactly; any other text
    /// reloads the catalogue filtered by it.
    /// </summary>
    private async Task SearchRetail(WorkspacePage tab, AutoSuggestBox search, string query, RetailProductIndex index)
    {
        // The exact lookup gets the query as typed. Only when it finds nothing does the trimmed
        // text become the catalogue filter.
        if (index.Exact(query) is { } product)
        {
            await AddProduct(product);
            search.Text = "";
            return;
        }
        tab.Search = query.Trim();
        // Resetting to page 1 keeps a new filter from opening on a page past its results.
        if (tab.State is RetailCatalogueState state) state.Page = 1;
        ReloadWorkspace(tab);
    }

    /// <summary>
    /// Saves the next basket (empty, or a resumed held one) under its own operation id, then shows
    /// it, unless the connection or the open basket changed meanwhile.
    /// </summary>
    private async Task SwitchRetailBasket(NativeConnection owner, Guid operation, Guid next, IReadOnlyList<BasketLine> lines, IReadOnlyList<HeldRetailBasket> holds)
    {
        // The flag is set before waiting for the lock, so HoldRetailCollection refuses to start
        // while a switch is queued or running; the finally block always clears it.
        changingRetailBasket = true;
        try
        {
            await basketSaveLock.WaitAsync();
            try
            {
                // Abandons the switch if the connection changed, a checkout is running, a sale is
                // uncertain, or the basket was replaced since the caller read basketOperation.
                if (!SameConnection(owner) || checkoutBusy || uncertainSale || operation != basketOperation) return;
                var saved = new SavedBasket(next, lines.ToArray(), false, Guid.NewGuid(), outbox is not null, retailScannerCursor, holds);
                // The new basket is saved before memory is updated; if the save throws, the
                // in-memory basket stays as it was.
                await store.SaveAsync(BasketKey, saved);
                // The connection is checked again because it may have changed during the save.
                if (!SameConnection(owner)) return;
                basket.Clear(); basket.AddRange(lines); basketOperation = next; heldRetailBaskets = holds; retailCollectionPending = false;
                await RecoverBasketQueue(saved, BasketKey, outbox);
            }
            finally { basketSaveLock.Release(); }
        }
        catch (Exception error) when (error is not OutOfMemoryException) { await ShowNoticeAsync("Draft could not be saved", Friendly(error)); }
        finally { changingRetailBasket = false; DrawBasket(); }
    }

    private static void ShowHeldBasketDetails(ComboBox choices, TextBlock details)
    {
        // The text changes only when a held basket is selected; it shows the line count, the local
        // hold time and the total from Money.Calculate.
        if (choices.SelectedItem is HeldRetailBasket held)
            details.Text = $"{held.Lines.Count} lines · {held.HeldAt.ToLocalTime():dd MMM HH:mm} · {Money.Format(Money.Calculate(held.Lines, 0).Total)} before tax";
    }

    private async Task OpenCurrentRetailCollection()
    {
        var owner = CaptureConnection();
        // Takes the first pending collection that SameBasket matches with the open basket.
        var pending = (await Commands.PendingRetailCollections(owner)).FirstOrDefault(SameBasket);
        if (!SameConnection(owner)) return;
        // No matching collection clears the pending flag; otherwise collection continues online
        // for that request.
        if (pending is null) retailCollectionPending = false;
        else await CollectRetailOnline(owner, pending);
        DrawBasket();
    }

    /// <summary>
    /// Leaves the Dalnomex Pay request pending on this PC (Pending Dalnomex Pay payments reopens
    /// it) and starts an empty basket for the next customer.
    /// </summary>
    private async Task HoldRetailCollection()
    {
        if (!retailCollectionPending || checkoutBusy || changingRetailBasket) return;
        // The current operation is passed as the expected id and a new Guid as the next one, so
        // the pending request stays keyed to the old basket while an empty basket replaces it.
        await SwitchRetailBasket(CaptureConnection(), basketOperation, Guid.NewGuid(), Array.Empty<BasketLine>(), heldRetailBaskets);
        RetailStatus("Dalnomex Pay sale held · reopen it from Pending Dalnomex Pay payments");
    }

    private async Task OpenScannerPairing(long shift)
    {
        var owner = CaptureConnection();
        // The client is disposed when this method returns, after the dialog closes, so
        // ScannerPairing can use it only while the dialog is open.
        using var client = owner.Open();
        var feedback = UI.Muted("");
        var content = UI.Stack(UI.Muted("Pair a phone to scan barcodes into this till's basket."), feedback);
        var dialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = "Phone scanner", Content = content,
            PrimaryButtonText = retailScannerActive ? "Pair another phone" : "Show pairing code", SecondaryButtonText = "Disconnect phone",
            IsSecondaryButtonEnabled = retailScannerActive, CloseButtonText = "Close" };
        var pairing = new ScannerPairing { dialog = dialog, client = client, shift = shift, window = this, owner = owner, content = content, feedback = feedback };
        dialog.PrimaryButtonClick += pairing.Pair;
        // Cancelling the close keeps the dialog open after a disconnect so the outcome can be
        // shown in it.
        dialog.SecondaryButtonClick += (_, e) => { e.Cancel = true; pairing.Close(); };
        await UI.ShowThemedAsync(dialog);
        // The status line is refreshed after the dialog only if the connection is still the same.
        if (SameConnection(owner)) RetailStatus(retailScannerActive ? "Phone scanner connected" : "");
    }

    private void RetailOverview()
    {
        if (!Allowed("pos.read")) { Denied(); return; }
        ContentArea.Children.Add(UI.Panel(UI.Text("Point of sale", 18, true), UI.Muted("Scan or choose products, take payment and save receipts."),
            UI.Action("Open point of sale", () => Navigate("sell"), true)));
        ContentArea.Children.Add(UI.Panel(UI.Text("Sales & receipts", 18, true), UI.Muted("Find a sale, save its PDF receipt or return items."),
            UI.Action("Open sales & receipts", OpenRetailSales)));
        // Each card appears only with its permission; the sales card and shortcuts appear to
        // anyone with pos.read.
        if (Allowed("pos.shifts") || Allowed("pos.checkout"))
            ContentArea.Children.Add(UI.Panel(UI.Text("My till", 18, true), UI.Muted("Open a shift, move cash and close with a count."), UI.Action("Open my till", OpenRetailShift)));
        if (Allowed("pos.manage"))
            ContentArea.Children.Add(UI.Panel(UI.Text("Retail settings", 18, true), UI.Muted("Tills, barcodes, stock rules and the receipt footer."), UI.Action("Open retail settings", OpenRetailSettings)));
        ContentArea.Children.Add(UI.Action("Keyboard shortcuts", () => _ = ShowPosShortcuts()));
    }

    private async Task ShowDraftQueue()
    {
        // Without an outbox there is no queue, so no dialog opens.
        if (outbox is null) return;
        // The default token means these queries cannot be cancelled.
        var status = await outbox.StatusAsync(default);
        var conflicts = await outbox.ConflictsAsync(default);
        var panel = UI.Stack(
            UI.Text($"{status.Pending} waiting · {status.Conflicts} need review", 14, false),
            UI.Muted("Uploads save basket drafts only. A synced draft is not a sale or payment.")
        );
        if (draftSyncPaused) panel.Children.Add(UI.Muted("ObbeLio couldn’t upload a draft. It’s still saved on this PC. Select Sync now to try again."));
        // Conflicts are grouped by draft and only the last one per draft is kept, so each draft
        // gets one panel.
        foreach (var conflict in conflicts.GroupBy(x => x.DraftId).Select(g => g.Last())
        ) {
            var copy = UI.Action("Save local draft as a separate copy", () => new DraftConflictScope { conflict = conflict, window = this }.SaveAsCopy(), false);
            // Only the first eight characters of the draft id are shown as a short label.
            panel.Children.Add(UI.Panel(UI.Text("Draft " + conflict.DraftId.ToString()[..8], 14, false),
                UI.Muted("The server rejected this version. Its existing copy will not be overwritten. Review cached products if the copy is also rejected."), copy));
        }
        panel.Children.Add(UI.Action("Sync now", RetryPending, false));
        var dialog = new ContentDialog { Title = "Draft synchronization", XamlRoot = Root.XamlRoot, CloseButtonText = "Close",
            Content = new ScrollViewer { Content = panel, MaxHeight = 450 } };
        await UI.ShowThemedAsync(dialog);
    }
}
