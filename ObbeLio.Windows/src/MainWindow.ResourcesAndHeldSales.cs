/*
 * Loads capped file bytes, builds the paged resource list view, loads appearance settings, and
 * resumes sales held on this device. The resource view keeps its page number in the tab's
 * ResourceViewState, and every search, paging or refresh action rebuilds the tab through
 * ReloadWorkspace rather than editing controls in place. The held-sale picker captures the
 * connection and basket operation before its dialog opens and checks them again after it closes,
 * so a change made meanwhile abandons the resume.
 */
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ObbeLio.Core;
using ObbeLio.Windows.Appearance;
using ObbeLio.Windows.Controls;
using ObbeLio.Windows.Infrastructure;
using Windows.Storage;

namespace ObbeLio.Windows;

public sealed partial class MainWindow
{
    /// <summary>
    /// The size is checked twice: first the size the file reports, then the bytes actually read. An
    /// empty file is rejected. The message uses integer megabytes, so a maximum of 5242880 reads "5
    /// MB".
    /// </summary>
    static async Task<byte[]> ImageBytesAsync(StorageFile file, int maximum)
    {
        var properties = await file.GetBasicPropertiesAsync();
        if (properties.Size == 0 || properties.Size > (ulong)maximum)
            throw new ArgumentException($"Choose a file smaller than {maximum / 1048576} MB.");
        using var input = await file.OpenStreamForReadAsync();
        using var output = new MemoryStream();
        await input.CopyToAsync(output);
        // The reported size can differ from what the stream yields, so the copied length is the
        // binding limit.
        if (output.Length > maximum)
            throw new ArgumentException("This file is too large.");
        return output.ToArray();
    }

    async Task LoadResourceAsync(string resource, CancellationToken ct)
    {
        // The null-forgiving operator assumes a workspace tab is current when this runs.
        WorkspacePage tab = CurrentWorkspace!;
        // Existing state is reused so the page number survives reloads. Any other kind of state is
        // replaced with a fresh one starting on page 1.
        var state = tab.State as ResourceViewState ?? new ResourceViewState();
        tab.State = state;
        ResourcePage data = await api.ResourceAsync(resource, tab.Search, state.Page, ct);
        // If the load was cancelled while awaiting, stop before touching the tab or the content
        // area.
        ct.ThrowIfCancellationRequested();
        tab.Title = data.Definition.Title;
        tab.Item.Header = tab.Title;
        // The heading is updated only when the first child of the content area is a TextBlock.
        if (ContentArea.Children.FirstOrDefault() is TextBlock heading) heading.Text = data.Definition.Title;
        var actions = new Grid { ColumnSpacing = 12 };
        // One star column for the search box and two auto columns. Refresh always takes column 2,
        // so the create column stays empty when creation is not permitted.
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        AutoSuggestBox search = Search($"Search {data.Definition.Title.ToLowerInvariant()}", value =>
        {
            tab.Search = value;
            // A new search returns to page 1 because the old page may not exist in the filtered
            // results.
            state.Page = 1;
            Refresh();
        });
        search.Text = tab.Search;
        actions.Children.Add(search);
        if (data.Definition.Permissions.Create)
        {
            var create = UI.Action($"New {data.Definition.Singular.ToLowerInvariant()}", () => NewRecord(data.Definition), primary: true);
            Grid.SetColumn(create, 1);
            actions.Children.Add(create);
        }
        var refresh = UI.Action("Refresh", () => Refresh());
        Grid.SetColumn(refresh, 2);
        actions.Children.Add(refresh);
        ContentArea.Children.Add(actions);
        if (resource == "inventory")
        {
            // The adjustments shortcut appears only when the workspace catalog lists a
            // "stock-adjustments" resource.
            var adjustments = workspaceCatalog?.Resources.FirstOrDefault(r => r.Key == "stock-adjustments");
            if (adjustments is not null) ContentArea.Children.Add(UI.Action("Stock adjustments", () => OpenWorkspace("resource:" + adjustments.Key, adjustments.Title)));
        }
        if (data.Data.Count == 0)
        {
            bool filtered = tab.Search.Length > 0;
            string title = filtered ? "No matching records" : $"No {data.Definition.Title.ToLowerInvariant()} to display";
            // The detail is chosen in order: active search, then the inventory hint, then whether
            // the role may create, then a generic line.
            string detail = filtered ? "Try another name or reference." : resource == "inventory" ? "Turn on inventory tracking when adding a product." : data.Definition.Permissions.Create ? "Use the new record action above to get started." : "Records will appear here when they are available to your role.";
            ContentArea.Children.Add(UI.EmptyState(title, detail, []));
            return;
        }
        var grid = new ObbeLio.Windows.Controls.RecordTable(
            data.Definition.Columns.Select(c => c.Label).ToArray(),
            data.Data.Select(value => (data.ResourceLabel(value), data.ColumnLabels(value), (object?)value)),
            data.Definition.Columns, true, "Open record");
        grid.ShowFilter = false;
        // Each row carries the record the table was filled with; opening it shows that record.
        grid.OpenRecord = record => { if (record.Source is BusinessRecord row) OpenRecord(resource, row.Id, row.Title); };
        if (resource == "employees" && data.Definition.Permissions.Update && Allowed("workspace.write"))
        {
            // Edit acts only when exactly one row is selected and that row's source is a
            // BusinessRecord.
            var edit = UI.Action("Edit employee", () => { if (grid.Selected is [{ Source: BusinessRecord employee }]) OpenEmployeeEditor(employee); }, primary: true);
            edit.IsEnabled = false;
            // The button follows the selection, enabled only while the table can yield a record
            // id.
            grid.SelectionChanged += (_, _) => edit.IsEnabled = grid.TryRecordId(out _);
            ContentArea.Children.Add(UI.Panel(edit, grid));
        }
        else
        {
            ContentArea.Children.Add(UI.Panel(grid));
        }
        // Ceiling division with a floor of one. A total of 45 at 20 per page gives (45+19)/20 = 3
        // pages, and a total of 0 still shows "Page 1 of 1".
        int pages = Math.Max(1, (data.Total + data.PerPage - 1) / data.PerPage);
        var pager = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 14 };
        // The buttons change state.Page and reload. Their enabled flags keep the page within
        // 1..pages.
        var previous = UI.Action("Previous", () => { state.Page--; Refresh(); });
        previous.IsEnabled = data.Page > 1;
        pager.Children.Add(previous);
        pager.Children.Add(UI.Muted($"Page {data.Page} of {pages} · {data.Total:N0} records"));
        var next = UI.Action("Next", () => { state.Page++; Refresh(); });
        next.IsEnabled = data.Page < pages;
        pager.Children.Add(next);
        if (data.Definition.Permissions.Export)
            pager.Children.Add(UI.Action("Export page", () => _ = DownloadExportAsync(resource)));
        ContentArea.Children.Add(pager);

        // Reloading rebuilds this whole view, so the closures above always act on freshly loaded
        // data.
        void Refresh() => ReloadWorkspace(tab);

        // The page on screen is saved as CSV with the table's columns, through the same cell rules
        // as report exports.
        async Task DownloadExportAsync(string name)
        {
            try
            {
                // Only the rows already loaded are exported, with no further request, so the file
                // holds just the current page.
                var csv = ReportCsv.Render(new ReportResult(data.Definition.Title, "", data.Definition.Columns.Select(c => c.Label).ToArray(), data.Data.Select(data.ColumnLabels).ToArray()));
                var picker = new global::Windows.Storage.Pickers.FileSavePicker { SuggestedFileName = $"{name}-page-{data.Page}" };
                picker.FileTypeChoices.Add("CSV", [".csv"]);
                // A desktop WinUI picker needs the owning window handle before it can be shown.
                WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
                // If the picker is cancelled it returns null and nothing is written.
                if (await picker.PickSaveFileAsync() is { } file) await FileIO.WriteTextAsync(file, csv);
            }
            catch (Exception error) when (error is not OutOfMemoryException) { await ShowNoticeAsync("Export page", Friendly(error)); }
        }
    }

    async Task LoadAppearanceAsync()
    {
        try
        {
            // A missing or unreadable stored preference falls back to the default. Stored values
            // are normalized on read.
            appearance = (await store.ReadAsync<AppearancePreference>(AppearanceKey))?.Normalize() ?? AppearancePreference.Default;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            appearance = AppearancePreference.Default;
        }
        // If the window closed during the read, stop before starting a timer that nothing would
        // stop.
        if (appearanceWindowClosed) return;
        savedAppearance = appearance;
        WindowsTheme windowsTheme = WindowsTheme.Current;
        ReadWindowsAppearance();
        // Changes to the system appearance are picked up by polling every two seconds.
        appearanceMonitor = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        appearanceMonitor.Tick += MonitorAppearance;
        appearanceMonitor.Start();
        UI.ApplyControl(CompanyButton, buttonPadding: true);
        UI.ApplyControl(SessionButton, buttonPadding: true);
        windowsTheme.Bind(GlobalSearch, Control.FontSizeProperty, "BodySize");
        windowsTheme.Bind(GlobalSearch, Control.FontFamilyProperty, "Font");
        // Later resizes reach WindowSizeChanged (attached in MainWindow.xaml), and closing reaches
        // CloseAppearanceMonitor.
        SyncNavigationChrome();
        ApplyAppearance(true);
    }

    async Task OpenBasketHoldPickerAsync()
    {
        // Also rechecked after the dialog, since the allowed state can change while it is open.
        if (!CanSwitchBasket) return;
        if (heldRetailBaskets.Count == 0)
        {
            await ShowNoticeAsync("Held sales", "There are no held sales on this device.");
            return;
        }
        // Resuming would replace the current lines, so a non-empty basket blocks it.
        if (basket.Count > 0)
        {
            await ShowNoticeAsync("Held sales", "Hold or clear the current basket before resuming another.");
            return;
        }
        // The connection and operation token are captured so the outcome can be compared after the
        // dialog.
        var owner = CaptureConnection();
        Guid operation = basketOperation;
        var choices = new ComboBox
        {
            Header = "Held sale",
            ItemsSource = heldRetailBaskets.OrderByDescending(item => item.HeldAt).ToArray(),
            DisplayMemberPath = nameof(HeldRetailBasket.Label),
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        TextBlock details = UI.Muted("");
        choices.SelectionChanged += (_, _) => ShowHeldBasketDetails(choices, details);
        // Fills the details for the initial selection, because the handler was attached after
        // SelectedIndex was set.
        ShowHeldBasketDetails(choices, details);
        ContentDialog dialog = new()
        {
            XamlRoot = Root.XamlRoot,
            Title = "Held sales on this device",
            Content = UI.Stack(choices, details),
            PrimaryButtonText = "Resume sale",
            CloseButtonText = "Cancel"
        };
        // Abort if the user cancelled, or if the connection, the permission, the basket contents
        // or the operation token changed, or if the chosen sale was removed while the dialog was
        // open.
        if (await UI.ShowThemedAsync(dialog) != ContentDialogResult.Primary ||
            choices.SelectedItem is not HeldRetailBasket selected ||
            !SameConnection(owner) || !CanSwitchBasket || basket.Count > 0 ||
            basketOperation != operation ||
            !heldRetailBaskets.Any(item => item.Operation == selected.Operation)) return;
        // Every held sale except the resumed one is passed on as the remaining held list.
        var others = heldRetailBaskets.Where(item => item.Operation != selected.Operation).ToArray();
        await SwitchRetailBasket(owner, operation, selected.Operation, selected.Lines, others);
    }
}
