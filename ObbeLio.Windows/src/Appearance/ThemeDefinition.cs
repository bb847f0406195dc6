/*
 * Pairs one set of design primitives with a light and a dark palette under a theme id, title and
 * description.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using System.Text.Json;
using Windows.ApplicationModel;
using Windows.Storage;
using Windows.UI;

namespace ObbeLio.Windows.Appearance;
/// <summary>
/// Light and Dark sit beside a single shared Primitives value rather than each carrying its own.
/// </summary>
internal sealed record ThemeDefinition(ThemeName Id, string Title, string Description, DesignPrimitives Primitives, ThemePalette Light, ThemePalette Dark);
