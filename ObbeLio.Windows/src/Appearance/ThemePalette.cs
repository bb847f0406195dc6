
/*
 * Holds one theme's colors in init-only properties: Rgb roles, a navigation group and four status
 * groups.
 */
namespace ObbeLio.Windows.Appearance;

/// <summary>
/// As a positional record, two palettes compare equal when every member is equal, and a with
/// expression can derive a variant.
/// </summary>
internal sealed record ThemePalette(
    Rgb Canvas,
    Rgb Surface,
    Rgb Subtle,
    Rgb Elevated,
    Rgb Text,
    Rgb SecondaryText,
    Rgb Muted,
    Rgb DisabledText,
    Rgb Accent,
    Rgb OnAccent,
    Rgb AccentHover,
    Rgb AccentPressed,
    Rgb AccentText,
    Rgb Hover,
    Rgb Pressed,
    Rgb Selected,
    Rgb Disabled,
    Rgb Border,
    Rgb ControlBorder,
    Rgb Focus,
    Rgb ChartPrimary,
    Rgb ChartSecondary,
    Rgb TableHeader,
    Rgb TableStripe,
    Rgb Skeleton,
    NavigationColors Navigation,
    StatusColors Success,
    StatusColors Warning,
    StatusColors Danger,
    StatusColors Information);
