/*
 * Drives a navigation rail whose grid column moves between a theme-set full width and a 56-pixel
 * compact width, and builds its clickable route entries, including collapsible groups. Entries are
 * stored by route in one dictionary. Changes to expanded state, visibility, selection or theme are
 * pushed to each entry's label, padding, expander and selection marker through UpdateEntry and
 * UpdateSelection. Animated width changes run on a 16 ms dispatcher timer that eases from the
 * current width to the target over 200 ms. FinishSlide is the common end point: it stops the timer
 * and snaps width and entries to their final state.
 */
using System.Diagnostics;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Media;

namespace ObbeLio.Windows.Controls;

internal sealed class WorkspaceSidebar
{
    private const double CompactWidth = 56, SlideMilliseconds = 200;
    private readonly ColumnDefinition column;
    private readonly Border rail;
    private readonly StackPanel items;
    private readonly Button toggle;
    private readonly Action<string> navigate;
    /// <summary>
    /// Keyed by route with ordinal comparison; Dictionary.Add throws on an existing key, so adding
    /// a route that is already present needs Clear first.
    /// </summary>
    private readonly Dictionary<string, Entry> entries = new(StringComparer.Ordinal);
    private bool expanded = true;
    private bool visible = true;
    private string? selected;
    /// <summary>
    /// Together with slideFrom and slideTo, this is read on every timer tick, so these values only
    /// matter while the slide timer is running.
    /// </summary>
    private long slideStarted;
    private double slideFrom, slideTo;
    /// <summary>
    /// Each tick recomputes the width from the real elapsed time instead of counting ticks, so late
    /// ticks make the slide jumpier but not longer.
    /// </summary>
    private readonly DispatcherTimer slide = new() { Interval = TimeSpan.FromMilliseconds(16) };

    internal sealed class Entry
    {
        public required string Title { get; init; }
        public required Grid Row { get; init; }
        public required Button Button { get; init; }
        public required TextBlock Label { get; init; }
        public required Border Marker { get; init; }
        public Entry? Parent { get; init; }
        public StackPanel? Children { get; set; }
        public Button? Expander { get; set; }
        public bool Expanded { get; set; }
    }

    public WorkspaceSidebar(ColumnDefinition column, Border rail,
        StackPanel items, Button toggle, Action<string> navigate)
    {
        this.column = column;
        this.rail = rail;
        this.items = items;
        this.toggle = toggle;
        this.navigate = navigate;
        rail.Background = UI.Brush("NavigationBrush");
        rail.BorderBrush = UI.Brush("EdgeBrush");
        StyleButton(toggle);
        toggle.Padding = new(0);
        toggle.Click += (_, _) => Toggle();
        // The theme handler is attached on Loaded and removed on Unloaded so the shared theme
        // object does not keep a removed rail alive; Unloaded also ends any running slide so the
        // timer stops.
        rail.Loaded += (_, _) =>
            ObbeLio.Windows.Appearance.WindowsTheme.Current.PropertyChanged +=
                ThemeChanged;
        rail.Unloaded += (_, _) =>
        {
            ObbeLio.Windows.Appearance.WindowsTheme.Current.PropertyChanged -=
                ThemeChanged;
            FinishSlide();
        };
        slide.Tick += AdvanceSlide;
        // Fields start as expanded and visible, so the column opens at the theme's sidebar width.
        ApplyWidth();
        UpdateToggle();
    }

    private void ThemeChanged(object? sender,
        System.ComponentModel.PropertyChangedEventArgs args) => RefreshWidth();
    internal void Toggle() => SetExpanded(!expanded, true);

    public void SetExpanded(bool value) => SetExpanded(value, false);

    /// <summary>
    /// Only Toggle passes animate = true; the public overload jumps straight to the target. A slide
    /// is also skipped when the rail is hidden or not loaded, when the theme disallows navigation
    /// animation, or when the column is already within 1 pixel of the target.
    /// </summary>
    private void SetExpanded(bool value, bool animate)
    {
        if (expanded == value) return;
        expanded = value;
        UpdateToggle();
        var theme = ObbeLio.Windows.Appearance.WindowsTheme.Current;
        var target = expanded ? theme.SidebarWidth : CompactWidth;
        if (!animate || !visible || !rail.IsLoaded || !theme.CanAnimateNavigation ||
            Math.Abs(column.Width.Value - target) < 1)
        {
            FinishSlide();
            return;
        }
        slideFrom = column.Width.Value;
        slideTo = target;
        slideStarted = Stopwatch.GetTimestamp();
        // When expanding, labels are shown at the start so they appear as the column widens; when
        // collapsing, they stay visible until FinishSlide hides them at the end.
        if (expanded) UpdateEntries();
        slide.Start();
    }

    /// <summary>
    /// Cubic ease-out: width = from + (to - from) * (1 - (1 - t)^3). For example, sliding from 56
    /// to 256 at 100 ms gives t = 0.5 and remaining^3 = 0.125, so the width is 56 + 200 * 0.875 =
    /// 231.
    /// </summary>
    private void AdvanceSlide(object? sender, object? args)
    {
        var fraction = Stopwatch.GetElapsedTime(slideStarted).TotalMilliseconds /
            SlideMilliseconds;
        // Once 200 ms have passed, FinishSlide sets the exact target width instead of a last
        // interpolated value.
        if (fraction >= 1) { FinishSlide(); return; }
        var remaining = 1 - fraction;
        column.Width = new GridLength(slideFrom +
            (slideTo - slideFrom) * (1 - remaining * remaining * remaining));
    }

    private void FinishSlide()
    {
        slide.Stop();
        ApplyWidth();
        UpdateEntries();
    }

    private void UpdateEntries()
    {
        foreach (var entry in entries.Values) UpdateEntry(entry);
    }

    /// <summary>
    /// Hiding sets the column to zero width and collapses the rail, cutting any slide in progress
    /// short.
    /// </summary>
    public void SetVisible(bool value)
    {
        visible = value;
        FinishSlide();
    }

    /// <summary>
    /// When idle, the width is reapplied at once. During a slide, the slide is cut short only if
    /// animation became disallowed or the expanded target no longer matches the theme width;
    /// otherwise it carries on to its original target.
    /// </summary>
    public void RefreshWidth()
    {
        var theme = ObbeLio.Windows.Appearance.WindowsTheme.Current;
        if (!slide.IsEnabled) ApplyWidth();
        else if (!theme.CanAnimateNavigation || (expanded && slideTo != theme.SidebarWidth))
            FinishSlide();
    }

    public HashSet<string> ExpandedGroups() => entries
        .Where(pair => pair.Value.Expanded)
        .Select(pair => pair.Key)
        .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// The selected route is kept, so a later Add of the same route shows up as selected again.
    /// </summary>
    public void Clear()
    {
        items.Children.Clear();
        entries.Clear();
    }

    public void AddNotice(string text)
    {
        var notice = UI.Muted(text);
        notice.Margin = new(8);
        items.Children.Add(notice);
    }

    /// <summary>
    /// A top-level entry goes straight into items. A child goes into its parent's child panel,
    /// which AddGroup creates on the first child. The parent is then refreshed so its expander and
    /// selection reflect the new child. A non-null glyph selects a FontIcon instead of the symbol.
    /// </summary>
    public Entry Add(string title, string route, Symbol symbol,
        Entry? parent, bool groupExpanded, string? glyph = null)
    {
        IconElement icon = glyph == null
            ? new SymbolIcon(symbol) : new FontIcon { Glyph = glyph };
        icon.Foreground = UI.Brush("NavigationTextBrush");
        icon.Width = 20;
        var label = UI.Text(title, 14, false);
        label.Foreground = UI.Brush("NavigationTextBrush");
        label.TextWrapping = TextWrapping.NoWrap;
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        row.Children.Add(icon);
        Grid.SetColumn(label, 1);
        row.Children.Add(label);
        var button = new Button { Content = row,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch };
        StyleButton(button);
        button.Click += (_, _) => navigate(route);
        AutomationProperties.SetName(button, title);
        ToolTipService.SetToolTip(button, title);
        var marker = new Border
        {
            Background = UI.Brush("NavigationFocusBrush"), Width = 3, Height = 20,
            CornerRadius = new(2), HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false,
            Visibility = Visibility.Collapsed
        };
        // The button fills the star column. The marker shares that cell as a left-aligned overlay.
        // The auto column stays empty until AddGroup puts an expander there.
        var body = new Grid();
        body.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        body.Children.Add(button);
        body.Children.Add(marker);
        var entry = new Entry { Title = title, Row = body, Button = button,
            Label = label, Marker = marker, Parent = parent, Expanded = groupExpanded };
        entries.Add(route, entry);
        if (parent == null) items.Children.Add(body);
        else
        {
            if (parent.Children == null) AddGroup(parent);
            parent.Children!.Children.Add(body);
            UpdateEntry(parent);
        }
        UpdateEntry(entry);
        return entry;
    }

    public void Select(string route)
    {
        selected = route;
        foreach (var entry in entries.Values) UpdateSelection(entry);
    }

    /// <summary>
    /// The child panel is inserted right after the parent's row in the top-level items list, so the
    /// children appear directly beneath their group.
    /// </summary>
    private void AddGroup(Entry entry)
    {
        var expander = new Button { Width = 34,
            HorizontalAlignment = HorizontalAlignment.Right,
            Content = new FontIcon { FontSize = 10 } };
        StyleButton(expander);
        expander.Click += (_, _) =>
        {
            entry.Expanded = !entry.Expanded;
            UpdateEntry(entry);
        };
        entry.Row.Children.Add(expander);
        Grid.SetColumn(expander, 1);
        entry.Expander = expander;
        entry.Children = new StackPanel { Spacing = 2,
            Margin = new(18, 0, 0, 2) };
        items.Children.Insert(items.Children.IndexOf(entry.Row) + 1, entry.Children);
    }

    private void ApplyWidth()
    {
        column.Width = new(!visible ? 0 : expanded ?
            ObbeLio.Windows.Appearance.WindowsTheme.Current.SidebarWidth : CompactWidth);
        rail.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateToggle()
    {
        var label = expanded ? "Collapse navigation" : "Expand navigation";
        AutomationProperties.SetName(toggle, label);
        ToolTipService.SetToolTip(toggle, label);
    }

    private void UpdateEntry(Entry entry)
    {
        entry.Label.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        entry.Button.Padding = expanded
            ? new Thickness(12, 0, 12, 0) : new Thickness(10, 0, 0, 0);
        if (entry.Expander is { } expander)
        {
            expander.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            ((FontIcon)expander.Content).Glyph = entry.Expanded ? "\uE70E" : "\uE70D";
            var label = (entry.Expanded ? "Collapse " : "Expand ") + entry.Title;
            AutomationProperties.SetName(expander, label);
            ToolTipService.SetToolTip(expander, label);
            // Children are shown only when the sidebar is expanded and the group is open, so every
            // child panel collapses in compact mode.
            entry.Children!.Visibility = expanded && entry.Expanded
                ? Visibility.Visible : Visibility.Collapsed;
        }
        UpdateSelection(entry);
    }

    /// <summary>
    /// An entry counts as current if it is the selected route, or if it is the parent of the
    /// selected entry while its children are hidden (compact sidebar or closed group). This keeps
    /// the highlight visible on a row that can be seen. A null or unknown selected route leaves
    /// current null, so nothing is highlighted.
    /// </summary>
    private void UpdateSelection(Entry entry)
    {
        entries.TryGetValue(selected ?? "", out var current);
        var isCurrent = entry == current || (current?.Parent == entry &&
            (!expanded || !entry.Expanded));
        entry.Marker.Visibility = isCurrent ? Visibility.Visible : Visibility.Collapsed;
        entry.Button.Background = UI.Brush(isCurrent
            ? "NavigationSelectedBrush" : "NavigationIdleBrush");
        AutomationProperties.SetItemStatus(entry.Button,
            isCurrent ? "Current workspace" : "");
    }

    /// <summary>
    /// Binding the minimum height and corner radius to theme resources keeps them in step with the
    /// theme. The resource overrides give hover and pressed states the navigation colours instead
    /// of the default button colours.
    /// </summary>
    private static void StyleButton(Button button)
    {
        var theme = ObbeLio.Windows.Appearance.WindowsTheme.Current;
        theme.Bind(button, FrameworkElement.MinHeightProperty, "NavigationHeight");
        theme.Bind(button, Control.CornerRadiusProperty, "ControlRadius");
        button.Background = UI.Brush("NavigationIdleBrush");
        button.Foreground = UI.Brush("NavigationTextBrush");
        button.BorderThickness = new(0);
        button.FocusVisualPrimaryBrush = UI.Brush("NavigationFocusBrush");
        button.Resources["ButtonBackgroundPointerOver"] = UI.Brush("NavigationHoverBrush");
        button.Resources["ButtonBackgroundPressed"] = UI.Brush("NavigationPressedBrush");
        button.Resources["ButtonForegroundPointerOver"] = UI.Brush("NavigationTextBrush");
        button.Resources["ButtonForegroundPressed"] = UI.Brush("NavigationTextBrush");
    }
}
