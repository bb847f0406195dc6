/*
 * Builds the retail parts of the main window's workspace tabs. A sales overview turns its filter
 * controls into the shared commandFilters and reloads the tab, while its section cards load
 * concurrently and fill in one by one. A paged retail sales history keeps its filters in the tab's
 * RetailHistoryState, and a read-only view shows one sale. An online payment request dialog is
 * shown again until the request is settled, kept or forgotten, and forgetting it gives the basket
 * a new operation. After awaits, results are dropped if SessionOwner or SameConnection shows the
 * connection has changed.
 */
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel;
using Windows.Graphics;
using ObbeLio.Core;
using ObbeLio.Windows.Controls;
using ObbeLio.Windows.Infrastructure;

namespace ObbeLio.Windows;

public sealed partial class MainWindow : Window
{
    // Sections load concurrently, each replacing only its own card.
    private async Task ReloadCommand(WorkspacePage tab, CommandContext context)
    {
        // The owner, token and filter are captured once, so every section load and the Try again
        // button use this filter even if Apply replaces commandFilters meanwhile, and the final
        // timestamp is written only if the session is unchanged.
        var owner = SessionOwner;
        var ct = connectionLifetime.Token;
        var applied = commandFilters;
        var root = tab.Body;
        // LoadAll appends " · Updated HH:mm" to this heading once every section has settled.
        var fresh = new TextBlock { Text = "Sales overview" };
        root.Children.Add(fresh);
        var filters = new Grid { ColumnSpacing = 10, RowSpacing = 10, Margin = new Thickness(0, 0, 0, 16) };
        root.Children.Add(filters);
        var controls = new List<UIElement>();
        var period = new ComboBox { Header = "Period", Width = 150, SelectedValuePath = "Tag" };
        foreach (var choice in context.Periods) period.Items.Add(new ComboBoxItem { Tag = choice.Value, Content = choice.Label });
        // SelectedValue matches against each item's Tag, so a stored period that is not among
        // context.Periods leaves the box empty.
        period.SelectedValue = applied.Period;
        controls.Add(period);
        // A null or unparsable stored date leaves the picker empty instead of failing.
        var from = new CalendarDatePicker { Header = "From", Width = 220, Date = DateTimeOffset.TryParse(applied.From, out var startDate) ? startDate : null };
        controls.Add(from);
        var to = new CalendarDatePicker { Header = "To", Width = 220, Date = DateTimeOffset.TryParse(applied.To, out var endDate) ? endDate : null };
        controls.Add(to);
        void ShowCustom()
        {
            // The date pickers show only for the "custom" period. LayoutFilters skips collapsed
            // controls, so it is also hooked to SelectionChanged below to close the gap.
            from.Visibility = to.Visibility = (string?)period.SelectedValue == "custom" ? Visibility.Visible : Visibility.Collapsed;
        }
        period.SelectionChanged += (_, _) => ShowCustom();
        var branch = new ComboBox { Header = "Outlet", Width = 220, SelectedValuePath = "Tag" };
        // The empty Tag stands for all outlets: Apply's long.TryParse fails on it and sends a null
        // branch scope.
        branch.Items.Add(new ComboBoxItem { Tag = "", Content = "All outlets" });
        foreach (var place in context.Branches) branch.Items.Add(new ComboBoxItem { Tag = place.Value, Content = place.Label });
        // A null BranchId selects the empty-Tag "All outlets" item.
        branch.SelectedValue = applied.BranchId?.ToString() ?? "";
        controls.Add(branch);
        var currencies = new ComboBox { Header = "Currency", Width = 120 };
        // The currency list is preferred; a single nonempty context.Currency is offered only when
        // the list is null or empty.
        if (context.Currencies is { Count: > 0 } offerings) foreach (var currency in offerings) currencies.Items.Add(currency);
        else if (context.Currency is { Length: > 0 } only) currencies.Items.Add(only);
        // Picks the applied currency if listed, else context.Currency, else the first listed, else
        // "". Example: list [USD, EUR] with EUR applied gives EUR; with GBP applied and no
        // context.Currency it gives USD.
        currencies.SelectedItem = context.Currencies?.FirstOrDefault(currency => currency == applied.Currency) ?? context.Currency ?? (context.Currencies is { Count: > 0 } available ? available[0] : "");
        controls.Add(currencies);
        var grain = new ComboBox { Header = "By", Width = 130, SelectedValuePath = "Tag" };
        foreach (var choice in new[] { new CommandOption("day", "Daily"), new CommandOption("week", "Weekly"), new CommandOption("month", "Monthly"), new CommandOption("quarter", "Quarterly") }) grain.Items.Add(new ComboBoxItem { Tag = choice.Value, Content = choice.Label });
        // With no stored grain, the grain of the context's period is used.
        grain.SelectedValue = applied.Grain ?? context.Period.Grain;
        controls.Add(grain);
        void Apply()
        {
            long? scope = long.TryParse((string?)branch.SelectedValue, out var branchId) ? branchId : null;
            // A missing period falls back to "30d", and dates are sent as yyyy-MM-dd. The new
            // filter is saved before ReloadWorkspace, so the rebuilt tab reads it back through
            // commandFilters.
            commandFilters = new CommandFilter((string?)period.SelectedValue ?? "30d", from.Date?.ToString("yyyy-MM-dd"), to.Date?.ToString("yyyy-MM-dd"), scope, (string?)currencies.SelectedItem, (string?)grain.SelectedValue, null);
            ReloadWorkspace(tab);
        }
        void Refresh()
        {
            // Cached reads are cleared first, so the reload fetches fresh data with the unchanged
            // filter.
            reads.Invalidate();
            ReloadWorkspace(tab);
        }
        controls.Add(UI.Action("Apply", Apply));
        controls.Add(UI.Action("Refresh", Refresh));
        void LayoutFilters()
        {
            // Fits one 160-pixel column per step of width, treating widths under 320 as 320 and
            // capping at six. Example: 700 px gives 4 columns, 200 px gives 2, and 1200 px gives
            // 6.
            var columns = Math.Max(1, Math.Min(6, (int)(Math.Max(filters.ActualWidth, 320) / 160)));
            filters.ColumnDefinitions.Clear();
            filters.RowDefinitions.Clear();
            for (var i = 0; i < columns; i++) filters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Only visible controls get cells, so the collapsed date pickers leave no empty slots.
            var visible = controls.OfType<FrameworkElement>().Where(x => x.Visibility == Visibility.Visible).ToArray();
            for (var i = 0; i < visible.Length; i++)
            {
                // A new auto-height row starts whenever a control falls into column zero. Example:
                // 7 visible controls in 4 columns fill rows 0 and 1.
                if (i % columns == 0) filters.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetColumn(visible[i], i % columns); Grid.SetRow(visible[i], i / columns); visible[i].HorizontalAlignment = HorizontalAlignment.Stretch;
            }
        }
        filters.SizeChanged += (_, _) => LayoutFilters();
        period.SelectionChanged += (_, _) => LayoutFilters();
        foreach (var value in controls) filters.Children.Add(value);
        // Visibility is settled before the first layout, so the initial grid already excludes
        // hidden date pickers.
        ShowCustom();
        LayoutFilters();
        var grid = new Grid { ColumnSpacing = 16, RowSpacing = 16 };
        root.Children.Add(grid);
        // Cards are added in the order of context.Sections, and LoadAll relies on that by pairing
        // each definition with panels[i].
        var panels = new List<(Border Panel, string Key)>();
        foreach (var definition in context.Sections)
        {
            var card = new Border { Child = new StackPanel { Spacing = 8 } };
            panels.Add((card, definition.Key));
            grid.Children.Add(card);
        }
        void Layout()
        {
            // Two columns are used from 1000 pixels of width upward.
            var columns = grid.ActualWidth >= 1000 ? 2 : 1;
            grid.ColumnDefinitions.Clear();
            grid.RowDefinitions.Clear();
            for (var i = 0; i < columns; i++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var row = 0;
            var column = 0;
            foreach (var (panel, key) in panels)
            {
                // Cards keyed "attention" or "activity" span every column and start on a fresh
                // row. Example with 2 columns and keys a, attention, b, c: a goes to row 0,
                // attention fills row 1, and b and c share row 2.
                var wide = key == "attention" || key == "activity";
                if (wide && column > 0) { row++; column = 0; }
                while (grid.RowDefinitions.Count <= row) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(panel, row); Grid.SetColumn(panel, column); Grid.SetColumnSpan(panel, wide ? columns : 1);
                if (wide) { row++; column = 0; }
                else if (++column == columns) { row++; column = 0; }
            }
        }
        grid.SizeChanged += (_, _) => Layout();
        Layout();
        async Task LoadSection(CommandSectionDefinition definition, Border card)
        {
            // Any non-cancellation failure replaces the card with its definition title, a friendly
            // message and a Try again button that reruns this load for this card only.
            // Cancellation passes through to LoadAll.
            try
            {
                var section = await api.CommandSectionAsync(definition.Key, applied, ct);
                // After the await, a cancelled connection stops the load before it writes into a
                // card that belongs to a closed session.
                ct.ThrowIfCancellationRequested();
                ((Panel)card.Child).Children.Clear();
                ((Panel)card.Child).Children.Add(UI.SectionTitle(section.Title));
                // The card lists row titles when there are any, and otherwise the section's
                // description.
                if (section.Rows is { Count: > 0 } lines)
                    foreach (var line in lines) ((Panel)card.Child).Children.Add(UI.Muted(line.Title));
                else
                    ((Panel)card.Child).Children.Add(UI.Muted(section.Description));
                if (section.Actions is { Count: > 0 })
                {
                    var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                    // Each button captures its own action, so it runs CommandAction for the action
                    // it shows.
                    foreach (var action in section.Actions) actions.Children.Add(UI.Action(action.Label, () => CommandAction(action)));
                    ((Panel)card.Child).Children.Add(actions);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                ((Panel)card.Child).Children.Clear();
                ((Panel)card.Child).Children.Add(UI.SectionTitle(definition.Title));
                ((Panel)card.Child).Children.Add(UI.Muted(Friendly(ex)));
                ((Panel)card.Child).Children.Add(UI.Action("Try again", () => LoadSection(definition, card)));
            }
        }
        async Task LoadAll()
        {
            try
            {
                // Each LoadSection handles its own errors, so one failing section does not stop
                // the others from filling in.
                await Task.WhenAll(context.Sections.Select((definition, i) => LoadSection(definition, panels[i].Panel)));
                ct.ThrowIfCancellationRequested();
                // The time shown is context.AsOf converted to local time, not the moment loading
                // finished.
                if (owner == SessionOwner && !tab.Closed) fresh.Text += $" · Updated {DateTimeOffset.Parse(context.AsOf).ToLocalTime():HH:mm}";
            }
            catch (OperationCanceledException) { }
        }
        await LoadAll();
    }

    /// <summary>
    /// Returns null when the dialog is cancelled or nothing is selected. Otherwise it returns the
    /// chosen basket and every other held basket.
    /// </summary>
    private async Task<(HeldRetailBasket Basket, List<HeldRetailBasket> Remaining)?> ChooseHeldRetailBasket(IReadOnlyList<HeldRetailBasket> held)
    {
        // The first held sale is preselected, so the details box has content as soon as the dialog
        // opens.
        var choices = new ComboBox { Header = "Held sale", ItemsSource = held, SelectedIndex = 0 };
        var details = new TextBlock { TextWrapping = TextWrapping.Wrap };
        void ShowDetails() => ShowHeldBasketDetails(choices, details);
        choices.SelectionChanged += (_, _) => ShowDetails();
        ShowDetails();
        var dialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = "Resume held sale", Content = UI.Stack(UI.Field("Held sale", choices), UI.Field("Details", details)), PrimaryButtonText = "Resume", CloseButtonText = "Cancel" };
        if (await UI.ShowThemedAsync(dialog) != ContentDialogResult.Primary) return null;
        if (choices.SelectedItem is not HeldRetailBasket selected) return null;
        // Baskets are matched by Operation, so the remaining list leaves out every basket that
        // shares the chosen operation.
        var chosen = held.First(item => item.Operation == selected.Operation);
        var remaining = held.Where(item => item.Operation != selected.Operation).ToList();
        return (chosen, remaining);
    }

    private async Task ShowRetailHistory(NativeConnection owner, WorkspacePage tab)
    {
        // Without the pos.read permission, only the denial is shown.
        if (!Allowed("pos.read")) { Denied(); return; }
        // The filters live in the tab's state, so Apply and the pager keep them across reloads.
        var state = tab.State as RetailHistoryState ?? new RetailHistoryState(); tab.State = state;
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        actions.Children.Add(UI.Action("Sales analysis", () => OpenWorkspace("report:pos-sales", "Retail sales report")));
        var search = new TextBox { Header = "Search", PlaceholderText = "Sale, customer, reference or cashier", Width = 320, Text = state.Search };
        var from = new DatePicker { Header = "From", Date = state.From }; var to = new DatePicker { Header = "To", Date = state.To };
        void Apply()
        {
            // Applying a filter resets to page 1, so a narrower result never opens on a page past
            // its end.
            state.Search = search.Text.Trim(); state.From = from.Date; state.To = to.Date; state.Page = 1; ReloadWorkspace(tab);
        }
        // Enter in the search box applies the filters; marking the key handled stops it from being
        // processed further.
        search.KeyDown += (_, e) => { if (e.Key == global::Windows.System.VirtualKey.Enter) { e.Handled = true; Apply(); } };
        actions.Children.Add(search); actions.Children.Add(from); actions.Children.Add(to);
        actions.Children.Add(UI.Action("Apply", Apply));
        ContentArea.Children.Add(actions);
        // From starts at midnight and To ends at the last tick of its day, so the whole To day is
        // included. Both use the local offset and are sent in round-trip "O" format.
        DateTimeOffset? fromDate = state.From is { } start ? new DateTimeOffset(start.Date) : null;
        DateTimeOffset? toDate = state.To is { } end ? new DateTimeOffset(end.Date.AddDays(1).AddTicks(-1)) : null;
        var list = await api.RetailSalesAsync(state.Search, state.Page, fromDate?.ToString("O"), toDate?.ToString("O"), tab.Cancellation.Token);
        // The listing is dropped if the connection changed while it loaded.
        if (!SameConnection(owner)) return;
        // Page count is the total over the page size, rounded up, with the page size floored at 1.
        // Example: 45 sales at 20 per page gives 3 pages.
        var pages = (int)Math.Ceiling(list.Total / (double)Math.Max(1, list.PerPage));
        var output = new StackPanel { Spacing = 10 };
        if (list.Data.Count == 0) output.Children.Add(UI.Muted("No retail sales match the filters."));
        else
        {
            // Each row is keyed by sale id and carries the RetailSaleRow as its source, so opening
            // a record can reach its id and reference.
            output.Children.Add(new RecordTable(["Date", "Sale", "Customer", "Total", "Status"], list.Data.Select(row => (row.Id.ToString(), (IReadOnlyList<string>)[row.CompletedAt ?? "", row.Reference, row.Customer ?? "—", Money.Format(row.Total, row.Currency), row.Status], (object?)row)), multipleSelection: false, openLabel: "Open sale")
                { OpenRecord = record => { if (record.Source is RetailSaleRow row) OpenWorkspace($"retail-sale:{row.Id}", row.Reference); } });
            output.Children.Add(UI.Muted($"Page {list.Page} of {Math.Max(1, pages)} · {list.Total:N0} sales"));
            var pager = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // The pager changes only state.Page. Search and dates stay in the tab state and
            // survive the reload.
            if (state.Page > 1) pager.Children.Add(UI.Action("Previous", () => { state.Page--; ReloadWorkspace(tab); }));
            if (state.Page < Math.Max(1, pages)) pager.Children.Add(UI.Action("Next", () => { state.Page++; ReloadWorkspace(tab); }));
            if (pager.Children.Count > 0) output.Children.Add(pager);
        }
        ContentArea.Children.Add(output);
    }

    private void ShowRetailSale(NativeConnection owner, RetailSaleDetail sale, WorkspacePage tab)
    {
        // Quantities show up to three decimals, and an item with no SKU shows "Product deleted" on
        // a second line. All amounts use the sale's currency.
        string[] ItemRow(RetailSaleItem item) => [item.Name + "\n" + (item.Sku ?? "Product deleted"), item.Quantity.ToString("0.###"), item.QuantityRefunded.ToString("0.###"), Money.Format(item.UnitPrice, sale.Currency), Money.Format(item.Discount, sale.Currency), Money.Format(item.Tax, sale.Currency), Money.Format(item.Total, sale.Currency)];
        string[] PaymentRow(RetailSalePayment payment) => [RetailMethod(payment.Method), Money.Format(payment.Amount, sale.Currency), payment.Reference ?? "—", payment.Status];
        string[] ReturnsRow(RetailReturnRow saleReturn) => [saleReturn.Reference, saleReturn.CompletedAt, Money.Format(saleReturn.Total, sale.Currency), RetailMethod(saleReturn.Method), saleReturn.Reason];
        ContentArea.Children.Add(UI.Panel(UI.Text("Items", 19, true), UI.Table(["Item", "Quantity", "Refunded", "Unit price", "Discount", "Tax", "Total"], sale.Items.Select(ItemRow))));
        ContentArea.Children.Add(UI.Panel(UI.Text("Payments", 19, true), UI.Table(["Method", "Amount", "Reference", "Status"], sale.Payments.Select(PaymentRow))));
        // The Returns panel appears only when the sale has returns.
        if (sale.Returns.Count > 0) ContentArea.Children.Add(UI.Panel(UI.Text("Returns", 19, true), UI.Table(["Return", "Date", "Total", "Method", "Reason"], sale.Returns.Select(ReturnsRow))));
    }

    /// <summary>
    /// Shows a Dalnomex Pay request of this PC until it is paid and completed as a sale, or the
    /// cashier closes it; a closed request stays pending and can be reopened, unless the cashier
    /// forgets it.
    /// </summary>
    private async Task CollectRetailOnline(NativeConnection owner, PendingRetailCollection pending)
    {
        if (!SameConnection(owner)) return;
        // The basket paid by this request stays locked until the payment is completed or held.
        if (pending.Operation == basketOperation) { retailCollectionPending = true; RetailChanged(); }
        var heading = new TextBlock { Style = (Style)Application.Current.Resources["TitleTextBlockStyle"], Text = "Dalnomex Pay" };
        var amount = new TextBlock { FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, FontSize = 22, Text = Money.Format(pending.ExpectedTotal) };
        var status = new TextBlock { Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 133, 77, 14)) };
        var instructions = new TextBlock { Text = "The customer approves the amount on their phone. Any Vodafone Cash/MiniPay or M-Pesa Business Paybill / Till Buy Goods destination can be entered. This window checks automatically.", TextWrapping = TextWrapping.Wrap };
        var feedback = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var items = new StackPanel { Spacing = 6 };
        var linkButton = new Button { Content = "Open payment page", Visibility = Visibility.Collapsed };
        var copy = new Button { Content = "Copy payment link" };
        var picture = new Image { Width = 220, Height = 220 };
        // The collection object holds the state shared between the dialog's handlers and the loop
        // below, including the timer, the current request status, the displayed link and the
        // finished flag.
        var collection = new RetailCollectionDialog { window = this, owner = owner, pending = pending, alive = true, status = status, feedback = feedback, items = items,
            linkButton = linkButton, picture = picture, timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) } };
        // A link is opened only if it is absolute HTTPS on the single expected host. CheckPayment
        // applies the same rule before showing the button.
        linkButton.Click += async (_, _) => { if (collection.displayedLink is { } link && Uri.TryCreate(link, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && uri.Host == "checkout.example") await global::Windows.System.Launcher.LaunchUriAsync(uri); };
        copy.Click += collection.CopyLink;
        var dialog = collection.dialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = "Collect retail payment", Content = new StackPanel { Spacing = 12, Children = { heading, amount, status, instructions, feedback, items, linkButton, copy, picture } }, PrimaryButtonText = "Check payment", CloseButtonText = "Close", DefaultButton = ContentDialogButton.Primary };
        // One check runs as the dialog opens, then another every 3 seconds; the primary button
        // checks again, or completes the sale once the payment is received.
        dialog.Opened += collection.OnOpened;
        // Handlers are attached once, before the loop, so showing the same dialog again does not
        // attach them twice.
        dialog.PrimaryButtonClick += collection.OnPrimaryClick;
        dialog.CloseButtonClick += collection.OnCloseClick;
        collection.timer.Tick += collection.OnTimerTick;
        while (true)
        {
            collection.alive = true;
            await UI.ShowThemedAsync(dialog);
            // The timer is stopped and alive cleared after each showing, so no automatic checks
            // run while the follow-up question is open.
            collection.timer.Stop();
            collection.alive = false;
            // A finished collection or a changed connection ends the method without forgetting the
            // request.
            if (collection.finished || !SameConnection(owner)) return;
            // A failed request is forgotten. An unpaid one is forgotten only when the cashier
            // chooses so, because the customer has decided not to pay; a paid one is never
            // forgotten, so that the payment can still be recovered and completed later.
            if (collection.current?.Status == "failed") break;
            // A paid request returns without being forgotten, leaving the basket locked so the
            // payment can be completed later.
            if (collection.current?.Status == "paid") return;
            var choice = await AskAboutPaymentInProgress();
            // "Check that payment" shows the same dialog again.
            if (choice == ContentDialogResult.Primary && SameConnection(owner)) continue;
            // "Keep waiting", a dismissed question or a changed connection leaves the request
            // pending; only "Forget this payment" falls through to forgetting it.
            if (choice != ContentDialogResult.Secondary || !SameConnection(owner)) return;
            break;
        }
        // Reached only for a failed request or when the cashier chose to forget it.
        await ForgetRetailCollection(owner, pending);
    }

    /// <summary>
    /// Only one payment may be under way for a basket. The cashier either checks that payment,
    /// forgets it because the customer has decided not to pay, or keeps waiting.
    /// </summary>
    private async Task<ContentDialogResult> AskAboutPaymentInProgress() => await new ContentDialog
    {
        XamlRoot = Root.XamlRoot,
        Title = "Payment already in progress",
        Content = "This device has a payment already under way. Check that payment or choose \"Forget this payment\" if the customer has decided not to pay.",
        PrimaryButtonText = "Check that payment",
        SecondaryButtonText = "Forget this payment",
        CloseButtonText = "Keep waiting",
        DefaultButton = ContentDialogButton.Primary
    }.ShowThemedAsync();

    /// <summary>
    /// Forgets a Dalnomex Pay request on this device; its basket gets a new operation so it can be
    /// paid another way.
    /// </summary>
    private async Task ForgetRetailCollection(NativeConnection owner, PendingRetailCollection pending)
    {
        // The acknowledgement is always sent. The basket is changed only if the connection is
        // unchanged and this request paid the current basket.
        await Commands.AcknowledgeRetailCollection(owner, pending.Operation);
        // The new operation is set before SaveBasket, so the saved basket carries it and can be
        // paid another way.
        if (SameConnection(owner) && pending.Operation == basketOperation) { basketOperation = Guid.NewGuid(); retailCollectionPending = false; await SaveBasket(); RetailChanged(); }
    }
}
