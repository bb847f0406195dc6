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
        // The session owner, cancellation token and filters are captured once, so section loads
        // that finish late are checked against this snapshot and not against later state.
        var owner = SessionOwner;
        var ct = connectionLifetime.Token;
        var applied = commandFilters;
        var root = Workspace(tab.Content);
        // This heading doubles as the freshness label; "Updated HH:mm" is appended to it only
        // after every section has loaded.
        var fresh = new TextBlock { Text = Localization.Text("Sales overview", "comments20") };
        root.Animated(fresh);
        var filters = new Grid { ColumnSpacing = 10, RowSpacing = 10, Margin = new Thickness(0, 0, 0, 16) };
        root.Animated(filters);
        var controls = new List<UIElement>();
        var period = new ComboBox { Header = "Period", Width = 150, SelectedValuePath = "Tag" };
        foreach (var choice in context.Periods) period.Items.Add(new ComboBoxItem { Tag = choice.Value, Content = choice.Label });
        period.SelectedValue = applied.Period;
        controls.Add(period);
        var from = new CalendarDatePicker { Header = "From", Width = 220, Date = DateTimeOffset.TryParse(applied.From, out var startDate) ? startDate : null };
        controls.Add(from);
        var to = new CalendarDatePicker { Header = "To", Width = 220, Date = DateTimeOffset.TryParse(applied.To, out var endDate) ? endDate : null };
        controls.Add(to);
        void ShowCustom()
        {
            from.Visibility = to.Visibility = (string?)period.SelectedValue == "custom" ? Visibility.Visible : Visibility.Collapsed;
        }
        period.SelectionChanged += (_, _) => ShowCustom();
        var branch = new ComboBox { Header = "Outlet", Width = 220, SelectedValuePath = "Tag" };
        branch.Items.Add(new ComboBoxItem { Tag = "", Content = "All outlets" });
        foreach (var place in context.Branches) branch.Items.Add(new ComboBoxItem { Tag = place.Id.ToString(), Content = place.Name });
        branch.SelectedValue = applied.BranchId?.ToString() ?? "";
        controls.Add(branch);
        var currencies = new ComboBox { Header = "Currency", Width = 120 };
        if (context.Currencies is { Length: > 0 } offerings) foreach (var currency in offerings) currencies.Items.Add(currency);
        else if (context.Currency is { Length: > 0 } only) currencies.Items.Add(only);
        // The currency pick falls back in order: the applied currency if it is on offer, then the
        // context's single currency, then the first offered one, then an empty string.
        currencies.SelectedItem = context.Currencies?.FirstOrDefault(currency => currency == applied.Currency) ?? context.Currency ?? (context.Currencies is { Length: > 0 } available ? available[0] : "");
        controls.Add(currencies);
        var grain = new ComboBox { Header = "By", Width = 130, SelectedValuePath = "Tag" };
        foreach (var choice in context.IntervalOptions ?? []) grain.Items.Add(new ComboBoxItem { Tag = choice.Value, Content = choice.Label });
        grain.SelectedValue = applied.Interval ?? context.Interval;
        controls.Add(grain);
        void Apply()
        {
            long? scope = long.TryParse((string?)branch.SelectedValue, out var s) ? s : null;
            // If no period is selected the filter falls back to "30d". Dates go out as yyyy-MM-dd,
            // and an empty picker sends null.
            commandFilters = new CommandFilter((string?)period.SelectedValue ?? "30d", from.Date?.ToString("yyyy-MM-dd"), to.Date?.ToString("yyyy-MM-dd"), scope, (string?)currencies.SelectedItem, (string?)grain.SelectedValue, null);
            // Apply only swaps the filters and reloads, so cached reads may still be served.
            // Refresh below clears them first.
            ReloadWorkspace(tab);
        }
        void Refresh()
        {
            // The cache is cleared before reloading so that Refresh fetches new data instead of
            // reusing cached results.
            reads.Invalidate();
            ReloadWorkspace(tab);
        }
        controls.Add(UI.Action("Apply", Apply));
        controls.Add(UI.Action("Refresh", Refresh));
        void LayoutFilters()
        {
            // Controls take about 160 px each, between 1 and 6 columns, and widths under 320 count
            // as 320. For example, 800 px gives 800 / 160 = 5 columns, and 200 px gives 2.
            var columns = Math.Max(1, Math.Min(6, (int)(Math.Max(filters.ActualWidth, 320) / 160)));
            filters.ColumnDefinitions.Clear();
            filters.RowDefinitions.Clear();
            for (var i = 0; i < columns; i++) filters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Only visible controls are given cells, so the hidden From and To pickers leave no
            // gaps in the grid.
            var visible = controls.OfType<FrameworkElement>().Where(x => x.Visibility == Visibility.Visible).ToArray();
            for (var i = 0; i < visible.Length; i++)
            {
                if (i % columns == 0) filters.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetColumn(visible[i], i % columns); Grid.SetRow(visible[i], i / columns); visible[i].HorizontalAlignment = HorizontalAlignment.Stretch;
            }
        }
        filters.SizeChanged += (_, _) => LayoutFilters();
        // Changing the period can show or hide the date pickers, so the cells must be laid out
        // again.
        period.SelectionChanged += (_, _) => LayoutFilters();
        foreach (var value in controls) filters.Children.Add(value);
        // Visibility is set before the first layout so that only the controls that should show get
        // cells.
        ShowCustom();
        LayoutFilters();
        var grid = new Grid { ColumnSpacing = 16, RowSpacing = 16 };
        root.Animated(grid);
        var panels = new List<(Border Panel, string Key)>();
        foreach (var definition in context.Sections)
        {
            // Cards are created in the same order as context.Sections. LoadAll relies on this when
            // it pairs panels[i] with section i.
            var card = new Border { Child = new StackPanel { Spacing = 8 } };
            panels.Add((card, definition.Key));
            grid.Children.Add(card);
        }
        void Layout()
        {
            // Two card columns are used at 1000 px and wider, otherwise one.
            var columns = grid.ActualWidth >= 1000 ? 2 : 1;
            grid.ColumnDefinitions.Clear();
            grid.RowDefinitions.Clear();
            for (var i = 0; i < columns; i++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var row = 0;
            var column = 0;
            foreach (var (panel, key) in panels)
            {
                // The "attention" and "activity" cards always begin a new row and span every
                // column. The next card then starts on a fresh row.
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
            try
            {
                // Each section is fetched on its own and fills only its own card, so a slow or
                // failing section leaves the others alone.
                var section = await Commands.Section(owner, definition.Key, applied, ct);
                // If the connection ended during the fetch, the card is left unchanged and not
                // filled with stale content.
                ct.ThrowIfCancellationRequested();
                ((Panel)card.Child).Children.Clear();
                ((Panel)card.Child).Children.Add(UI.SectionTitle(section.Title));
                if (section.Lines is { Count: > 0 } lines)
                    foreach (var line in lines) ((Panel)card.Child).Children.Add(UI.Muted(line.Text));
                else
                    ((Panel)card.Child).Children.Add(UI.Muted(section.Empty));
                if (section.Actions is { Length: > 0 })
                {
                    var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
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
                // Each section's definition is paired by index with the card built for it.
                await Task.WhenAll(context.Sections.Select((definition, i) => LoadSection(definition, panels[i].Panel)));
                ct.ThrowIfCancellationRequested();
                // The time is appended only if the same session still owns the window and the tab
                // is open. AsOf is converted to local time.
                if (owner == SessionOwner && !tab.Closed) fresh.Text += $" · Updated {DateTimeOffset.Parse(context.AsOf).ToLocalTime():HH:mm}";
            }
            catch (OperationCanceledException) { }
        }
        await LoadAll();
    }

    private async Task<(HeldRetailBasket Basket, List<HeldRetailBasket> Remaining)?> ChooseHeldRetailBasket(IReadOnlyList<HeldRetailBasket> held)
    {
        var choices = new ComboBox { Header = "Held sale", ItemsSource = held, SelectedIndex = 0 };
        var details = new TextBlock { TextWrapping = TextWrapping.Wrap };
        void ShowDetails()
        {
            if (choices.SelectedItem is HeldRetailBasket basket)
                details.Text = $"{basket.Lines.Count} lines · {basket.HeldAt.ToLocalTime():dd MMM HH:mm} · {Money.Format(Money.Calculate(basket.Lines, CashRounding.None).Total)} before tax";
        }
        choices.SelectionChanged += (_, _) => ShowDetails();
        ShowDetails();
        if (!await FormDialog("Resume held sale", [("Held sale", choices), ("Details", details)], false, "Resume")) return null;
        if (choices.SelectedItem is not HeldRetailBasket selected) return null;
        // The held sale is matched by Operation, and every other held sale is returned as the
        // remaining list.
        var chosen = held.First(item => item.Operation == selected.Operation);
        var remaining = held.Where(item => item.Operation != selected.Operation).ToList();
        return (chosen, remaining);
    }

    private async Task ShowRetailHistory(NativeConnection owner, WorkspacePage tab)
    {
        var state = new RetailHistoryState();
        var root = Workspace(tab.Content);
        root.Animated(UI.Text(Localization.Text("Retail sales", "hub20")));
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        actions.Children.Add(UI.Action("Sales analysis", () => OpenWorkspace("report:pos-sales", "Retail sales report")));
        var search = new TextBox { Header = "Search", PlaceholderText = "Sale, customer, reference or cashier", Width = 320 };
        var from = new DatePicker { Header = "From", Date = state.From ?? default }; var to = new DatePicker { Header = "To", Date = state.To ?? default };
        void Apply()
        {
            state.Search = search.Text.Trim(); state.From = from.Date; state.To = to.Date; state.Page = 1; ReloadWorkspace(tab);
        }
        search.KeyDown += (_, e) => { if (e.Key == global::Windows.System.VirtualKey.Enter) { e.Handled = true; Apply(); } };
        actions.Children.Add(search); actions.Children.Add(from); actions.Children.Add(to);
        actions.Children.Add(UI.Action("Apply", Apply));
        root.Animated(actions);
        // Both bounds are taken from the date part in local time. From starts at 00:00.
        DateTimeOffset? fromDate = state.From is { } start ? new DateTimeOffset(start.Date) : null;
        // To is pushed to the last tick of its day, so the whole end day is included. For example,
        // 5 March becomes 5 March 23:59:59.9999999.
        DateTimeOffset? toDate = state.To is { } end ? new DateTimeOffset(end.Date.AddDays(1).AddTicks(-1)) : null;
        var list = await reads.Retail(owner, state.Search, fromDate, toDate, state.Page);
        var output = new StackPanel { Spacing = 10 };
        if (list.Rows.Count == 0) output.Children.Add(UI.Muted("No retail sales match the filters."));
        else
        {
            // Footer and pager use at least one page, so an empty result still reads "Page 1 of
            // 1".
            output.Children.Add(new ObbeLio.Windows.Controls.Table { Columns = ["Date", "Sale", "Customer", "Reference", "Payment", "Cashier", "Total", "Returned", "Status"], Rows = list.Rows.Select(row => new ObbeLio.Windows.Controls.TableRecord([row.CompletedAt, row.Reference, row.Customer ?? "—", row.ReferenceNumber ?? "—", RetailMethod(row.PaymentMethod), row.CashierName ?? "Staff", Money.Format(row.Total, row.Currency), row.ReturnedPercent, row.Status], row)).ToArray(), Empty = list.Rows.Count == 0 ? "No retail sales match the filters." : string.Empty, Footer = $"Page {list.Page} of {Math.Max(1, list.Pages)} · {list.Total:N0} sales", OnOpen = record => { if (record.Source is RetailSaleRow row) OpenWorkspace($"retail-sale:{row.Id}", row.Reference); } });
            var pager = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            if (state.Page > 1) pager.Children.Add(UI.Action("Previous", () => { state.Page--; ReloadWorkspace(tab); }));
            if (state.Page < Math.Max(1, list.Pages)) pager.Children.Add(UI.Action("Next", () => { state.Page++; ReloadWorkspace(tab); }));
            if (pager.Children.Count > 0) output.Children.Add(pager);
        }
        root.Animated(output);
    }

    private void ShowRetailSale(NativeConnection owner, RetailSaleDetail sale, WorkspacePage tab)
    {
        var root = Workspace(tab.Content);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        actions.Children.Add(UI.Action("Check payment", () => RecoverRetailTask(owner, false, tab)));
        actions.Children.Add(UI.Action("Recover payment", () => RecoverRetailTask(owner, true, tab)));
        actions.Children.Add(UI.Action("Return items", () => RetailReturnForm(owner, sale, tab)));
        root.Animated(actions);
        string[] ItemRow(RetailSaleItem item) => [item.Name, item.Quantity.ToString("0.###"), item.QuantityRefunded.ToString("0.###"), Money.Format(item.UnitPrice, sale.Currency), Money.Format(item.Discount, sale.Currency), Money.Format(item.Tax, sale.Currency), Money.Format(item.Total, sale.Currency)];
        string[] PaymentRow(RetailSalePayment payment) => [RetailMethod(payment.Method), Money.Format(payment.Amount, sale.Currency), payment.Reference ?? "—", payment.Status];
        string[] ReturnsRow(RetailReturnRow return_) => [return_.Reference, return_.CompletedAt, Money.Format(return_.Total, sale.Currency), RetailMethod(return_.Method), return_.Reason];
        root.Animated(new ObbeLio.Windows.Controls.Table { Columns = ["Item", "Quantity", "Refunded", "Unit price", "Discount", "Tax", "Total"], Rows = sale.Items.Select(item => new ObbeLio.Windows.Controls.TableRecord(ItemRow(item), item)).ToArray() });
        root.Animated(new ObbeLio.Windows.Controls.Table { Columns = ["Method", "Amount", "Reference", "Status"], Rows = sale.Payments.Select(payment => new ObbeLio.Windows.Controls.TableRecord(PaymentRow(payment), payment)).ToArray() });
        root.Animated(new ObbeLio.Windows.Controls.Table { Columns = ["Return", "Date", "Total", "Method", "Reason"], Rows = sale.Returns.Select(return_ => new ObbeLio.Windows.Controls.TableRecord(ReturnsRow(return_), return_)).ToArray() });
    }

    private async Task CollectRetailOnline(NativeConnection owner, RetailSaleDetail? sale = null)
    {
        if (!SameConnection(owner)) return;
        // A held sale supplies its own operation. Otherwise the basket's operation is used, but
        // only when the basket has lines.
        var operation = sale is { Status: "held" } ? (Guid?)sale.Operation : basket.Count == 0 ? null : basketOperation;
        if (operation == null && basket.Count == 0) { Notify("This sale has no lines to send.", InfoBarSeverity.Warning); return; }
        // Resuming a held sale loads its lines, operation and customer into the basket. A failure
        // is reported, and the flow then carries on with the operation already chosen.
        if (sale != null) { try { var held = await Commands.ResumeRetail(owner, sale.Id); if (SameConnection(owner)) { basket = held.Lines.Select(line => new BasketLine(line.Product, line.Quantity)).ToList(); basketOperation = held.Operation; basketCustomer = held.Customer; } } catch (Exception ex) when (ex is not OperationCanceledException) { Notify(Friendly(ex), InfoBarSeverity.Error); } }
        if (operation == null) { Notify("The held sale could not be opened for payment.", InfoBarSeverity.Error); return; }
        Outbox.Queue queued;
        // The collection is put in the outbox before any dialog is shown, so it is kept even if
        // the steps after this fail.
        try { queued = await outbox.QueueRetailCollectionForCurrentUser(owner, operation.Value); }
        catch (Exception ex) { Notify($"Could not save this payment collection: {ex.Message}", InfoBarSeverity.Error); return; }
        BackgroundSend.Schedule();
        var recovery = new Infrastructure.RetailCollectionStore(store, operation.Value);
        PendingRetailCollection pending;
        // A recovery handle is stored on the device for this operation, with the rounded cash
        // total and the currency, so a payment already under way can be checked again later.
        try { pending = await recovery.CreateOrReuseAsync(queued.Operation, new Money.Conversion(Money.Calculate(sale?.Lines ?? basket, CashRounding.RoundTotal).Total, 0, sale?.Currency ?? context.Currency ?? "")); }
        catch (Exception ex) { Notify($"Queued, but this device could not save the recovery handle: {ex.Message}", InfoBarSeverity.Error); return; }
        // An earlier collection is only looked up while one is marked pending on this device.
        var existing = retailCollectionPending ? await recovery.CurrentAsync() : null;
        var recovering = false;
        if (existing is { } active && active.Operation != pending.Operation)
        {
            // Only one collection may be under way per device. The cashier either resumes the
            // earlier one, forgets it, or leaves and changes nothing.
            var choice = await OpenConfirmation("Payment already in progress", "This device has a payment already under way. Check that payment or choose \"Forget this payment\" if the customer has decided not to pay.", ["Check that payment", "Forget this payment", "Keep waiting"], "Check existing");
            if (choice == null || choice == "Keep waiting") return;
            if (!SameConnection(owner)) return;
            if (choice == "Check that payment") recovering = true;
            else { await recovery.ForgetAsync(); existing = null; }
        }
        // When the cashier chose to check the earlier payment, that handle replaces the new one
        // for the rest of this flow.
        pending = existing ?? pending;
        // The basket is tied to the collection's operation and saved before the dialog opens, so a
        // restart can match the basket to its payment.
        basketOperation = pending.Operation; SaveBasket(owner); retailCollectionPending = true; RetailChanged();
        var heading = new TextBlock { Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] };
        var amount = new TextBlock { FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, FontSize = 22 };
        var status = new TextBlock { Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 133, 77, 14)) };
        var instructions = new TextBlock { Text = "The customer approves the amount on their phone. Any Vodafone Cash/MiniPay or M-Pesa Business Paybill / Till Buy Goods destination can be entered. This window checks automatically.", TextWrapping = TextWrapping.Wrap };
        var feedback = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var items = new StackPanel { Spacing = 6 };
        var linkButton = new Button { Content = "Open payment page", Visibility = Visibility.Collapsed };
        var picture = new Image { Width = 220, Height = 220 };
        string? displayedLink = null;
        // A link is opened only if it is absolute HTTPS on the single expected host. Collect
        // applies the same rule before showing the button.
        linkButton.Click += async (_, _) => { if (displayedLink is { } link && Uri.TryCreate(link, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && uri.Host == "checkout.example") await global::Windows.System.Launcher.LaunchUriAsync(uri); };
        var dialog = document = new ContentDialog { XamlRoot = Content.XamlRoot, Title = "Collect retail payment", Content = new StackPanel { Spacing = 12, Children = { heading, amount, status, instructions, feedback, items, linkButton, picture } }, PrimaryButtonText = "Waiting for payment", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary };
        dialog.Closed += (_, _) => document = null;
        RetailCollection? current = null;
        var busy = false;
        var alive = true;
        var finished = false;
        async Task Finish(RetailSaleReceipt sale)
        {
            // The receipt is saved on the device first, before the basket is closed or the server
            // is acknowledged, so a failure later on still leaves a copy.
            await store.SaveAsync(owner.Key("sale-receipt"), sale);
            // The local sale is only completed if this session still owns the basket and the
            // basket still belongs to this payment.
            if (SameConnection(owner) && basketOperation == pending.Operation)
            {
                await FinishLocalSale(owner, sale);
                retailCollectionPending = false;
            }
            // The acknowledgement goes after the local copy is saved. Setting finished stops the
            // close call after the dialog.
            await Commands.AcknowledgeRetailCollection(owner, pending.Operation);
            finished = true;
            dialog.Hide();
            if (SameConnection(owner)) RetailChanged();
        }
        async Task Collect(bool recover)
        {
            // The busy flag keeps timer ticks and button presses from running checks over each
            // other. Nothing runs once the dialog is gone or the session has changed.
            if (busy || !alive || !SameConnection(owner)) return;
            busy = true; dialog.IsPrimaryButtonEnabled = false;
            try
            {
                var collection = await Commands.CheckRetailCollection(owner, pending, recover, connectionLifetime.Token);
                // Results that arrive after the dialog closed or the session changed are dropped.
                if (!alive || !SameConnection(owner)) return;
                current = collection;
                if (collection.Sale is { } sale)
                {
                    await Finish(sale);
                    return;
                }
                items.Children.Clear();
                foreach (var item in collection.Items ?? Array.Empty<RetailCollectionItem>()) items.Children.Add(UI.Columns((UI.Text($"{item.Quantity:0.###} × {item.Name}", 14), 3), (UI.Text(Money.Format(item.Total), 14), 1)));
                status.Text = collection.Status == "paid" ? "Payment received" : collection.Unconfirmed ? "Checking payment" : "Waiting for customer approval";
                feedback.Text = collection.Status == "paid" ? "Complete the sale to record the receipt and stock." : "The customer approves payment on their phone.";
                dialog.PrimaryButtonText = collection.Status == "paid" ? "Complete sale" : "Check payment";
                // The link and QR code are only rebuilt when the link changes, so polling does not
                // decode the image every three seconds.
                if (collection.CheckoutUrl is { } link && Uri.TryCreate(link, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && uri.Host == "checkout.example" && displayedLink != link)
                {
                    displayedLink = link;
                    linkButton.Visibility = Visibility.Visible;
                    // Only PNG data URIs under 600,000 characters are decoded. The 22 characters
                    // skipped are the "data:image/png;base64," prefix.
                    if (collection.QrDataUri is { } image && image.StartsWith("data:image/png;base64,", StringComparison.Ordinal) && image.Length < 600_000)
                    {
                        var qr = new BitmapImage();
                        await LoadPhotoPreview(qr, Convert.FromBase64String(image[22..]));
                        picture.Source = qr;
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                if (alive && SameConnection(owner)) { feedback.Text = Friendly(ex); status.Text = "Payment not yet confirmed"; }
            }
            finally { busy = false; if (alive) dialog.IsPrimaryButtonEnabled = SameConnection(owner); }
        }
        // One check runs straight away, then another every 3 seconds. Both use the mode chosen
        // above: recover when resuming an earlier payment.
        _ = Collect(recovering);
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        timer.Tick += (_, _) => _ = Collect(recovering);
        timer.Start();
        // The primary button closes a ContentDialog, so the loop shows it again until Cancel.
        // Finish calls Hide, which ends the loop.
        while (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            if (current?.Sale is { } finishing)
            {
                await Finish(finishing);
                break;
            }
            // A manual check always asks for recovery.
            _ = Collect(true);
        }
        timer.Stop();
        // After this point, checks still in flight leave the dialog alone.
        alive = false;
        // A finished sale was already acknowledged, so it must not also be closed.
        if (finished || !SameConnection(owner)) return;
        await Commands.CloseRetailCollection(owner, pending);
        // A paid collection keeps its pending flag so that the payment can still be recovered and
        // completed later.
        if (SameConnection(owner) && !(current?.Status == "paid")) { retailCollectionPending = false; RetailChanged(); }
    }
}
