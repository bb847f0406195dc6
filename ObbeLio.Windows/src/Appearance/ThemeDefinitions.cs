using System.Collections.Generic;
using System.Linq;

namespace ObbeLio.Windows.Appearance;

/// <summary>
/// The fixed catalogue of the four themes. Each theme holds its base sizing plus a light palette
/// and a dark palette.
/// </summary>
internal static class ThemeDefinitions
{
    /// <summary>
    /// An id with no matching entry falls back to the first entry, Original, so this lookup never
    /// returns null. Moving another theme to the front of All changes that fallback.
    /// </summary>
    public static ThemeDefinition Get(ThemeName id) =>
        All.FirstOrDefault(theme => theme.Id == id) ?? All[0];

    /// <summary>
    /// These status colours are shared by every theme, so changing one here changes the light
    /// palettes of all four themes.
    /// </summary>
    private static readonly StatusColors LightSuccess = new((Rgb)0x14633Bu, (Rgb)0xE7F5EBu);
    private static readonly StatusColors LightWarning = new((Rgb)0x754509u, (Rgb)0xFFF1DAu);
    private static readonly StatusColors LightDanger = new((Rgb)0x9C2635u, (Rgb)0xFCEAECu);
    private static readonly StatusColors LightInfo = new((Rgb)0x224F99u, (Rgb)0xE8F1FFu);
    /// <summary>
    /// The dark status colours are also shared by all four themes. They use a light foreground on a
    /// dark background, the reverse of the light set above.
    /// </summary>
    private static readonly StatusColors DarkSuccess = new((Rgb)0x8DDAACu, (Rgb)0x172D23u);
    private static readonly StatusColors DarkWarning = new((Rgb)0xF5CB86u, (Rgb)0x382A17u);
    private static readonly StatusColors DarkDanger = new((Rgb)0xFFB3BEu, (Rgb)0x3D2129u);
    private static readonly StatusColors DarkInfo = new((Rgb)0xAED0FFu, (Rgb)0x1C2C44u);

    /// <summary>
    /// The order of entries matters because Get falls back to index 0. Each entry gives, in order:
    /// the id, the display name, the description, the base sizing, the light palette and the dark
    /// palette. Palette arguments are positional, so they must keep the same order in every theme,
    /// and navigation colours follow the main colours.
    /// </summary>
    public static IReadOnlyList<ThemeDefinition> All { get; } =
    [
        new(
            ThemeName.Original,
            "ObbeLio Original",
            "Classic green accents and neutral surfaces.",
            new DesignPrimitives("Segoe UI", 14, 12, 400, 600, 8, 42, 12, 20, 38, 42, 248, 1, 18, 1200),
            new ThemePalette(
                (Rgb)0xF6F8F7u, (Rgb)0xFFFFFFu, (Rgb)0xF1F5F2u, (Rgb)0xFFFFFFu,
                (Rgb)0x17231Du, (Rgb)0x37463Du, (Rgb)0x546256u, (Rgb)0x68756Du, (Rgb)0x157347u, (Rgb)0xFFFFFFu, (Rgb)0x11683Fu, (Rgb)0x0D5935u, (Rgb)0x10633Cu,
                (Rgb)0xE9F3EDu, (Rgb)0xDAECDFu, (Rgb)0xDFF0E5u, (Rgb)0xE9EEEAu, (Rgb)0xDFE6E1u, (Rgb)0x798A80u, (Rgb)0x137447u, (Rgb)0x157347u, (Rgb)0x547264u, (Rgb)0xECF2EEu, (Rgb)0xF7FAF8u, (Rgb)0xE2EAE4u,
                new NavigationColors((Rgb)0xF4F7F5u, (Rgb)0x17231Du, (Rgb)0x536358u, (Rgb)0xEBF1EDu, (Rgb)0xDBE8E0u, (Rgb)0xE0EDE5u, (Rgb)0x157347u),
                LightSuccess, LightWarning, LightDanger, LightInfo),
            new ThemePalette(
                (Rgb)0x090909u, (Rgb)0x151515u, (Rgb)0x1D1D1Du, (Rgb)0x212121u,
                (Rgb)0xF0F2F0u, (Rgb)0xD1D8D3u, (Rgb)0xA9B2ABu, (Rgb)0x9BA39Du, (Rgb)0x219B65u, (Rgb)0x060F0Au, (Rgb)0x34A773u, (Rgb)0x268E60u, (Rgb)0x7ACEA5u,
                (Rgb)0x242824u, (Rgb)0x2A352Du, (Rgb)0x1F382Cu, (Rgb)0x282C29u, (Rgb)0x303030u, (Rgb)0x78887Du, (Rgb)0x77D6A7u, (Rgb)0x79CBA3u, (Rgb)0xA2B9ACu, (Rgb)0x232A25u, (Rgb)0x1A1E1Bu, (Rgb)0x2B352Eu,
                new NavigationColors((Rgb)0x101010u, (Rgb)0xF0F2F0u, (Rgb)0xA9B2ABu, (Rgb)0x242824u, (Rgb)0x2A352Du, (Rgb)0x1F382Cu, (Rgb)0x67CB97u),
                DarkSuccess, DarkWarning, DarkDanger, DarkInfo)),
        new(
            ThemeName.Executive,
            "ObbeLio Executive",
            "Structured navigation and balanced spacing.",
            new DesignPrimitives("Segoe UI", 14, 12, 400, 600, 8, 44, 12, 18, 38, 42, 248, 1, 18, 1200),
            new ThemePalette(
                (Rgb)0xF3F6FAu, (Rgb)0xFFFFFFu, (Rgb)0xF0F4F9u, (Rgb)0xFFFFFFu,
                (Rgb)0x152237u, (Rgb)0x394C64u, (Rgb)0x50617Au, (Rgb)0x6D7787u, (Rgb)0x2563EBu, (Rgb)0xFFFFFFu, (Rgb)0x1F54D0u, (Rgb)0x1846B0u, (Rgb)0x194BAFu,
                (Rgb)0xE9F0FCu, (Rgb)0xDDE8FCu, (Rgb)0xDFEAFFu, (Rgb)0xE8EDF3u, (Rgb)0xD5DFEBu, (Rgb)0x78899Eu, (Rgb)0x1D53CDu, (Rgb)0x245ED6u, (Rgb)0x586A83u, (Rgb)0xEAF0F8u, (Rgb)0xF5F8FCu, (Rgb)0xDFE7F2u,
                new NavigationColors((Rgb)0x14253Du, (Rgb)0xF5F8FFu, (Rgb)0xBDCCE1u, (Rgb)0x223958u, (Rgb)0x294466u, (Rgb)0x2D4971u, (Rgb)0x9FC0FFu),
                LightSuccess, LightWarning, LightDanger, LightInfo),
            new ThemePalette(
                (Rgb)0x10131Au, (Rgb)0x191E29u, (Rgb)0x202637u, (Rgb)0x242D3Eu,
                (Rgb)0xF1F5FDu, (Rgb)0xCDD8EBu, (Rgb)0xAAB9D0u, (Rgb)0x8995A9u, (Rgb)0x2563EBu, (Rgb)0xFFFFFFu, (Rgb)0x2055D0u, (Rgb)0x1B48B6u, (Rgb)0xA8C6FFu,
                (Rgb)0x2A3650u, (Rgb)0x344365u, (Rgb)0x293B5Cu, (Rgb)0x252E3Cu, (Rgb)0x35445Au, (Rgb)0x7488A4u, (Rgb)0xA0BFFFu, (Rgb)0x96B8FFu, (Rgb)0xB5C3D9u, (Rgb)0x253148u, (Rgb)0x1D2534u, (Rgb)0x303D55u,
                new NavigationColors((Rgb)0x0D1A2Eu, (Rgb)0xF5F8FFu, (Rgb)0xB6C6DFu, (Rgb)0x203653u, (Rgb)0x294162u, (Rgb)0x294671u, (Rgb)0xAAC6FFu),
                DarkSuccess, DarkWarning, DarkDanger, DarkInfo)),
        new(
            ThemeName.Studio,
            "ObbeLio Studio",
            "Softer surfaces and roomier forms.",
            new DesignPrimitives("Segoe UI Variable Text", 14, 12, 400, 600, 14, 52, 15, 23, 42, 46, 258, 1, 20, 1400),
            new ThemePalette(
                (Rgb)0xF7F4FAu, (Rgb)0xFFFDFFu, (Rgb)0xF2EDF8u, (Rgb)0xFFFFFFu,
                (Rgb)0x271B37u, (Rgb)0x4B3E60u, (Rgb)0x635574u, (Rgb)0x746582u, (Rgb)0x7C3AEDu, (Rgb)0xFFFFFFu, (Rgb)0x6930D4u, (Rgb)0x5829B4u, (Rgb)0x632BC6u,
                (Rgb)0xEEE6FBu, (Rgb)0xE5D8F8u, (Rgb)0xEBE0FCu, (Rgb)0xEFE9F3u, (Rgb)0xE2D8EBu, (Rgb)0x897998u, (Rgb)0x7233DFu, (Rgb)0x7434CFu, (Rgb)0x59648Bu, (Rgb)0xF0E8F9u, (Rgb)0xFAF5FEu, (Rgb)0xEDE2F5u,
                new NavigationColors((Rgb)0xF2EBFAu, (Rgb)0x302141u, (Rgb)0x635374u, (Rgb)0xE9DFF7u, (Rgb)0xDFD1F1u, (Rgb)0xE8D9FAu, (Rgb)0x6C2FD5u),
                LightSuccess, LightWarning, LightDanger, LightInfo),
            new ThemePalette(
                (Rgb)0x151218u, (Rgb)0x201A25u, (Rgb)0x2B2334u, (Rgb)0x32283Cu,
                (Rgb)0xFAF3FFu, (Rgb)0xDDCFE8u, (Rgb)0xBCABC9u, (Rgb)0xA497ADu, (Rgb)0x7C3AEDu, (Rgb)0xFFFFFFu, (Rgb)0x7032D8u, (Rgb)0x6329C2u, (Rgb)0xD5B6FFu,
                (Rgb)0x3A2E49u, (Rgb)0x49365Au, (Rgb)0x422F58u, (Rgb)0x312836u, (Rgb)0x44354Du, (Rgb)0x8E789Eu, (Rgb)0xD2B0FFu, (Rgb)0xC5A2FAu, (Rgb)0xA5B5DFu, (Rgb)0x332641u, (Rgb)0x281E30u, (Rgb)0x3C2C49u,
                new NavigationColors((Rgb)0x241B2Cu, (Rgb)0xFAF3FFu, (Rgb)0xC7B3D6u, (Rgb)0x382949u, (Rgb)0x47315Bu, (Rgb)0x493260u, (Rgb)0xD9BFFFu),
                DarkSuccess, DarkWarning, DarkDanger, DarkInfo)),
        new(
            ThemeName.Precision,
            "ObbeLio Precision",
            "Compact tools and sharply defined tables.",
            new DesignPrimitives("Segoe UI", 14, 12, 400, 600, 4, 32, 8, 13, 34, 38, 224, 1, 16, 0),
            new ThemePalette(
                (Rgb)0xEFF4F3u, (Rgb)0xFCFEFEu, (Rgb)0xE8F1EFu, (Rgb)0xFFFFFFu,
                (Rgb)0x122623u, (Rgb)0x2D4844u, (Rgb)0x42605Bu, (Rgb)0x566F6Au, (Rgb)0x0D9488u, (Rgb)0x061310u, (Rgb)0x109D90u, (Rgb)0x128F84u, (Rgb)0x07685Eu,
                (Rgb)0xE2F1EEu, (Rgb)0xD0EAE5u, (Rgb)0xD4EBE7u, (Rgb)0xE3EDEAu, (Rgb)0xBDCFCAu, (Rgb)0x688780u, (Rgb)0x08756Au, (Rgb)0x08766Au, (Rgb)0x425A7Eu, (Rgb)0xE2EEEBu, (Rgb)0xF0F7F5u, (Rgb)0xD7E8E4u,
                new NavigationColors((Rgb)0xE5F0EDu, (Rgb)0x152E29u, (Rgb)0x46645Eu, (Rgb)0xD9EBE7u, (Rgb)0xC8E3DDu, (Rgb)0xCCE7E1u, (Rgb)0x08766Au),
                LightSuccess, LightWarning, LightDanger, LightInfo),
            new ThemePalette(
                (Rgb)0x0A1111u, (Rgb)0x121B1Bu, (Rgb)0x192524u, (Rgb)0x20302Eu,
                (Rgb)0xEEF9F6u, (Rgb)0xCAE1DAu, (Rgb)0xA4C2BAu, (Rgb)0x89A39Eu, (Rgb)0x0D9488u, (Rgb)0x061310u, (Rgb)0x17A296u, (Rgb)0x128F84u, (Rgb)0x6BE0D0u,
                (Rgb)0x253936u, (Rgb)0x304742u, (Rgb)0x23463Fu, (Rgb)0x26332Fu, (Rgb)0x354B46u, (Rgb)0x78958Cu, (Rgb)0x6ADCCDu, (Rgb)0x5ED5C5u, (Rgb)0x9DB7DEu, (Rgb)0x223530u, (Rgb)0x172523u, (Rgb)0x29413Bu,
                new NavigationColors((Rgb)0x0F1C1Au, (Rgb)0xEFF9F6u, (Rgb)0xA9C7BEu, (Rgb)0x1F3530u, (Rgb)0x2C4540u, (Rgb)0x25483Fu, (Rgb)0x6BE0D0u),
                DarkSuccess, DarkWarning, DarkDanger, DarkInfo))
    ];
}
