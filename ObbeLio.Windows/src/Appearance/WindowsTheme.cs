/*
 * Builds WinUI theme resources from a theme definition plus appearance preferences, and exposes
 * scaled layout metrics as bindable properties. Initialize creates the single instance, whose
 * constructor runs Apply once and then registers the instance in the resource dictionary under
 * "AppearanceTokens". Apply resolves metrics, font, motion flags and a light, dark or
 * high-contrast palette. It calls SetPalette only when colours differ, and then raises one
 * PropertyChanged for all properties so OneWay bindings made through Bind refresh. Brushes are
 * created once per key group and later recoloured in place, so resources that point at them keep
 * working.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Windows.UI.ViewManagement;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

namespace ObbeLio.Windows.Appearance;

/// <summary>
/// Projects the Core theme definitions and effective appearance preferences into the WinUI theme
/// resources and exposes the scaled component metrics for binding. High contrast uses the system colours.
/// </summary>
[WinRT.GeneratedBindableCustomProperty]
public sealed partial class WindowsTheme : INotifyPropertyChanged
{
    /// <summary>
    /// Holds null until Initialize runs, and each call to Initialize replaces it with a new
    /// instance.
    /// </summary>
    internal static WindowsTheme Current { get; private set; } = null!;
    internal static void Initialize(ResourceDictionary resources) { Current = new(resources); }
    private readonly ResourceDictionary resources;
    /// <summary>
    /// Maps each resource key to its shared brush; Set looks up only the first key of each group to
    /// decide whether to recolour or create.
    /// </summary>
    private readonly Dictionary<string, SolidColorBrush> brushes = new(StringComparer.Ordinal);
    private readonly UISettings windows = new();
    private readonly AccessibilitySettings accessibility = new();
    private FontFamily font = new("Segoe UI");
    /// <summary>
    /// Starts as the default struct value, so the first Apply always sees the metrics as changed.
    /// </summary>
    private ComponentMetrics metrics;
    /// <summary>
    /// Together with appliedContrast, records what SetPalette last wrote so Apply can skip a
    /// redundant recolouring pass; the initial null forces the first pass.
    /// </summary>
    private ThemePalette? appliedPalette;
    private bool appliedContrast;
    /// <summary>
    /// Apply runs before the instance is published as "AppearanceTokens", so every brush exists
    /// before anything can bind to it or call Brush.
    /// </summary>
    private WindowsTheme(ResourceDictionary resources)
    {
        this.resources = resources;
        Apply(AppearancePreference.Default, SystemDark);
        resources["AppearanceTokens"] = this;
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    [DllImport("user32.dll")] private static extern uint GetSysColor(int index);
    internal UISettings Windows => windows;
    internal AccessibilitySettings Accessibility => accessibility;
    public bool SystemDark
    {
        // Compares a luma-weighted sum against 128 × 1000, since the weights add up to 1000. For
        // example, a white background gives 255000, which is not dark, and a black one gives 0,
        // which is dark.
        get { var background = windows.GetColorValue(UIColorType.Background); return 299 * background.R + 587 * background.G + 114 * background.B < 128000; }
    }
    public bool CanAnimate { get; private set; }
    public bool CanAnimateNavigation { get; private set; }
    public int SkeletonMilliseconds => metrics.SkeletonMilliseconds;
    public double Gap => metrics.Gap;
    public double ColumnGap => metrics.Gap + 4;
    public Thickness CardPadding => new(metrics.CardInset);
    public Thickness SectionPadding => new(0, metrics.Gap + 4, 0, 0);
    public Thickness WorkspacePadding => new(metrics.CardInset + 8, metrics.CardInset + 4,
        metrics.CardInset + 8, metrics.CardInset + 12);
    public Thickness BorderThickness => new(metrics.BorderWidth);
    /// <summary>
    /// Vertical padding is four less than Gap but never below 4. For example, Gap 6 gives (8, 4, 8,
    /// 4) and Gap 12 gives (14, 8, 14, 8).
    /// </summary>
    public Thickness ButtonPadding => new(metrics.Gap + 2, Math.Max(4, metrics.Gap - 4),
        metrics.Gap + 2, Math.Max(4, metrics.Gap - 4));
    public CornerRadius CardRadius => new(metrics.Radius);
    public CornerRadius ControlRadius => new(metrics.ControlRadius);
    public double ControlHeight => metrics.ControlHeight;
    public double NavigationHeight => metrics.NavigationHeight;
    public double SidebarWidth => metrics.SidebarWidth;
    public double RowHeight => metrics.RowHeight;
    public double BodySize => metrics.BodyFont;
    public double CaptionSize => metrics.CaptionFont;
    public double TableTextSize => 13 * metrics.FontScale;
    public double FontScale => metrics.FontScale;
    public double IconSize => metrics.IconSize;
    /// <summary>
    /// Grows by 2 per unit of inset above 13 and by 48 per whole step of font scale, with a floor
    /// of 156. At inset 13 and scale 1 the width is 158; at inset 9 it would be 150, so it is
    /// clamped to 156.
    /// </summary>
    public double TileWidth => Math.Max(156,
        158 + (metrics.CardInset - 13) * 2 + 48 * (metrics.FontScale - 1));
    /// <summary>
    /// Has no floor, unlike the width. At inset 13 and scale 1 it gives 181, and at scale 1.5 it
    /// gives 217.
    /// </summary>
    public double TileHeight => 181 + (metrics.CardInset - 13) * 2 + 72 * (metrics.FontScale - 1);
    public double TileSlotWidth => TileWidth + 10;
    public double TileSlotHeight => TileHeight + 10;
    public FontFamily Font => font;
    public ushort RegularWeight => metrics.RegularWeight;
    public ushort EmphasisWeight => metrics.EmphasisWeight;
    /// <summary>
    /// Each group of outputs is compared with its previous value, and PropertyChanged fires at most
    /// once per call, only if metrics, motion flags or colours actually changed.
    /// </summary>
    internal void Apply(AppearancePreference preference, bool dark)
    {
        var definition = ThemeDefinitions.Get(preference.Theme);
        var nextMetrics = ComponentMetrics.Resolve(definition, preference);
        bool metricsChanged = nextMetrics != metrics;
        metrics = nextMetrics;
        // The metric font is used only from Windows build 22000 on; earlier builds always get
        // Segoe UI.
        string nextFont = OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000)
            ? metrics.Font : "Segoe UI";
        // A new FontFamily is created only when the source name differs, so an unchanged font does
        // not produce a new object.
        if (font.Source != nextFont) font = new(nextFont);
        bool contrast = accessibility.HighContrast;
        // Navigation motion needs motion allowed by the preference, system animations switched on
        // and high contrast off. Skeleton animation also needs a positive duration.
        bool motion = !preference.ReducedMotion && windows.AnimationsEnabled && !contrast;
        bool skeleton = motion && metrics.SkeletonMilliseconds > 0;
        bool motionChanged = skeleton != CanAnimate || motion != CanAnimateNavigation;
        CanAnimateNavigation = motion;
        CanAnimate = skeleton;
        var palette = dark ? definition.Dark : definition.Light;
        // The high-contrast palette is still derived from the light or dark choice, because fields
        // that HighContrast does not override are copied from it.
        if (contrast) palette = HighContrast(palette);
        bool colorsChanged = appliedPalette != palette || appliedContrast != contrast;
        if (colorsChanged) { SetPalette(palette, contrast); appliedPalette = palette; appliedContrast = contrast; }
        if (colorsChanged || metricsChanged || motionChanged)
            PropertyChanged?.Invoke(this, new(""));
    }
    /// <summary>
    /// Throws for any key not registered by SetPalette.
    /// </summary>
    public SolidColorBrush Brush(string key) => brushes[key];
    /// <summary>
    /// Returns a standalone brush that is not stored in the brush map, so it does not follow later
    /// palette changes.
    /// </summary>
    internal static SolidColorBrush Swatch(Rgb color) => new(ToColor(color));
    /// <summary>
    /// Each Set call binds one palette colour to a group of keys. A key must appear in only one
    /// group, because the first pass adds every key to the map and a repeated key would make Add
    /// throw.
    /// </summary>
    private void SetPalette(ThemePalette palette, bool contrast)
    {
        Set(palette.Canvas, "WorkspaceBrush", "SolidBackgroundFillColorBaseBrush");
        Set(palette.Surface, "PanelBrush", "LayerFillColorDefaultBrush", "TabViewItemHeaderBackgroundSelected",
            "FlyoutPresenterBackground");
        Set(palette.Subtle, "SubtleBrush", "TabViewBackground", "TabViewItemHeaderBackground",
            "ControlFillColorDefaultBrush", "ButtonBackground", "ComboBoxBackground",
            "TextControlBackground", "CalendarDatePickerBackground");
        Set(palette.Elevated, "ElevatedBrush", "ContentDialogBackground",
            "ComboBoxDropDownBackground", "MenuFlyoutPresenterBackground",
            "ToolTipBackground", "SolidBackgroundFillColorTertiaryBrush");
        Set(palette.Text, "PrimaryTextBrush", "TextFillColorPrimaryBrush", "TextControlForeground", "ContentDialogForeground", "TabViewItemHeaderForegroundSelected",
            "InfoBarTitleForeground", "InfoBarMessageForeground", "ToolTipForeground",
            "ButtonForeground", "ButtonForegroundPointerOver", "ButtonForegroundPressed");
        Set(palette.SecondaryText, "SecondaryTextBrush", "TextFillColorSecondaryBrush", "TabViewItemHeaderForeground",
            "DropDownButtonForegroundSecondary", "DropDownButtonForegroundSecondaryPointerOver",
            "DropDownButtonForegroundSecondaryPressed");
        Set(palette.Muted, "MutedBrush", "TextFillColorTertiaryBrush", "TextControlPlaceholderForeground");
        Set(palette.DisabledText, "TextFillColorDisabledBrush", "ButtonForegroundDisabled", "TextControlForegroundDisabled");
        Set(palette.Accent, "PrimaryActionBrush", "AccentFillColorDefaultBrush", "AccentButtonBackground", "ProgressBarForeground", "SelectorBarItemPillFill", "CheckBoxCheckBackgroundFillChecked",
            "CheckBoxCheckBackgroundFillIndeterminate");
        // In high contrast, Accent and Selected are both the highlight colour set by HighContrast.
        Set(contrast ? palette.Accent : palette.Selected, "TextControlSelectionHighlightColor");
        Set(palette.OnAccent, "TextOnAccentFillColorPrimaryBrush", "TextOnAccentFillColorSecondaryBrush",
            "AccentButtonForeground", "AccentButtonForegroundPointerOver", "AccentButtonForegroundPressed",
            "CheckBoxCheckGlyphForegroundChecked",
            "CheckBoxCheckGlyphForegroundCheckedPointerOver", "CheckBoxCheckGlyphForegroundCheckedPressed",
            "CheckBoxCheckGlyphForegroundIndeterminate",
            "CheckBoxCheckGlyphForegroundIndeterminatePointerOver", "CheckBoxCheckGlyphForegroundIndeterminatePressed");
        Set(palette.AccentHover, "AccentFillColorSecondaryBrush", "AccentButtonBackgroundPointerOver",
            "CheckBoxCheckBackgroundFillCheckedPointerOver", "CheckBoxCheckBackgroundFillIndeterminatePointerOver");
        Set(palette.AccentPressed, "AccentFillColorTertiaryBrush", "AccentButtonBackgroundPressed",
            "CheckBoxCheckBackgroundFillCheckedPressed", "CheckBoxCheckBackgroundFillIndeterminatePressed");
        Set(palette.AccentText, "AccentTextFillColorPrimaryBrush",
            "AccentTextFillColorSecondaryBrush", "HyperlinkForeground");
        Set(palette.Hover, "HoverBrush", "SubtleFillColorSecondaryBrush", "ControlFillColorSecondaryBrush",
            "ButtonBackgroundPointerOver", "TextControlBackgroundPointerOver",
            "ComboBoxBackgroundPointerOver", "ListViewItemBackgroundPointerOver", "TabViewItemHeaderBackgroundPointerOver");
        Set(palette.Pressed, "PressedBrush", "SubtleFillColorTertiaryBrush", "ControlFillColorTertiaryBrush",
            "ButtonBackgroundPressed", "ComboBoxBackgroundPressed");
        Set(palette.Selected, "SelectedBrush", "ListViewItemBackgroundSelected",
            "ListViewItemBackgroundSelectedPointerOver", "ListViewItemBackgroundSelectedPressed",
            "TabViewItemHeaderBackgroundPressed");
        // Under high contrast, selected items use the highlight colour as their background, so
        // their text switches to OnAccent to stay readable.
        Set(contrast ? palette.OnAccent : palette.Text, "ListViewItemForegroundSelected", "ListViewItemForegroundSelectedPointerOver",
            "ListViewItemForegroundSelectedPressed", "TabViewItemHeaderForegroundPointerOver",
            "TabViewItemHeaderForegroundPressed");
        Set(palette.Disabled, "ControlFillColorDisabledBrush", "AccentFillColorDisabledBrush",
            "AccentButtonBackgroundDisabled", "ButtonBackgroundDisabled");
        Set(palette.DisabledText, "AccentButtonForegroundDisabled");
        Set(palette.Border, "EdgeBrush", "ContentDialogBorderBrush", "DividerStrokeColorDefaultBrush",
            "SurfaceStrokeColorDefaultBrush");
        Set(palette.ControlBorder, "ControlEdgeBrush", "ControlStrokeColorDefaultBrush", "TextControlBorderBrush",
            "ButtonBorderBrush", "ComboBoxBorderBrush", "ButtonBorderBrushPointerOver", "ButtonBorderBrushPressed");
        Set(palette.Focus, "FocusBrush", "FocusStrokeColorOuterBrush", "TextControlBorderBrushFocused");
        // Surface is bound again under a different first key, which gives it a second, separate
        // brush for the focus and active-input keys.
        Set(palette.Surface, "FocusStrokeColorInnerBrush", "TextControlBackgroundFocused", "ControlFillColorInputActiveBrush");
        Set(palette.ChartPrimary, "ChartPrimaryBrush");
        Set(palette.ChartSecondary, "ChartSecondaryBrush");
        Set(palette.TableHeader, "TableHeaderBrush");
        Set(palette.TableStripe, "TableStripeBrush");
        Set(palette.Skeleton, "SkeletonBrush");
        Set(palette.Navigation.Background, "NavigationBrush", "NavigationViewDefaultPaneBackground", "NavigationViewExpandedPaneBackground");
        Set(palette.Navigation.Text, "NavigationTextBrush", "NavigationViewItemForeground", "NavigationViewItemForegroundChecked", "NavigationViewItemForegroundPressed", "NavigationViewButtonForeground", "NavigationViewButtonForegroundPointerOver", "NavigationViewButtonForegroundPressed");
        Set(palette.Navigation.Muted, "NavigationMutedBrush", "NavigationViewItemForegroundDisabled");
        // Under high contrast, selected and hovered navigation text uses OnAccent instead of the
        // navigation text colour.
        Set(contrast ? palette.OnAccent : palette.Navigation.Text, "NavigationViewItemForegroundSelected", "NavigationViewItemForegroundSelectedPointerOver", "NavigationViewItemForegroundSelectedPressed",
            "NavigationViewItemForegroundPointerOver", "NavigationViewItemForegroundCheckedPointerOver");
        Set(palette.Navigation.Background, "NavigationIdleBrush");
        Set(palette.Navigation.Hover, "NavigationHoverBrush", "NavigationViewItemBackgroundPointerOver", "NavigationViewItemBackgroundCheckedPointerOver");
        Set(palette.Navigation.Pressed, "NavigationPressedBrush", "NavigationViewItemBackgroundPressed", "NavigationViewItemBackgroundCheckedPressed");
        Set(palette.Navigation.Selected, "NavigationSelectedBrush", "NavigationViewItemBackgroundSelected", "NavigationViewItemBackgroundSelectedPointerOver", "NavigationViewItemBackgroundSelectedPressed");
        Set(palette.Navigation.Indicator, "NavigationViewSelectionIndicatorForeground", "NavigationFocusBrush");
        Set(palette.Success.Foreground, "SuccessBrush", "SystemFillColorSuccessBrush");
        Set(palette.Success.Background, "SuccessSurfaceBrush", "InfoBarSuccessSeverityBackgroundBrush");
        Set(palette.Warning.Foreground, "WarningBrush", "SystemFillColorCautionBrush");
        Set(palette.Warning.Background, "WarningSurfaceBrush", "InfoBarWarningSeverityBackgroundBrush");
        Set(palette.Danger.Foreground, "DangerBrush", "SystemFillColorCriticalBrush");
        Set(palette.Danger.Background, "DangerSurfaceBrush", "InfoBarErrorSeverityBackgroundBrush");
        Set(palette.Information.Foreground, "InformationBrush", "SystemFillColorAttentionBrush");
        Set(palette.Information.Background, "InformationSurfaceBrush", "InfoBarInformationalSeverityBackgroundBrush");
        // The InfoBar severity icons use the status background colour, not the foreground.
        Set(palette.Success.Background, "InfoBarSuccessSeverityIconForeground");
        Set(palette.Warning.Background, "InfoBarWarningSeverityIconForeground");
        Set(palette.Danger.Background, "InfoBarErrorSeverityIconForeground");
        Set(palette.Information.Background, "InfoBarInformationalSeverityIconForeground");
    }
    /// <summary>
    /// The first call for a group creates one brush and stores it under every key, both in the map
    /// and in the resources. Later calls only change that brush's Color when it differs, so
    /// existing references update in place and no resource entry is replaced.
    /// </summary>
    private void Set(Rgb value, params string[] keys)
    {
        var color = ToColor(value);
        if (brushes.TryGetValue(keys[0], out var brush))
        { if (brush.Color != color) brush.Color = color; return; }
        brush = new(color);
        foreach (var key in keys) { brushes.Add(key, brush); resources[key] = brush; }
    }
    /// <summary>
    /// Alpha is always fully opaque.
    /// </summary>
    private static global::Windows.UI.Color ToColor(Rgb rgb) => global::Windows.UI.Color.FromArgb(byte.MaxValue, rgb.Red, rgb.Green, rgb.Blue);
    /// <summary>
    /// Replaces most palette fields with system colours and keeps any remaining fields from the
    /// given palette. All four status kinds share one pair: window text as foreground and window
    /// colour as background.
    /// </summary>
    private static ThemePalette HighContrast(ThemePalette palette)
    {
        Rgb window = SystemColor(5), windowText = SystemColor(8), light = SystemColor(15), face = SystemColor(18), highlight = SystemColor(13), selectedText = SystemColor(14), gray = SystemColor(17);
        StatusColors semantic = new(windowText, window);
        return palette with
        {
            Canvas = window, Surface = window, Elevated = window, Subtle = window,
            Text = windowText, SecondaryText = windowText, Muted = windowText, DisabledText = gray,
            Accent = highlight, OnAccent = selectedText, AccentHover = highlight, AccentPressed = highlight,
            AccentText = windowText, Hover = window, Pressed = window, Selected = highlight, Disabled = window,
            Border = windowText, ControlBorder = windowText, Focus = windowText, ChartPrimary = windowText, ChartSecondary = windowText, TableHeader = window,
            TableStripe = window, Skeleton = gray,
            Navigation = new NavigationColors(light, face, gray, light, light, highlight, face),
            Success = semantic, Warning = semantic, Danger = semantic, Information = semantic,
        };
    }
    /// <summary>
    /// Reorders the bytes of the native value from blue-green-red to red-green-blue. For example,
    /// 0x00332211 becomes 0x112233, with red 0x11, green 0x22 and blue 0x33.
    /// </summary>
    private static Rgb SystemColor(int index) { uint value = GetSysColor(index); return new((value & 0xff) << 16 | value & 0xff00 | value >> 16 & 0xff); }
    /// <summary>
    /// The binding is OneWay with this instance as its source, so it updates whenever Apply raises
    /// PropertyChanged. The path must name one of the public properties above.
    /// </summary>
    public void Bind(FrameworkElement element, DependencyProperty property, string path,
        IValueConverter? converter = null, object? parameter = null)
        => element.SetBinding(property, new Binding { Source = this, Path = new(path), Mode = BindingMode.OneWay, Converter = converter, ConverterParameter = parameter });
}
