/*
 * Holds a user's appearance settings as an immutable record with defaults, plus packed 24-bit RGB
 * colors grouped for status and navigation use. Normalize and ModeValue turn stored values into
 * ones the rest of the app can rely on.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace ObbeLio.Windows.Appearance;

internal sealed record AppearancePreference(
    string Mode = "system",
    ThemeName Theme = ThemeName.Original,
    InterfaceDensity Density = InterfaceDensity.Standard,
    int FontPercent = 100,
    SidebarPreference Sidebar = SidebarPreference.Automatic,
    bool ReducedMotion = false)
{
    public static AppearancePreference Default { get; } = new();

    /// <summary>
    /// Replaces unknown mode strings and undefined enum values with defaults, and allows only 100,
    /// 110, 120 or 130 for FontPercent, so 115 becomes 100. ReducedMotion is kept unchanged.
    /// </summary>
    public AppearancePreference Normalize() => this with
    {
        Mode = Mode is "light" or "dark" or "system" ? Mode : "system",
        Theme = Enum.IsDefined(Theme) ? Theme : ThemeName.Original,
        Density = Enum.IsDefined(Density) ? Density : InterfaceDensity.Standard,
        FontPercent = FontPercent is 100 or 110 or 120 or 130 ? FontPercent : 100,
        Sidebar = Enum.IsDefined(Sidebar) ? Sidebar : SidebarPreference.Automatic
    };

    /// <summary>
    /// Any string other than "light" or "dark" maps to System, even without calling Normalize
    /// first.
    /// </summary>
    public AppearanceMode ModeValue => Mode switch
    {
        "light" => AppearanceMode.Light,
        "dark" => AppearanceMode.Dark,
        _ => AppearanceMode.System
    };
}

internal readonly record struct Rgb(uint Value)
{
    public static implicit operator Rgb(uint value) => new(value);
    /// <summary>
    /// The shift and byte cast split 0x00AABBCC into Red 0xAA, Green 0xBB and Blue 0xCC, and any
    /// top byte is discarded.
    /// </summary>
    public byte Red => unchecked((byte)(Value >> 16));
    public byte Green => unchecked((byte)(Value >> 8));
    public byte Blue => unchecked((byte)Value);
}

internal sealed record StatusColors(Rgb Foreground, Rgb Background);

internal sealed record NavigationColors(
    Rgb Background,
    Rgb Text,
    Rgb Muted,
    Rgb Hover,
    Rgb Pressed,
    Rgb Selected,
    Rgb Indicator);
