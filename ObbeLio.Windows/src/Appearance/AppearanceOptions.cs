/*
 * Enumerations for theme, light or dark mode, interface density and sidebar state, each converted
 * to and from JSON by member name.
 */
using System.Text.Json.Serialization;

namespace ObbeLio.Windows.Appearance;

/// <summary>
/// Saved JSON holds member names, so renaming a member breaks reading stored values, while
/// reordering does not.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ThemeName>))]
internal enum ThemeName
{
    Executive,
    Studio,
    Precision,
    Original
}

[JsonConverter(typeof(JsonStringEnumConverter<AppearanceMode>))]
internal enum AppearanceMode
{
    System,
    Light,
    Dark
}

[JsonConverter(typeof(JsonStringEnumConverter<InterfaceDensity>))]
internal enum InterfaceDensity
{
    Standard,
    Comfortable,
    Compact
}

[JsonConverter(typeof(JsonStringEnumConverter<SidebarPreference>))]
internal enum SidebarPreference
{
    Automatic,
    Expanded,
    Collapsed
}
