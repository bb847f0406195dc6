/*
 * Shows records in a WinUI table that the user can filter, sort and resize, with a toolbar for the
 * filter, an open button, a column menu and a count. The constructor turns each key/cells/item
 * tuple into a TableRecord kept in a master list. Apply rebuilds the bound collection from that
 * list by filtering on cell text and sorting by one column, then reselects rows by key. Column
 * width and visibility live in a shared TableLayout, and its change notifications drive the header
 * grid, the row template bindings and the scroll width. CaptureView and RestoreView save and
 * reapply filter, sort, selection and column settings.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using ObbeLio.Core;
using ObbeLio.Windows.Appearance;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;

namespace ObbeLio.Windows.Controls;

public sealed class RecordTable : UserControl
{
    /// <summary>
    /// The ListView is bound to displayed; all keeps every row in input order and is never
    /// filtered, so Apply can always rebuild displayed from it.
    /// </summary>
    private readonly ObservableCollection<TableRecord> displayed = [];
    private readonly List<TableRecord> all = [];
    private readonly ListView list = new()
    {
        SelectionMode = ListViewSelectionMode.Extended,
        IsMultiSelectCheckBoxEnabled = true,
        IsItemClickEnabled = false,
        MaxHeight = 540,
        HorizontalAlignment = HorizontalAlignment.Stretch,
    };
    private readonly TextBlock count = UI.Muted("");
    private readonly AutoSuggestBox filter = new()
    {
        PlaceholderText = "Filter these records",
        QueryIcon = new SymbolIcon(Symbol.Find),
        MinWidth = 180,
        MaxWidth = 340,
        HorizontalAlignment = HorizontalAlignment.Stretch,
    };
    private readonly TableLayout layout;
    private readonly List<TextBlock> sortLabels = [];
    private readonly List<ToggleMenuFlyoutItem> columnOptions = [];
    private readonly TextBlock empty = UI.Muted("");
    private readonly Button openSelection;
    private Action<TableRecord>? openRecord;
    /// <summary>
    /// The setter keeps the open button in step: hidden with no callback, and enabled only when
    /// there is a callback and exactly one row is selected.
    /// </summary>
    public Action<TableRecord>? OpenRecord
    {
        get => openRecord;
        set
        {
            openRecord = value;
            openSelection.Visibility = value is null ? Visibility.Collapsed : Visibility.Visible;
            openSelection.IsEnabled = value is not null && Selected.Count == 1;
        }
    }
    public bool ShowFilter { get => filter.Visibility == Visibility.Visible; set => filter.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
    /// <summary>
    /// Reads SelectedItem in Single mode and SelectedItems otherwise, and builds a new list on each
    /// call.
    /// </summary>
    public IReadOnlyList<TableRecord> Selected => list.SelectionMode == ListViewSelectionMode.Single
        ? list.SelectedItem is TableRecord one ? [one] : []
        : [.. list.SelectedItems.OfType<TableRecord>()];
    /// <summary>
    /// True when exactly one row is selected and its key is a record id.
    /// </summary>
    public bool TryRecordId(out long id)
    {
        // Set first because when the count check fails, the && short-circuits past TryParse, which
        // would otherwise assign the out value; NumberStyles.None accepts only digits, so "42"
        // parses but "-42" or " 42" fails.
        id = 0;
        return Selected.Count == 1 && long.TryParse(Selected[0].Key, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out id);
    }
    public event EventHandler? SelectionChanged;
    public IReadOnlyList<TableColumn> Columns => layout.Columns;
    /// <summary>
    /// Index of the sort column, or -1 to keep input order.
    /// </summary>
    private int sort = -1;
    private bool ascending = true;

    public RecordTable(IReadOnlyList<string> headers, IEnumerable<(string Key, IReadOnlyList<string> Cells, object? Item)> rows, IReadOnlyList<ResourceColumn>? schema = null, bool multipleSelection = true, string openLabel = "Open record")
    {
        var theme = WindowsTheme.Current;
        openSelection = new Button { Content = openLabel, IsEnabled = false, Visibility = Visibility.Collapsed };
        // A column is right-aligned when its schema kind is numeric or its label is in the fixed
        // list; the schema is used only when index lies inside it.
        bool IsNumeric(string label, int index)
        {
            var kind = index >= 0 && index < (schema?.Count ?? 0) ? schema![index].Kind : null;
            return kind is "money" or "number" or "currency" or "decimal" or "integer"
                || label is "Amount" or "Credit" or "Debit" or "Gross" or "Total" or "Price" or "Value"
                    or "Deductions" or "Unit price" or "Net pay" or "Quantity" or "Days";
        }
        var right = headers.Select(IsNumeric).ToArray();
        // Width comes from the schema, else 220 for name-like labels and 140 otherwise, clamped to
        // 80..700; a schema width of 50 becomes 80, and "Employee" with no schema gets 220.
        layout = new TableLayout(headers.Select((label, index) => new TableColumn(
            label,
            Math.Clamp(schema?.ElementAtOrDefault(index)?.Width
                ?? (label.Contains("name", StringComparison.OrdinalIgnoreCase) || label is "Employee" or "Description"
                ? 220
                : 140),
                80,
                700))).ToArray());
        foreach (var row in rows) all.Add(new TableRecord(row.Key, row.Cells, layout, row.Item));
        // Single selection also drops the checkboxes, and Selected then reads SelectedItem.
        if (!multipleSelection) { list.SelectionMode = ListViewSelectionMode.Single; list.IsMultiSelectCheckBoxEnabled = false; }
        AutomationProperties.SetName(list, "Records");
        var table = new Grid { RowSpacing = 12 };
        table.RowDefinitions.Add(new() { Height = GridLength.Auto });
        table.RowDefinitions.Add(new() { Height = GridLength.Auto });
        table.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var toolbar = new Grid { ColumnSpacing = 12 };
        toolbar.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        toolbar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        toolbar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        toolbar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        toolbar.Children.Add(filter);
        empty.Margin = new(16, 12, 16, 0);
        count.VerticalAlignment = VerticalAlignment.Center;
        UI.ApplyControl(filter, false, true);
        UI.ApplyControl(openSelection, true, true);
        // Filter, open action and columns live in one tool line above the table.
        openSelection.Click += (_, _) => OpenSelected();
        Grid.SetColumn(openSelection, 1);
        toolbar.Children.Add(openSelection);
        var columns = new MenuFlyout();
        foreach (var column in layout.Columns)
        {
            var toggle = new ToggleMenuFlyoutItem { Text = column.Label, IsChecked = true };
            toggle.Click += (_, _) =>
            {
                // Refuses to hide the last visible column by re-checking the toggle, so at least
                // one column always stays shown.
                if (!toggle.IsChecked && layout.Columns.Count(c => c.Visible) == 1) toggle.IsChecked = true;
                else column.Visible = toggle.IsChecked;
            };
            columns.Items.Add(toggle);
            columnOptions.Add(toggle);
        }
        var columnButton = UI.MenuButton("Columns", columns);
        Grid.SetColumn(columnButton, 2);
        toolbar.Children.Add(columnButton);
        Grid.SetColumn(count, 3);
        toolbar.Children.Add(count);
        table.Children.Add(toolbar);

        // The left padding is 35 when the row checkboxes are shown and 8 otherwise, matching the
        // 8-pixel padding of the row template.
        var header = new Grid { Padding = new(multipleSelection ? 35 : 8, 0, 0, 0), Background = UI.Brush("TableHeaderBrush") };
        foreach (var column in layout.Columns) header.ColumnDefinitions.Add(new() { Width = column.Width });
        for (var i = 0; i < headers.Count; i++)
        {
            // Copied so each lambda below captures its own column index rather than the loop
            // variable.
            var index = i;
            var column = layout.Columns[i];
            var label = UI.Text(headers[i], 12, true);
            label.TextWrapping = TextWrapping.NoWrap;
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            sortLabels.Add(label);
            var sortButton = new Button { Content = label, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = right[i] ? HorizontalAlignment.Right : HorizontalAlignment.Left, Background = null, BorderThickness = new(0), Padding = new(8, 4, 12, 4) };
            theme.Bind(sortButton, Control.FontSizeProperty, nameof(WindowsTheme.CaptionSize));
            theme.Bind(sortButton, Control.FontFamilyProperty, nameof(WindowsTheme.Font));
            theme.Bind(sortButton, FrameworkElement.MinHeightProperty, nameof(WindowsTheme.RowHeight));
            // Clicking a new column sorts ascending, and clicking the sorted column flips the
            // direction: with sort=2 and ascending, clicking 2 gives descending and clicking 0
            // gives ascending.
            sortButton.Click += (_, _) => { ascending = sort != index || !ascending; sort = index; Apply(); };
            var cell = new Grid();
            cell.Children.Add(sortButton);
            var resizer = new Thumb { Width = 7, HorizontalAlignment = HorizontalAlignment.Right, Background = null };
            // Dragging changes Pixels, and the column's PropertyChanged then resizes the header
            // column and the scroll width.
            resizer.DragDelta += (_, drag) => layout.Columns[index].Pixels += drag.HorizontalChange;
            cell.Children.Add(resizer);
            Grid.SetColumn(cell, index);
            header.Children.Add(cell);
            // Keeps the header cell's width and visibility tied to the shared column.
            column.PropertyChanged += (_, _) =>
            {
                header.ColumnDefinitions[index].Width = column.Width;
                cell.Visibility = column.Visible ? Visibility.Visible : Visibility.Collapsed;
            };
        }

        // Builds the row template as XAML text with one column and TextBlock per header, bound to
        // Layout.Columns[i] of each record so rows follow the same widths and visibility as the
        // header; the AppearanceTokens resource must be reachable when the template loads.
        var itemTemplate = (DataTemplate)XamlReader.Load($$"""
<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><Grid Padding='8,0' MinHeight='{Binding RowHeight, Source={StaticResource AppearanceTokens{{"}}"}}'><Grid.ColumnDefinitions>{{string.Concat(Enumerable.Range(0, headers.Count).Select(i => $"<ColumnDefinition Width='{{Binding Layout.Columns[{i}].Width}}'/>"))}}</Grid.ColumnDefinitions>{{string.Concat(Enumerable.Range(0, headers.Count).Select(i => $"<TextBlock Grid.Column='{i}' Text='{{Binding Cells[{i}]}}' Visibility='{{Binding Layout.Columns[{i}].Visibility}}' VerticalAlignment='Center' TextAlignment='{(right[i] ? "Right" : "Left")}' TextTrimming='CharacterEllipsis' Margin='8,2,12,2' FontSize='{{Binding TableTextSize, Source={{StaticResource AppearanceTokens}}}}' FontFamily='{{Binding Font, Source={{StaticResource AppearanceTokens}}}}' Typography.NumeralAlignment='Tabular'/>"))}}</Grid></DataTemplate>
""");
        list.ContainerContentChanging += (_, args) =>
        {
            // Containers entering the recycle queue keep their settings until they are reused.
            if (args.InRecycleQueue)
            {
                return;
            }
            var container = args.ItemContainer;
            container.MinHeight = 0;
            container.Padding = new(0);
            container.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            // Odd rows get the stripe brush and even rows are reset to null, which is needed
            // because reused containers keep their old background.
            container.Background = args.ItemIndex % 2 == 0 ? null : UI.Brush("TableStripeBrush");
        };
        list.ItemTemplate = itemTemplate;
        list.ItemsSource = displayed;
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Auto);
        ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Auto);
        list.SelectionChanged += (_, _) =>
        {
            UpdateCount();
            openSelection.IsEnabled = OpenRecord is not null && Selected.Count == 1;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        };
        // Enter is marked handled only when a record was actually opened.
        list.KeyDown += (_, e) => { if (e.Key == global::Windows.System.VirtualKey.Enter) e.Handled = OpenSelected(); };
        var contextFlyout = new MenuFlyout();
        var open = new MenuFlyoutItem { Text = openLabel };
        open.Click += (_, _) => OpenSelected();
        contextFlyout.Items.Add(open);
        list.ContextFlyout = contextFlyout;
        contextFlyout.Opening += (_, _) => open.IsEnabled = OpenRecord is not null && Selected.Count == 1;
        // Right-tapping a row selects it first so the context menu's Open acts on that row.
        list.RightTapped += (_, e) =>
        {
            var clicked = (e.OriginalSource as FrameworkElement)?.DataContext as TableRecord;
            if (clicked is not null && displayed.Contains(clicked)) list.SelectedItem = clicked;
        };
        // Registered with handledEventsToo so double taps that list items already handled still
        // arrive; the loop walks up from the tapped element to the list to find the row's record.
        list.AddHandler(UIElement.DoubleTappedEvent, new DoubleTappedEventHandler((_, e) =>
        {
            if (OpenRecord is null) return;
            TableRecord? row = null;
            for (DependencyObject? probe = e.OriginalSource as DependencyObject; probe is UIElement && probe != list; probe = VisualTreeHelper.GetParent(probe))
            {
                if (probe is FrameworkElement { DataContext: TableRecord data }) { row = data; break; }
                if (probe is ListViewItem { Content: TableRecord item }) { row = item; break; }
            }
            // When no row is found under the pointer, this falls back to the current selection.
            if (row is not null && displayed.Contains(row)) { OpenRecord(row); e.Handled = true; }
            else e.Handled = OpenSelected();
        }), true);
        // Only typed text triggers Apply, so RestoreView's programmatic text change does not, and
        // it calls Apply itself.
        filter.TextChanged += (_, e) => { if (e.Reason == AutoSuggestionBoxTextChangeReason.UserInput) Apply(); };
        var body = new Grid();
        body.RowDefinitions.Add(new() { Height = GridLength.Auto });
        body.RowDefinitions.Add(new() { Height = GridLength.Auto });
        body.Children.Add(header);
        Grid.SetRow(list, 1);
        body.Children.Add(list);
        void FitWidth()
        {
            // Sums visible column widths plus 60; columns of 220, 140 and 140 give a body 560
            // wide, and hidden columns add nothing.
            body.Width = layout.Columns.Sum(c => c.Visible ? c.Pixels : 0) + 60;
        }
        foreach (var column in layout.Columns)
        {
            column.PropertyChanged += (_, _) => FitWidth();
        }
        FitWidth();
        // This viewer only scrolls sideways; vertical scrolling is left to the list, capped at 540
        // high.
        var horizontal = new ScrollViewer { Content = body, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollMode = ScrollMode.Disabled, HorizontalScrollMode = ScrollMode.Enabled };
        Grid.SetRow(horizontal, 1);
        table.Children.Add(horizontal);
        Grid.SetRow(empty, 2);
        table.Children.Add(empty);
        Content = table;
        // Fills displayed for the first time.
        Apply();
    }
    /// <summary>
    /// Keys are the row positions "0", "1", ..., so TryRecordId succeeds for these rows; there is
    /// no schema, and multiple selection is on.
    /// </summary>
    public RecordTable(string[] headers, IEnumerable<string[]> rows) : this(headers, rows.Select((r, i) => (i.ToString(), (IReadOnlyList<string>)r, (object?)null))) { }

    public TableViewState CaptureView() => new(
        filter.Text,
        sort,
        ascending,
        [.. Selected.Select(row => row.Key)],
        [.. layout.Columns.Select(c => (c.Label, c.Pixels, c.Visible))]);

    public void RestoreView(TableViewState state)
    {
        // State captured from a table whose column labels differ in order or content is ignored
        // entirely.
        if (!layout.Columns.Select(c => c.Label).SequenceEqual(state.Columns.Select(c => c.Key)))
        {
            return;
        }

        sort = state.Sort;
        ascending = state.Ascending;
        for (var i = 0; i < state.Columns.Count; i++)
        {
            // Setting Pixels and Visible raises the columns' change handlers, which update the
            // header and width; the menu toggles are set to match.
            layout.Columns[i].Pixels = state.Columns[i].Width;
            layout.Columns[i].Visible = state.Columns[i].Visible;
            columnOptions[i].IsChecked = state.Columns[i].Visible;
        }
        filter.Text = state.Filter;
        Apply();
        // Selection is restored by key only among rows that pass the restored filter.
        foreach (var row in displayed.Where(r => state.Selected.Contains(r.Key)))
        {
            Select(row);
        }
    }

    private bool OpenSelected()
    {
        if (OpenRecord is not { } open) return false;
        var rows = Selected; if (rows.Count != 1) return false;
        open(rows[0]);
        return true;
    }

    /// <summary>
    /// In multi-select mode this adds to the selection without clearing it, and a row already
    /// selected is not added again.
    /// </summary>
    private void Select(TableRecord row)
    {
        if (list.SelectionMode == ListViewSelectionMode.Single) list.SelectedItem = row;
        else if (!list.SelectedItems.Contains(row)) list.SelectedItems.Add(row);
    }

    private void Apply()
    {
        // Keys are captured before displayed is cleared, since clearing drops the list's
        // selection.
        var selected = Selected.Select(x => x.Key).ToHashSet();
        IEnumerable<TableRecord> rows = all;
        var query = filter.Text.Trim();
        if (query.Length > 0)
        {
            // A row matches when any cell, hidden ones included, contains the trimmed query,
            // ignoring case in the current culture.
            rows = rows.Where(r => r.Cells.Any(c => c.Contains(query, StringComparison.CurrentCultureIgnoreCase)));
        }
        if (sort >= 0)
        {
            // A missing cell sorts as an empty string through RecordValues.Compare; OrderBy is
            // stable, so equal values keep input order.
            rows = ascending
                ? rows.OrderBy(r => r.Cells.ElementAtOrDefault(sort) ?? "", Comparer<string>.Create(RecordValues.Compare))
                : rows.OrderByDescending(r => r.Cells.ElementAtOrDefault(sort) ?? "", Comparer<string>.Create(RecordValues.Compare));
        }
        // Puts an arrow on the sorted header and gives each header button a name for screen
        // readers that states its sort.
        for (var i = 0; i < sortLabels.Count; i++)
        {
            var columnLabel = layout.Columns[i].Label;
            sortLabels[i].Text = i == sort ? columnLabel + (ascending ? "  ↑" : "  ↓") : columnLabel;
            if (sortLabels[i].Parent is Button button) AutomationProperties.SetName(button, i == sort ? columnLabel + (ascending ? ", sorted ascending" : ", sorted descending") : "Sort by " + columnLabel);
        }
        displayed.Clear();
        foreach (var row in rows) displayed.Add(row);
        // Reselects, by key, the previously selected rows that are still shown.
        foreach (var row in displayed.Where(r => selected.Contains(r.Key))) Select(row);
        UpdateCount();
        // Tells "no data at all" apart from "nothing matches the filter".
        empty.Text = all.Count == 0 ? "No records to display." : "No matching records. Try a different search.";
        empty.Visibility = displayed.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateCount()
    {
        var noun = displayed.Count == 1 ? "record" : "records";
        // With 3 of 12 shown rows selected this reads "3 selected · 12 records"; with none
        // selected, just "12 records".
        count.Text = Selected.Count > 0
            ? $"{Selected.Count} selected · {displayed.Count} {noun}"
            : $"{displayed.Count} {noun}";
    }
}
