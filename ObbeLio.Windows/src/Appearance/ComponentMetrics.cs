/*
 * Turns a theme's base design primitives plus the user's density and font-size preferences into
 * the concrete sizes the interface uses. Resolve reads the theme's primitives, scales both font
 * sizes, shifts heights and spacing for density, and copies the remaining values unchanged.
 */
using System;

namespace ObbeLio.Windows.Appearance;

internal readonly record struct ComponentMetrics(
    string Font,
    double BodyFont,
    double CaptionFont,
    ushort RegularWeight,
    ushort EmphasisWeight,
    double Radius,
    double ControlRadius,
    double RowHeight,
    double Gap,
    double CardInset,
    double ControlHeight,
    double NavigationHeight,
    double SidebarWidth,
    double BorderWidth,
    double IconSize,
    int SkeletonMilliseconds,
    double FontScale)
{
    public static ComponentMetrics Resolve(ThemeDefinition theme, AppearancePreference preference)
    {
        var primitives = theme.Primitives;
        // Density shifts each height by this many units and spacing by half of it. Any other
        // density leaves the primitives as they are.
        var densityDelta = preference.Density switch
        {
            InterfaceDensity.Comfortable => 6,
            InterfaceDensity.Compact => -4,
            _ => 0
        };
        var fontScale = preference.FontPercent / 100d;

        // Heights also grow by 16 for each whole unit of font scale above 1, then are floored. For
        // example, a row height of 42 with Compact at 125% gives 42 - 4 + 16 × 0.25 = 42. Control
        // radius is the base radius minus 2, but never below 4. CardInset has no floor, so Compact
        // can shrink it freely.
        return new ComponentMetrics(
            primitives.Font,
            primitives.BodyFont * fontScale,
            primitives.CaptionFont * fontScale,
            primitives.RegularWeight,
            primitives.EmphasisWeight,
            primitives.Radius,
            Math.Max(4, primitives.Radius - 2),
            Math.Max(30, primitives.RowHeight + densityDelta + 16 * (fontScale - 1)),
            Math.Max(6, primitives.Gap + densityDelta / 2d),
            primitives.CardInset + densityDelta / 2d,
            Math.Max(32, primitives.ControlHeight + densityDelta + 16 * (fontScale - 1)),
            Math.Max(36, primitives.NavigationHeight + densityDelta + 16 * (fontScale - 1)),
            primitives.SidebarWidth,
            primitives.BorderWidth,
            primitives.IconSize,
            primitives.SkeletonMilliseconds,
            fontScale);
    }
}
