/*
 * Static factory helpers that build WinUI elements with fonts, spacing, padding and corner radii
 * bound through Theme.Bind to named values of the current WindowsTheme. Most builders are layered:
 * Text underlies Muted, the titles, metrics and badges; Stack and Toolbar underlie Panel, Page,
 * Row and Pager; Button underlies Action and MenuButton. AdaptiveColumns rebuilds its grid's
 * columns and rows whenever the grid's width moves into a new column count. ApplyInputTypography
 * walks a content tree and binds input controls that carry no local styling, and ShowThemedAsync
 * runs it before a dialog opens. StatusTone is turned into an InfoBarSeverity by StatusRow.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using ObbeLio.Windows.Appearance;

namespace ObbeLio.Windows;

internal static class UI
{
    /// <summary>
    /// Read on every use, so each helper styles against whichever theme is current at the moment it
    /// is called.
    /// </summary>
    private static WindowsTheme Theme => WindowsTheme.Current;

    public static SolidColorBrush Brush(string key) => Theme.Brush(key);

    public static TextBlock Text(string text, double size = 14, bool bold = false)
    {
        // Foreground starts as the primary text brush; Muted, Status and MenuButton replace or
        // clear it afterwards.
        var label = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = Brush("PrimaryTextBrush") };
        ApplyText(label, size, bold);
        return label;
    }

    public static TextBlock Muted(string text)
    {
        // Muted text uses a base size of 12 before font scaling, and its foreground overrides the
        // primary brush that Text sets.
        var label = Text(text, 12);
        label.Foreground = Brush("MutedBrush");
        return label;
    }

    public static void ApplyText(TextBlock label, double size, bool bold = false)
    {
        Theme.Bind(label, TextBlock.FontFamilyProperty, "Font");
        // The weight is read from the theme once, at creation, while family and size stay bound to
        // the theme.
        label.FontWeight = new global::Windows.UI.Text.FontWeight { Weight = bold ? Theme.EmphasisWeight : Theme.RegularWeight };
        // The bound FontScale value is multiplied by size through FontScaleConverter; for example,
        // a scale of 1.25 with size 14 yields 17.5.
        Theme.Bind(label, TextBlock.FontSizeProperty, "FontScale", FontScaleConverter.Instance, size);
    }

    public static StackPanel Stack(params UIElement[] children)
    {
        var panel = new StackPanel();
        // Spacing follows the theme's Gap value; children keep the order they were passed in.
        Theme.Bind(panel, StackPanel.SpacingProperty, "Gap");
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }

        return panel;
    }

    public static StackPanel WorkspaceBody()
    {
        var panel = Stack();
        // The shared Stack with the theme's workspace padding added, used by Padded.
        Theme.Bind(panel, StackPanel.PaddingProperty, "WorkspacePadding");
        return panel;
    }

    public static TextBlock PageTitle(string title)
    {
        var label = Text(title, 30, true);
        // Marked as a level-one heading for screen readers; SectionTitle uses level two.
        AutomationProperties.SetHeadingLevel(label, AutomationHeadingLevel.Level1);
        return label;
    }

    public static TextBlock SectionTitle(string title)
    {
        var label = Text(title, 18, true);
        AutomationProperties.SetHeadingLevel(label, AutomationHeadingLevel.Level2);
        return label;
    }

    public static StackPanel Toolbar()
    {
        // Bottom alignment lines up controls of different heights along their lower edge; Row
        // overrides this to Center.
        var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom };
        Theme.Bind(panel, StackPanel.SpacingProperty, "Gap");
        return panel;
    }

    /// <summary>
    /// Buttons reflow into as many columns of at least 176 pixels as the width allows.
    /// </summary>
    public static Grid Actions(params Button[] actions) => AdaptiveColumns(176, actions);

    public static StackPanel Pager(int page, int pages, Action<int> showPage)
    {
        // The label shows at least one page, so pages of 0 reads "Page 1 of 1".
        var label = Muted($"Page {page} of {Math.Max(pages, 1)}");
        label.VerticalAlignment = VerticalAlignment.Center;
        var previous = Action("Previous", () => showPage(page - 1));
        // Previous is disabled on page 1 and Next once page reaches pages, so with pages 0 or 1
        // both are disabled; showPage receives page minus or plus one.
        previous.IsEnabled = page > 1;
        var next = Action("Next", () => showPage(page + 1));
        next.IsEnabled = page < pages;
        var toolbar = Toolbar();
        toolbar.Children.Add(previous);
        toolbar.Children.Add(label);
        toolbar.Children.Add(next);
        return toolbar;
    }

    public static Border Section(UIElement content)
    {
        // Only a 1-pixel top edge is drawn, separating consecutive sections.
        var section = new Border { BorderBrush = Brush("EdgeBrush"), BorderThickness = new Thickness(0, 1, 0, 0), Child = content };
        Theme.Bind(section, Border.PaddingProperty, "SectionPadding");
        return section;
    }

    public static UIElement MetricBand(params UIElement[] metrics)
    {
        // Metrics flow into columns of at least 174 pixels inside a themed card.
        return Panel(AdaptiveColumns(174, metrics));
    }

    public static Grid AdaptiveColumns(double minimumWidth, params UIElement[] items) =>
        AdaptiveColumns(minimumWidth, items, int.MaxValue);

    /// <param name="maxColumns">
    /// Caps the column count. Use when the content only reads well up to a
    /// fixed number of columns (a duplicate comparison pair, for example), so
    /// an extra window width cannot split it into three.
    /// </param>
    /// <param name="isFullWidth">
    /// Items that always take a full-width row of their own - section headings,
    /// toolbars and status strips that would otherwise steal a grid cell.
    /// </param>
    public static Grid AdaptiveColumns(double minimumWidth, UIElement[] items, int maxColumns, Func<UIElement, bool>? isFullWidth = null)
    {
        var grid = new Grid();
        Theme.Bind(grid, Grid.ColumnSpacingProperty, "ColumnGap");
        Theme.Bind(grid, Grid.RowSpacingProperty, "Gap");
        foreach (var item in items)
        {
            grid.Children.Add(item);
        }

        var currentColumns = 0;
        // Width 0 always yields one column, so the grid has a valid layout before its first
        // SizeChanged.
        Relayout(0);
        grid.SizeChanged += (_, args) => Relayout(args.NewSize.Width);
        return grid;

        void Relayout(double width)
        {
            // Columns are how many minimum widths, each plus one gap, fit in the width plus one
            // gap; with gap 12, minimum 176 and width 600, (612)/(188) truncates to 3. The result
            // is capped by item count and maxColumns, and Math.Max keeps the cap at least 1 so
            // Clamp still works when items is empty.
            var columns = Math.Clamp((int)((width + Theme.ColumnGap) / (minimumWidth + Theme.ColumnGap)), 1, Math.Max(1, Math.Min(items.Length, maxColumns)));
            // Resizes that keep the same column count skip the rebuild entirely.
            if (currentColumns == columns)
            {
                return;
            }

            currentColumns = columns;
            grid.ColumnDefinitions.Clear();
            grid.RowDefinitions.Clear();
            for (var index = 0; index < columns; index++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }

            var row = 0;
            var column = 0;
            // Every item must be a FrameworkElement, or Cast throws when the layout runs.
            foreach (var child in items.Cast<FrameworkElement>())
            {
                // A full-width item spans every column of the current layout.
                var span = isFullWidth?.Invoke(child) == true ? columns : 1;
                // An item that does not fit in the rest of the row starts a new row; with three
                // columns, two cards then a heading puts the heading at row 1, leaving one cell of
                // row 0 empty.
                if (span > columns - column)
                {
                    row++;
                    column = 0;
                }

                // Rows are created on demand with automatic height, so the row count follows the
                // placement.
                while (grid.RowDefinitions.Count <= row)
                {
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                }

                Grid.SetColumn(child, column);
                Grid.SetColumnSpan(child, span);
                Grid.SetRow(child, row);
                column += span;
                // A filled row moves the cursor to the start of the next one, so a following item
                // never lands past the last column.
                if (column == columns)
                {
                    row++;
                    column = 0;
                }
            }
        }
    }

    public static StackPanel MetricValue(string label, string value, string detail)
    {
        var valueLabel = Text(value, 25, true);
        // Tabular numerals give every digit the same width, keeping stacked values aligned.
        Typography.SetNumeralAlignment(valueLabel, FontNumeralAlignment.Tabular);
        var panel = new StackPanel { Spacing = 3 };
        panel.Children.Add(Muted(label));
        panel.Children.Add(valueLabel);
        // A blank or whitespace detail adds no third line.
        if (!string.IsNullOrWhiteSpace(detail))
        {
            panel.Children.Add(Muted(detail));
        }

        return panel;
    }

    public static TextBlock Amount(string value, bool bold = false)
    {
        var label = Text(value, 14, bold);
        label.TextAlignment = TextAlignment.Right;
        // Right alignment plus tabular numerals lines up amounts by their last digit.
        Typography.SetNumeralAlignment(label, FontNumeralAlignment.Tabular);
        return label;
    }

    public static Border Status(string text, InfoBarSeverity severity = InfoBarSeverity.Informational)
    {
        // Each severity picks a text brush and a surface brush key; Informational and any other
        // value fall to the secondary text and subtle surface.
        var (foreground, backgroundKey) = severity switch
        {
            InfoBarSeverity.Success => ("SuccessBrush", "SuccessSurfaceBrush"),
            InfoBarSeverity.Warning => ("WarningBrush", "WarningSurfaceBrush"),
            InfoBarSeverity.Error => ("DangerBrush", "DangerSurfaceBrush"),
            _ => ("SecondaryTextBrush", "SubtleBrush")
        };
        var label = Text(text, 12, true);
        label.Foreground = Brush(foreground);
        var badge = new Border
        {
            Child = label,
            Background = Brush(backgroundKey),
            Padding = new Thickness(8, 4, 8, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        Theme.Bind(badge, Border.CornerRadiusProperty, "ControlRadius");
        return badge;
    }

    public static UIElement EmptyState(string title, string guidance, params UIElement[] actions)
    {
        var children = new UIElement[2 + actions.Length];
        children[0] = Text(title, 16, true);
        children[1] = Muted(guidance);
        // Actions are copied after the title and guidance, so with no actions the section holds
        // just those two lines.
        actions.CopyTo(children.AsSpan()[2..]);
        return Section(Stack(children));
    }

    public static Border Panel(params UIElement[] children)
    {
        var panel = new Border
        {
            Background = Brush("PanelBrush"),
            BorderBrush = Brush("EdgeBrush"),
            Child = Stack(children)
        };
        // The card's radius, border thickness and padding follow the theme, while its brushes are
        // fixed when it is created.
        Theme.Bind(panel, Border.CornerRadiusProperty, "CardRadius");
        Theme.Bind(panel, Border.BorderThicknessProperty, "BorderThickness");
        Theme.Bind(panel, Border.PaddingProperty, "CardPadding");
        return panel;
    }

    public static Button Button(string title, bool primary = false)
    {
        var button = new Button { Content = title, HorizontalAlignment = HorizontalAlignment.Left };
        if (primary)
        {
            // Primary buttons take the application-level ObbeLioPrimaryButton style before the
            // theme bindings are applied.
            button.Style = (Style)Application.Current.Resources["ObbeLioPrimaryButton"];
        }

        ApplyControl(button, buttonPadding: true);
        return button;
    }

    public static void ApplyControl(Control control, bool buttonPadding = false, bool minimumHeight = true)
    {
        Theme.Bind(control, Control.FontSizeProperty, "BodySize");
        Theme.Bind(control, Control.FontFamilyProperty, "Font");
        Theme.Bind(control, Control.CornerRadiusProperty, "ControlRadius");
        if (minimumHeight)
        {
            Theme.Bind(control, FrameworkElement.MinHeightProperty, "ControlHeight");
        }

        if (buttonPadding)
        {
            Theme.Bind(control, Control.PaddingProperty, "ButtonPadding");
        }
    }

    public static Button MenuButton(string label, MenuFlyout menu)
    {
        var button = Button(label);
        button.Flyout = menu;
        // The transparent background and the edge brush give the menu button an outlined look
        // distinct from Button.
        button.Background = new SolidColorBrush(Colors.Transparent);
        button.Foreground = Brush("PrimaryTextBrush");
        button.BorderBrush = Brush("ControlEdgeBrush");
        // The button's content is replaced by a panel below, so the label is also set as its
        // automation name for screen readers.
        AutomationProperties.SetName(button, label);
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var text = Text(label);
        // Clearing the local foreground lets the text inherit the button's foreground instead of
        // the primary brush Text set.
        text.ClearValue(TextBlock.ForegroundProperty);
        content.Children.Add(text);
        var chevron = new FontIcon { Glyph = "\uE70D", FontSize = 10, Foreground = Brush("SecondaryTextBrush"), VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(chevron);
        button.Content = content;
        return button;
    }

    /// <summary>Replaces the suggestions an AutoSuggestBox offers.</summary>
    public static void UpdateItems(AutoSuggestBox box, IReadOnlyList<string> items) => box.ItemsSource = items;

    /// <summary>
    /// The first element of type T in a content tree, reached through Content, Child and Children
    /// as ApplyInputTypography walks it; null when there is none.
    /// </summary>
    public static T? GetFirstChild<T>(this object? node) where T : class => node switch
    {
        // A node that already is T is returned before anything beneath it is searched; panel
        // children are searched depth-first in order.
        T found => found,
        Panel panel => panel.Children.Select(child => child.GetFirstChild<T>()).FirstOrDefault(found => found is not null),
        Border border => border.Child.GetFirstChild<T>(),
        ContentControl control => control.Content.GetFirstChild<T>(),
        _ => null,
    };

    public static void ApplyInputTypography(object? node)
    {
        switch (node)
        {
            case Control control when control is TextBox or PasswordBox or NumberBox or ComboBox or CalendarDatePicker or DatePicker or AutoSuggestBox or ToggleSwitch or CheckBox or RadioButton or Microsoft.UI.Xaml.Controls.Button or HyperlinkButton:
                // Each binding is added only when no local value exists, so sizes, fonts or radii
                // set explicitly beforehand are kept.
                if (control.ReadLocalValue(Control.FontSizeProperty) == DependencyProperty.UnsetValue)
                {
                    Theme.Bind(control, Control.FontSizeProperty, "BodySize");
                }

                if (control.ReadLocalValue(Control.FontFamilyProperty) == DependencyProperty.UnsetValue)
                {
                    Theme.Bind(control, Control.FontFamilyProperty, "Font");
                }

                if (control.ReadLocalValue(Control.CornerRadiusProperty) == DependencyProperty.UnsetValue)
                {
                    Theme.Bind(control, Control.CornerRadiusProperty, "ControlRadius");
                }

                // Only text, number, choice, date and suggestion inputs get the minimum height;
                // buttons, toggles, check boxes and radio buttons keep their natural height.
                if (control is TextBox or PasswordBox or NumberBox or ComboBox or CalendarDatePicker or DatePicker or AutoSuggestBox
                    && control.ReadLocalValue(FrameworkElement.MinHeightProperty) == DependencyProperty.UnsetValue)
                {
                    Theme.Bind(control, FrameworkElement.MinHeightProperty, "ControlHeight");
                }

                // Content controls such as buttons are also descended into, so controls nested in
                // their content are styled too.
                if (control is ContentControl contentControl)
                {
                    ApplyInputTypography(contentControl.Content);
                }

                break;
            // Containers are walked recursively; any other node, including plain text and unlisted
            // controls, is left untouched.
            case Panel panel:
                foreach (var child in panel.Children)
                {
                    ApplyInputTypography(child);
                }

                break;
            case Border border:
                ApplyInputTypography(border.Child);
                break;
            case ScrollViewer viewer:
                ApplyInputTypography(viewer.Content);
                break;
            case Expander expander:
                ApplyInputTypography(expander.Content);
                break;
            case ContentControl content:
                ApplyInputTypography(content.Content);
                break;
        }
    }

    /// <summary>
    /// Binds a ContentDialog and the input controls it contains to the active
    /// theme before showing it.
    /// </summary>
    public static global::Windows.Foundation.IAsyncOperation<ContentDialogResult> ShowThemedAsync(this ContentDialog dialog)
    {
        // Binding before ShowAsync means the dialog's first rendering already uses the theme's
        // radius, size and font.
        Theme.Bind(dialog, Control.CornerRadiusProperty, "CardRadius");
        Theme.Bind(dialog, Control.FontSizeProperty, "BodySize");
        Theme.Bind(dialog, Control.FontFamilyProperty, "Font");
        ApplyInputTypography(dialog.Content);
        return dialog.ShowAsync();
    }

    public static Button Action(string title, Action action, bool primary = false)
    {
        var button = Button(title, primary);
        // The handler ignores sender and arguments and just runs the given action on every click.
        button.Click += (_, _) => action();
        return button;
    }

    public static Grid Columns(params (UIElement Child, double Width)[] children)
    {
        var grid = new Grid();
        Theme.Bind(grid, Grid.ColumnSpacingProperty, "ColumnGap");
        var index = 0;
        foreach (var (child, width) in children)
        {
            // Widths are star weights, so (a, 2) and (b, 1) give a two-thirds and a one-third
            // column.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width, GridUnitType.Star) });
            // Each child must be a FrameworkElement for this cast to succeed.
            Grid.SetColumn((FrameworkElement)child, index++);
            grid.Children.Add(child);
        }

        return grid;
    }

    public static Border Metric(string label, string value, string detail)
    {
        // Unlike MetricValue, the detail line is always added, even when empty, and numerals are
        // not set to tabular.
        return Panel(Muted(label), Text(value, 25, true), Muted(detail));
    }

    public static UIElement Table(string[] headers, IEnumerable<string[]> rows)
    {
        return new Controls.RecordTable(headers, rows);
    }

    /// <summary>A control under its own muted label; the width caps the pair when given.</summary>
    public static StackPanel Field(string label, UIElement control, double maxWidth = double.PositiveInfinity)
    {
        // The default infinite MaxWidth leaves the pair uncapped.
        var field = new StackPanel { Spacing = 4, MaxWidth = maxWidth };
        field.Children.Add(Muted(label));
        field.Children.Add(control);
        return field;
    }

    /// <summary>A text box under its header, taking at most maxLength characters.</summary>
    public static TextBox Entry(string header, int maxLength) => new() { Header = header, MaxLength = maxLength };

    /// <summary>An HH:mm time in the box as minutes since midnight; the label names it in errors.</summary>
    public static int Clock(TextBox box, string label)
    {
        // Only ArgumentException is rewrapped with the label prefix; any other exception from the
        // parsing passes through unchanged.
        try { return ObbeLio.Core.PolicyTermValues.Minute(box.Text.Trim()); }
        catch (ArgumentException error) { throw new ArgumentException(label + ": " + error.Message); }
    }

    /// <summary>The picked date as invariant yyyy-MM-dd, or null when none is picked.</summary>
    public static string? Date(CalendarDatePicker picker) => picker.Date?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Elements side by side, left to right, spaced like a toolbar.</summary>
    public static StackPanel Row(params UIElement[] children)
    {
        var row = Toolbar();
        // Centering overrides the Toolbar's bottom alignment so mixed elements line up on their
        // middles.
        row.VerticalAlignment = VerticalAlignment.Center;
        foreach (var child in children)
        {
            row.Children.Add(child);
        }

        return row;
    }

    /// <summary>A form's fields in order; null entries stand for fields left out.</summary>
    public static StackPanel FormPanel(params UIElement?[] children) => Stack(children.OfType<UIElement>().ToArray());

    /// <summary>
    /// The ring is active as soon as it is created.
    /// </summary>
    public static ProgressRing Progress() => new() { IsActive = true, HorizontalAlignment = HorizontalAlignment.Left };

    /// <summary>A label and its status, the status shown as a badge in the tone's colours.</summary>
    public static Grid StatusRow(string label, string status, StatusTone tone) =>
        Columns((Text(label), 2), (Status(status, tone switch
        {
            StatusTone.Positive => InfoBarSeverity.Success,
            StatusTone.Attention => InfoBarSeverity.Warning,
            StatusTone.Critical => InfoBarSeverity.Error,
            _ => InfoBarSeverity.Informational
        }), 1));

    /// <summary>A page heading followed by its actions.</summary>
    public static StackPanel Page(string title, params UIElement[] actions)
    {
        // Actions go into one horizontal toolbar placed under the level-one title.
        var toolbar = Toolbar();
        foreach (var action in actions)
        {
            toolbar.Children.Add(action);
        }

        return Stack(PageTitle(title), toolbar);
    }

    /// <summary>Content inside the standard workspace padding, ready for more children.</summary>
    public static StackPanel Padded(UIElement content)
    {
        var body = WorkspaceBody();
        body.Children.Add(content);
        return body;
    }

    /// <summary>
    /// Content taller than 480 pixels scrolls instead of growing the container.
    /// </summary>
    public static ScrollViewer DetailsScroll(UIElement content) => new() { Content = content, MaxHeight = 480 };

    /// <summary>Where a form reports what went wrong; announced to screen readers as it changes.</summary>
    public static TextBlock Feedback()
    {
        // Starts empty in the danger brush; with the assertive live setting, screen readers
        // announce changes to its text promptly.
        var feedback = Muted("");
        feedback.Foreground = Brush("DangerBrush");
        AutomationProperties.SetLiveSetting(feedback, AutomationLiveSetting.Assertive);
        return feedback;
    }

    /// <summary>Says under a form that its change is sent to ObbeLio straight away, so it needs a connection.</summary>
    public static TextBlock NetworkNotice() => Muted("This change is sent to ObbeLio when you confirm it and needs an internet connection.");

    /// <summary>Fills a choice box with the given items and selects the first.</summary>
    public static void Pick(ComboBox box, IReadOnlyList<string> items)
    {
        box.ItemsSource = items;
        // An empty list leaves nothing selected, index -1, rather than an out-of-range index.
        box.SelectedIndex = items.Count > 0 ? 0 : -1;
    }

    public static InfoBar Alert(string title, string message, InfoBarSeverity severity = InfoBarSeverity.Informational)
    {
        // The bar is open on creation and cannot be dismissed by the user.
        return new InfoBar { Title = title, Message = message, IsOpen = true, IsClosable = false, Severity = severity };
    }

    /// <summary>
    /// One-way converter for the font size binding: value is the theme's scale and parameter the
    /// base size, both expected as boxed doubles, or the casts throw.
    /// </summary>
    private sealed class FontScaleConverter : Microsoft.UI.Xaml.Data.IValueConverter
    {
        /// <summary>
        /// A single shared instance serves every font size binding.
        /// </summary>
        public static FontScaleConverter Instance { get; } = new();
        public object Convert(object value, Type targetType, object parameter, string language) =>
            (double)value * (double)parameter;
        public object ConvertBack(object value, Type targetType, object parameter, string language) =>
            throw new NotSupportedException();
    }
}

/// <summary>
/// Tones for StatusRow: Positive, Attention and Critical map to Success, Warning and Error, and
/// Neutral falls to Informational.
/// </summary>
internal enum StatusTone
{
    Neutral,
    Positive,
    Attention,
    Critical
}
