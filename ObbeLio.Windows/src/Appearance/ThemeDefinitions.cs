/*
 * Holds a fixed catalogue of four themes and looks one up by its ThemeName. Each entry pairs a
 * display name and description with a set of design primitives, which ComponentMetrics.Resolve
 * later scales, and with two palettes. The first palette is built from the light status colors and
 * the second from the dark ones. Status colors are declared once as static fields and reused by
 * every theme, so entries differ only in their primitives, their other palette colors and their
 * navigation colors.
 */
using System.Collections.Generic;
using System.Linq;

namespace ObbeLio.Windows.Appearance;

internal static class ThemeDefinitions
{
    /// <summary>
    /// Returns the first entry whose Id matches. If none matches, FirstOrDefault yields null and
    /// the lookup falls back to All[0], the Original theme, so callers never receive null. An id
    /// listed twice would resolve to its earlier entry.
    /// </summary>
    public static ThemeDefinition Get(ThemeName id) =>
        All.FirstOrDefault(theme => theme.Id == id) ?? All[0];

    /// <summary>
    /// These fields must stay above All, because static initializers run in textual order. If All
    /// came first, its palettes would be built while these pairs still hold their default values.
    /// Each pair holds two colors. The light set is shared by all four light palettes and the dark
    /// set by all four dark palettes.
    /// </summary>
    private static readonly StatusColors LightSuccess = new(0x14633Bu, 0xE7F5EBu);
    private static readonly StatusColors LightWarning = new(0x754509u, 0xFFF1DAu);
    private static readonly StatusColors LightDanger = new(0x9C2635u, 0xFCEAECu);
    private static readonly StatusColors LightInfo = new(0x224F99u, 0xE8F1FFu);
    private static readonly StatusColors DarkSuccess = new(0x8DDAACu, 0x172D23u);
    private static readonly StatusColors DarkWarning = new(0xF5CB86u, 0x382A17u);
    private static readonly StatusColors DarkDanger = new(0xFFB3BEu, 0x3D2129u);
    private static readonly StatusColors DarkInfo = new(0xAED0FFu, 0x1C2C44u);

    /// <summary>
    /// Order matters here because Get falls back to index 0, so Original must stay first. Each
    /// entry lists its id, display name, description, fifteen primitive values, then a light and a
    /// dark palette. Each palette holds 25 colors, a NavigationColors set of seven, and the four
    /// status pairs, all as unsigned hex literals. Adding a theme means adding both palettes in
    /// this same shape, and a new ThemeName value that has no entry here silently resolves to
    /// Original.
    /// </summary>
    public static IReadOnlyList<ThemeDefinition> All { get; } =
    [
        new(
            ThemeName.Original,
            "ObbeLio Original",
            "Classic green accents and neutral surfaces.",
            new DesignPrimitives("Segoe UI", 14, 12, 400, 600, 8, 42, 12, 20, 38, 42, 248, 1, 18, 1200),
            new ThemePalette(
                0xF6F8F7u, 0xFFFFFFu, 0xF1F5F2u, 0xFFFFFFu,
                0x17231Du, 0x37463Du, 0x546256u, 0x68756Du, 0x157347u, 0xFFFFFFu, 0x11683Fu, 0x0D5935u, 0x10633Cu,
                0xE9F3EDu, 0xDAECDFu, 0xDFF0E5u, 0xE9EEEAu, 0xDFE6E1u, 0x798A80u, 0x137447u, 0x157347u, 0x547264u, 0xECF2EEu, 0xF7FAF8u, 0xE2EAE4u,
                new NavigationColors(0xF4F7F5u, 0x17231Du, 0x536358u, 0xEBF1EDu, 0xDBE8E0u, 0xE0EDE5u, 0x157347u),
                LightSuccess, LightWarning, LightDanger, LightInfo),
            new ThemePalette(
                0x090909u, 0x151515u, 0x1D1D1Du, 0x212121u,
                0xF0F2F0u, 0xD1D8D3u, 0xA9B2ABu, 0x9BA39Du, 0x219B65u, 0x060F0Au, 0x34A773u, 0x268E60u, 0x7ACEA5u,
                0x242824u, 0x2A352Du, 0x1F382Cu, 0x282C29u, 0x303030u, 0x78887Du, 0x77D6A7u, 0x79CBA3u, 0xA2B9ACu, 0x232A25u, 0x1A1E1Bu, 0x2B352Eu,
                new NavigationColors(0x101010u, 0xF0F2F0u, 0xA9B2ABu, 0x242824u, 0x2A352Du, 0x1F382Cu, 0x67CB97u),
                DarkSuccess, DarkWarning, DarkDanger, DarkInfo)),
        new(
            ThemeName.Executive,
            "ObbeLio Executive",
            "Structured navigation and balanced spacing.",
            new DesignPrimitives("Segoe UI", 14, 12, 400, 600, 8, 44, 12, 18, 38, 42, 248, 1, 18, 1200),
            new ThemePalette(
                0xF3F6FAu, 0xFFFFFFu, 0xF0F4F9u, 0xFFFFFFu,
                0x152237u, 0x394C64u, 0x50617Au, 0x6D7787u, 0x2563EBu, 0xFFFFFFu, 0x1F54D0u, 0x1846B0u, 0x194BAFu,
                0xE9F0FCu, 0xDDE8FCu, 0xDFEAFFu, 0xE8EDF3u, 0xD5DFEBu, 0x78899Eu, 0x1D53CDu, 0x245ED6u, 0x586A83u, 0xEAF0F8u, 0xF5F8FCu, 0xDFE7F2u,
                new NavigationColors(0x14253Du, 0xF5F8FFu, 0xBDCCE1u, 0x223958u, 0x294466u, 0x2D4971u, 0x9FC0FFu),
                LightSuccess, LightWarning, LightDanger, LightInfo),
            new ThemePalette(
                0x10131Au, 0x191E29u, 0x202637u, 0x242D3Eu,
                0xF1F5FDu, 0xCDD8EBu, 0xAAB9D0u, 0x8995A9u, 0x2563EBu, 0xFFFFFFu, 0x2055D0u, 0x1B48B6u, 0xA8C6FFu,
                0x2A3650u, 0x344365u, 0x293B5Cu, 0x252E3Cu, 0x35445Au, 0x7488A4u, 0xA0BFFFu, 0x96B8FFu, 0xB5C3D9u, 0x253148u, 0x1D2534u, 0x303D55u,
                new NavigationColors(0x0D1A2Eu, 0xF5F8FFu, 0xB6C6DFu, 0x203653u, 0x294162u, 0x294671u, 0xAAC6FFu),
                DarkSuccess, DarkWarning, DarkDanger, DarkInfo)),
        new(
            ThemeName.Studio,
            "ObbeLio Studio",
            "Softer surfaces and roomier forms.",
            new DesignPrimitives("Segoe UI Variable Text", 14, 12, 400, 600, 14, 52, 15, 23, 42, 46, 258, 1, 20, 1400),
            new ThemePalette(
                0xF7F4FAu, 0xFFFDFFu, 0xF2EDF8u, 0xFFFFFFu,
                0x271B37u, 0x4B3E60u, 0x635574u, 0x746582u, 0x7C3AEDu, 0xFFFFFFu, 0x6930D4u, 0x5829B4u, 0x632BC6u,
                0xEEE6FBu, 0xE5D8F8u, 0xEBE0FCu, 0xEFE9F3u, 0xE2D8EBu, 0x897998u, 0x7233DFu, 0x7434CFu, 0x59648Bu, 0xF0E8F9u, 0xFAF5FEu, 0xEDE2F5u,
                new NavigationColors(0xF2EBFAu, 0x302141u, 0x635374u, 0xE9DFF7u, 0xDFD1F1u, 0xE8D9FAu, 0x6C2FD5u),
                LightSuccess, LightWarning, LightDanger, LightInfo),
            new ThemePalette(
                0x151218u, 0x201A25u, 0x2B2334u, 0x32283Cu,
                0xFAF3FFu, 0xDDCFE8u, 0xBCABC9u, 0xA497ADu, 0x7C3AEDu, 0xFFFFFFu, 0x7032D8u, 0x6329C2u, 0xD5B6FFu,
                0x3A2E49u, 0x49365Au, 0x422F58u, 0x312836u, 0x44354Du, 0x8E789Eu, 0xD2B0FFu, 0xC5A2FAu, 0xA5B5DFu, 0x332641u, 0x281E30u, 0x3C2C49u,
                new NavigationColors(0x241B2Cu, 0xFAF3FFu, 0xC7B3D6u, 0x382949u, 0x47315Bu, 0x493260u, 0xD9BFFFu),
                DarkSuccess, DarkWarning, DarkDanger, DarkInfo)),
        new(
            ThemeName.Precision,
            "ObbeLio Precision",
            "Compact tools and sharply defined tables.",
            new DesignPrimitives("Segoe UI", 14, 12, 400, 600, 4, 32, 8, 13, 34, 38, 224, 1, 16, 0),
            new ThemePalette(
                0xEFF4F3u, 0xFCFEFEu, 0xE8F1EFu, 0xFFFFFFu,
                0x122623u, 0x2D4844u, 0x42605Bu, 0x566F6Au, 0x0D9488u, 0x061310u, 0x109D90u, 0x128F84u, 0x07685Eu,
                0xE2F1EEu, 0xD0EAE5u, 0xD4EBE7u, 0xE3EDEAu, 0xBDCFCAu, 0x688780u, 0x08756Au, 0x08766Au, 0x425A7Eu, 0xE2EEEBu, 0xF0F7F5u, 0xD7E8E4u,
                new NavigationColors(0xE5F0EDu, 0x152E29u, 0x46645Eu, 0xD9EBE7u, 0xC8E3DDu, 0xCCE7E1u, 0x08766Au),
                LightSuccess, LightWarning, LightDanger, LightInfo),
            new ThemePalette(
                0x0A1111u, 0x121B1Bu, 0x192524u, 0x20302Eu,
                0xEEF9F6u, 0xCAE1DAu, 0xA4C2BAu, 0x89A39Eu, 0x0D9488u, 0x061310u, 0x17A296u, 0x128F84u, 0x6BE0D0u,
                0x253936u, 0x304742u, 0x23463Fu, 0x26332Fu, 0x354B46u, 0x78958Cu, 0x6ADCCDu, 0x5ED5C5u, 0x9DB7DEu, 0x223530u, 0x172523u, 0x29413Bu,
                new NavigationColors(0x0F1C1Au, 0xEFF9F6u, 0xA9C7BEu, 0x1F3530u, 0x2C4540u, 0x25483Fu, 0x6BE0D0u),
                DarkSuccess, DarkWarning, DarkDanger, DarkInfo))
    ];
}
