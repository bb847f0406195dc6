/*
 * Works out the window's appearance and applies it, and sizes the first window to the screen. It
 * combines a saved appearance preference with the current Windows dark-mode, high-contrast and
 * animation flags. The result goes to the theme, the root element's theme, the sidebar and the
 * native window frame. The settings page binds a set of controls to that preference. Each change
 * goes through SaveAppearance, which applies the value at once and then persists it under a
 * revision number, so only the newest save reports its outcome.
 */
using ObbeLio.Core;
using ObbeLio.Windows.Appearance;
using ObbeLio.Windows.Controls;
using ObbeLio.Windows.Infrastructure;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;

namespace ObbeLio.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Storage key under which the appearance preference is read and saved.
    /// </summary>
    const string AppearanceKey = "appearance-v2";
    /// <summary>
    /// Counts appearance saves. Each save takes the next value, and a save may update the status
    /// text or savedAppearance only while its number is still the latest.
    /// </summary>
    long appearanceRevision;
    bool appearanceWindowClosed;
    /// <summary>
    /// True when the applied result is dark, whether the preference asked for dark directly or
    /// through System with Windows in dark mode.
    /// </summary>
    bool effectiveDark;
    /// <summary>
    /// The last value known to be stored. SaveAppearance compares against it so a failed save can
    /// be retried even when the visible appearance already matches.
    /// </summary>
    AppearancePreference savedAppearance = AppearancePreference.Default;
    DispatcherTimer? appearanceMonitor;
    /// <summary>
    /// Windows flags cached by ReadWindowsAppearance; ApplyAppearance and the settings preview read
    /// these copies rather than querying the theme each time.
    /// </summary>
    bool systemDark;
    bool systemContrast;
    bool systemAnimations;
    bool reconciliationOpening;

    NativeCommands? nativeCommands;
    WorkspaceCatalog? workspaceCatalog;
    DateTimeOffset catalogLoadedAt;
    bool navigationLoading, payrollAuditOpening, correctionOpening, payrollScenarioOpening, payslipOpening;
    bool savedSlipOpening;
    ScopedReadCache reads = new();
    DateTimeOffset verifiedAt;
    Task<CurrentSession>? verification;
    CancellationTokenSource? quietRefresh;
    bool checkoutBusy;
    bool retailCollectionPending, changingRetailBasket;
    RetailScannerCursor retailScannerCursor;
    bool retailScannerActive, retailScanBusy;
    TextBlock? retailScanStatus;
    Button? retailSkipScan;
    RetailScanEvent? retailUnmatchedScan;
    bool retailFocused;
    UpdateRelease? availableUpdate;
    bool checkingUpdates, downloadingUpdate, offeringUpdate;
    TextBlock? updateStatusText;
    Button? updateSettingsButton;
    InfoBar? updateNotice;
    WorkspacePage? selectedWorkspace;
    bool changingNavigation;
    CurrentSession? session;
    CancellationTokenSource? signInCancellation;
    readonly WorkspaceSidebar sidebar;
    bool uncertainSale, signingOut;
    SavedToken? activeToken;
    bool offlineMode, backgroundBusy, draftSyncPaused;
    DraftOutbox? outbox;
    DraftOwner? loadedOwner;
    CatalogueCache? catalogueCache;
    StackPanel? basketPanel, basketSummary;
    TextBlock? retailBasketInfo, retailBasketTotal, retailBasketDiscount;
    bool retailCanDiscount, retailCanCheckout;

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint hwnd, uint attribute, ref int value, int size);

    /// <summary>
    /// Used by ResizeInitialWindow to turn effective pixels into physical pixels for
    /// AppWindow.Resize.
    /// </summary>
    [DllImport("user32.dll")]
    static extern uint GetDpiForWindow(nint hwnd);

    void ResizeInitialWindow()
    {
        // Sizes the window to 1440×900 effective pixels, shrunk to leave a 48-pixel margin inside
        // the work area. For example, at 144 dpi the scale is 1.5, and a 1920×1040 work area gives
        // limits of 1848×968. The requested 2160×1350 therefore becomes 1848×968.
        var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Nearest).WorkArea;
        var dpi = GetDpiForWindow(WinRT.Interop.WindowNative.GetWindowHandle(this));
        // A reported dpi below 96, including 0, is treated as 96, so the scale is never below 1.
        var scale = Math.Max(96, dpi) / 96d;
        int Pixels(double effective) => (int)Math.Round(effective * scale);
        // Each size is kept at 1 or more, so a very small work area never yields a zero or
        // negative size.
        var maxWidth = Math.Max(1, area.Width - Pixels(48));
        var maxHeight = Math.Max(1, area.Height - Pixels(48));
        var width = Math.Max(1, Math.Min(Pixels(1440), maxWidth));
        var height = Math.Max(1, Math.Min(Pixels(900), maxHeight));
        AppWindow.Resize(new SizeInt32(width, height));
    }

    /// <summary>
    /// Point-of-sale focus fills the screen and hides the sidebar; leaving it restores both.
    /// </summary>
    void SetRetailFocus(bool focused)
    {
        retailFocused = focused;
        sidebar.SetVisible(!focused);
        AppWindow.SetPresenter(focused ? AppWindowPresenterKind.FullScreen : AppWindowPresenterKind.Default);
    }

    async Task RestoreAppearance()
    {
        // A failed read leaves the current appearance untouched, and the Windows flags are still
        // read and applied below. The stored value is normalized before use, and savedAppearance
        // is set to match it.
        try { appearance = (await store.ReadAsync<AppearancePreference>(AppearanceKey)).Normalize(); savedAppearance = appearance; } catch (Exception ex) when (ex is not OutOfMemoryException) { }
        ReadWindowsAppearance();
        // Passes false so restoring does not change the sidebar's expanded state.
        ApplyAppearance(false);
    }

    void ReadWindowsAppearance()
    {
        var theme = WindowsTheme.Current;
        systemDark = theme.SystemDark;
        systemContrast = theme.Accessibility.HighContrast;
        systemAnimations = theme.Windows.AnimationsEnabled;
    }

    void ApplyAppearance(bool updateSidebar = true)
    {
        var theme = WindowsTheme.Current;
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        effectiveDark = appearance.ModeValue == AppearanceMode.Dark
            || (appearance.ModeValue == AppearanceMode.System && systemDark);
        theme.Apply(appearance, effectiveDark);
        // Under high contrast the root uses ElementTheme.Default and leaves colours to the system;
        // otherwise it follows effectiveDark.
        Root.RequestedTheme = systemContrast ? ElementTheme.Default : effectiveDark ? ElementTheme.Dark : ElementTheme.Light;
        sidebar.RefreshWidth();
        if (updateSidebar) ApplySidebarPreference();
        // The native window attribute receives 1 only when the result is dark and high contrast is
        // off; 4 is the byte size of the int passed by reference.
        var dark = systemContrast || !effectiveDark ? 0 : 1;
        DwmSetWindowAttribute(WinRT.Interop.WindowNative.GetWindowHandle(this), 20, ref dark, 4);
        // Records one trace point when the values are applied, and a second one through
        // AfterFrame, both measured from the same start timestamp.
        PerformanceTrace.View("appearance", true, "tokens_applied", started);
        AfterFrame(() => PerformanceTrace.View("appearance", true, "frame_after_apply", started));
    }

    /// <summary>
    /// Automatic expands the sidebar only when the root is at least 1008 wide at the moment of the
    /// call.
    /// </summary>
    void ApplySidebarPreference() => sidebar.SetExpanded(appearance.Sidebar switch
    {
        SidebarPreference.Expanded => true,
        SidebarPreference.Collapsed => false,
        _ => Root.ActualWidth >= 1008
    });

    async Task SaveAppearance(AppearancePreference value, TextBlock status)
    {
        value = value.Normalize();
        // Nothing to do when the value is already shown and already stored. If it is shown but not
        // stored, as after a failed save, the code falls through and saves again without
        // re-applying it.
        if (value == appearance && savedAppearance == value) return;
        var changed = value != appearance;
        var changedSidebar = value.Sidebar != appearance.Sidebar;
        appearance = value;
        // Takes this save's revision before applying, so a later change made while this save
        // awaits makes this one stale.
        var revision = Interlocked.Increment(ref appearanceRevision);
        if (changed) ApplyAppearance(changedSidebar);
        status.Text = "Saving…";
        try
        {
            // The store receives a check that is true only while this save is still the latest
            // revision.
            await store.SaveAsync(AppearanceKey, value, () => revision == Volatile.Read(ref appearanceRevision));
            // Only the newest save may mark the value as stored or change the status text. This
            // stops an older save that finishes late from overwriting a newer result.
            if (revision == appearanceRevision)
            {
                savedAppearance = value;
                status.Text = "Saved on this PC";
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A failed save that has been overtaken stays silent; only the latest one reports the
            // failure.
            if (revision == appearanceRevision)
            {
                status.Text = "Your preference could not be saved. Choose an option or reset to try again.";
            }
        }
    }

    FrameworkElement AppearanceSettings()
    {
        // The status text is a polite live region, so screen readers announce save progress and
        // results.
        var status = UI.Muted("");
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        var preview = new ThemePreview(ThemeDefinitions.Get(appearance.Theme), true);
        var themeOptions = ThemeDefinitions.All.ToArray();
        var themes = new RadioButtons
        {
            MaxColumns = 4,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        AutomationProperties.SetName(themes, "Visual theme");
        foreach (var themeOption in themeOptions)
        {
            var sample = new ThemePreview(themeOption, false);
            var option = new RadioButton
            {
                Content = UI.Stack(sample, UI.Text(themeOption.Title, 14, true), UI.Muted(themeOption.Description)),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            AutomationProperties.SetName(option, themeOption.Title);
            themes.Items.Add(option);
        }
        var modes = Options("Appearance mode", "System", "Light", "Dark");
        var densities = Options("Interface density", "Standard", "Comfortable", "Compact");
        var fonts = Options("Text size", "100%", "110%", "120%", "130%");
        var sidebars = Options("Sidebar on opening", "Automatic", "Expanded", "Collapsed");
        var motion = new ToggleSwitch { Header = "Reduce motion", OnContent = "On", OffContent = "Off" };
        var previewName = UI.Text("", 16, true);
        var updating = false;
        // Collects the ThemePreview inside each radio option, in the same order as themeOptions,
        // so Themed can update them by index. This relies on each option's content being a
        // StackPanel holding exactly one preview.
        var previews = themes.Items.OfType<RadioButton>().Select(option => ((StackPanel)option.Content).Children.OfType<ThemePreview>().Single()).ToArray();
        // Each handler ignores changes made while Bind sets the controls (updating is true). Combo
        // handlers also skip index −1, and each builds a copy of the current preference with one
        // field changed.
        themes.SelectionChanged += (_, _) => { if (!updating) _ = SaveAppearance(appearance with { Theme = themeOptions[themes.SelectedIndex].Id }, status); };
        // The combo index is cast to AppearanceMode and lowercased into the stored text, which
        // matches Bind setting the index from ModeValue.
        modes.SelectionChanged += (_, _) => { if (!updating && modes.SelectedIndex >= 0) _ = SaveAppearance(appearance with { Mode = ((AppearanceMode)modes.SelectedIndex).ToString().ToLowerInvariant() }, status); };
        densities.SelectionChanged += (_, _) => { if (!updating && densities.SelectedIndex >= 0) _ = SaveAppearance(appearance with { Density = (InterfaceDensity)densities.SelectedIndex }, status); };
        // Text size index maps to percent as 100 + index × 10, so the third entry (index 2) saves
        // 120.
        fonts.SelectionChanged += (_, _) => { if (!updating && fonts.SelectedIndex >= 0) _ = SaveAppearance(appearance with { FontPercent = 100 + fonts.SelectedIndex * 10 }, status); };
        sidebars.SelectionChanged += (_, _) => { if (!updating && sidebars.SelectedIndex >= 0) _ = SaveAppearance(appearance with { Sidebar = (SidebarPreference)sidebars.SelectedIndex }, status); };
        motion.Toggled += (_, _) => { if (!updating) _ = SaveAppearance(appearance with { ReducedMotion = motion.IsOn }, status); };
        var reset = UI.Button("Reset to defaults", false);
        reset.Click += async (_, _) =>
        {
            await SaveAppearance(AppearancePreference.Default, status);
            // The controls show the defaults again, as after loading.
            Bind();
        };
        var responsive = ResponsiveAppearanceFields(modes, densities, fonts, sidebars);
        var content = UI.Panel(UI.Text("Appearance & personalization", 20, true), themes, previewName, preview,
            responsive, motion, reset, status);
        // The theme grid shows one column below 480 wide, two below 920, and four otherwise.
        themes.SizeChanged += (_, args) => themes.MaxColumns = args.NewSize.Width < 480 ? 1 : args.NewSize.Width < 920 ? 2 : 4;
        var theme = WindowsTheme.Current;
        // Windows theme changes are listened to only while the page is loaded, so an unloaded page
        // does not keep receiving them.
        content.Loaded += (_, _) => { Themed(); theme.PropertyChanged += ValuesChanged; };
        content.Unloaded += (_, _) => theme.PropertyChanged -= ValuesChanged;
        Bind();
        return content;
        // Theme notifications are moved onto the window's dispatcher before the cached flags and
        // previews are refreshed.
        void ValuesChanged(object? source, System.ComponentModel.PropertyChangedEventArgs args) => DispatcherQueue.TryEnqueue(() =>
        {
            ReadWindowsAppearance();
            Themed();
        });
        void Themed()
        {
            var definition = ThemeDefinitions.Get(appearance.Theme);
            preview.Update(definition, effectiveDark, appearance);
            for (var index = 0; index < previews.Length; index++) previews[index].Update(themeOptions[index], effectiveDark, appearance);
            // Shows "dark" for Dark, or for System while Windows is dark. It shows "system" for
            // System while Windows is light, and "light" otherwise.
            previewName.Text = definition.Title + " · " +
                (appearance.ModeValue == AppearanceMode.Dark || (appearance.ModeValue == AppearanceMode.System && systemDark) ? "dark" : appearance.ModeValue == AppearanceMode.System ? "system" : "light");
        }
        void Bind()
        {
            try
            {
                ReadWindowsAppearance();
                // Setting updating stops the selection handlers from saving while the controls are
                // set from the current preference.
                updating = true;
                Themed();
                themes.SelectedIndex = Array.FindIndex(themeOptions, candidate => candidate.Id == appearance.Theme);
                modes.SelectedIndex = (int)appearance.ModeValue;
                densities.SelectedIndex = (int)appearance.Density;
                // Reverses the percent mapping and clamps it to the four entries, so 130 gives
                // index 3 and an out-of-range value lands on the nearest end.
                fonts.SelectedIndex = Math.Clamp((appearance.FontPercent - 100) / 10, 0, 3);
                sidebars.SelectedIndex = (int)appearance.Sidebar;
                motion.IsOn = appearance.ReducedMotion;
                updating = false;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not AccessViolationException)
            {
                // If binding throws, all appearance controls are disabled and updating is cleared.
                // The preference already applied remains in effect.
                themes.IsEnabled = modes.IsEnabled = densities.IsEnabled = fonts.IsEnabled = sidebars.IsEnabled = motion.IsEnabled = false;
                status.Text = "Windows appearance controls are temporarily unavailable. Saved settings still apply.";
                updating = false;
            }
        }
    }

    /// <summary>
    /// Lays the combos out one per row, and on each resize switches to two columns at 620 wide or
    /// more. With four combos, wide mode places them at rows 0, 0, 1, 1 and columns 0, 1, 0, 1.
    /// </summary>
    static Grid ResponsiveAppearanceFields(params ComboBox[] options)
    {
        var grid = new Grid { RowSpacing = 10, ColumnSpacing = 14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        foreach (var option in options)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(option, grid.Children.Count);
            grid.Children.Add(option);
        }
        grid.SizeChanged += (_, _) =>
        {
            IReadOnlyList<FrameworkElement> children = [.. grid.Children.Cast<FrameworkElement>()];
            var wide = grid.ActualWidth >= 620;
            // In narrow mode the second column is collapsed to zero width, and every child is
            // moved back to column 0 on its own row.
            grid.ColumnDefinitions[1].Width = wide ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            if (wide)
            {
                for (var i = 0; i < children.Count; i++)
                {
                    Grid.SetRow(children[i], i / 2);
                    Grid.SetColumn(children[i], i % 2);
                }
            }
            else
            {
                for (var i = 0; i < children.Count; i++)
                {
                    Grid.SetRow(children[i], i);
                    Grid.SetColumn(children[i], 0);
                }
            }
        };
        return grid;
    }

    /// <summary>
    /// The combo's items are the given labels in order, so SelectedIndex is what the appearance
    /// handlers map to their enum or percent values.
    /// </summary>
    static ComboBox Options(string label, params string[] values)
    {
        var combo = new ComboBox { Header = label, ItemsSource = values, HorizontalAlignment = HorizontalAlignment.Stretch };
        UI.ApplyControl(combo, false, true);
        return combo;
    }
}
