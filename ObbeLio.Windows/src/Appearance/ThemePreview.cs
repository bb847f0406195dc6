/*
 * Builds a miniature mock of the app's workspace from a theme definition: a navigation rail with a
 * selected item, a titled card with three table rows, and an accent action button. The constructor
 * assembles the element tree once and then calls Update with the light palette and default
 * preferences. Later Update calls only restyle those same elements. With Windows high contrast on,
 * every color comes from a named system brush instead of the palette. The large flag switches
 * between a labeled full-size preview and a compact, unlabeled thumbnail.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using ObbeLio.Core;

namespace ObbeLio.Windows.Appearance;

internal sealed class ThemePreview : UserControl
{
    private readonly bool large;
    /// <summary>
    /// These elements are created once and shared with Update, which changes their properties but
    /// never replaces them.
    /// </summary>
    private readonly Border frame = new(), rail = new(), card = new(), selection = new(), action = new();
    private readonly Grid layout = new();
    private readonly StackPanel content = new(), navigation = new();
    private readonly TextBlock title = new(), actionText = new(), navigationText = new();
    private readonly Border[] rows = { new(), new(), new() };

    public ThemePreview(ThemeDefinition definition, bool large)
    {
        this.large = large;
        // Compact thumbnails stay at least 132 pixels wide, while large previews size freely.
        MinWidth = large ? 0 : 132;
        frame.BorderThickness = new(1);
        frame.Padding = new(large ? 14 : 7);
        // Raw keeps this decorative mock out of the control and content views that assistive tools
        // read.
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
        layout.ColumnDefinitions.Add(new ColumnDefinition());
        // The first column holds the rail, and Update sets its width to 72 or 29. This star column
        // gives the content all remaining width.
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        rail.Child = navigation; navigation.Children.Add(navigationText); navigation.Children.Add(selection);
        // This bar is the selection indicator. Update casts selection.Child back to Border to
        // color it, so the child must stay a Border.
        selection.Child = new Border { Width = 14, Height = 3, HorizontalAlignment = HorizontalAlignment.Left };
        selection.Padding = new(5); layout.Children.Add(rail);
        Grid.SetColumn(content, 1); layout.Children.Add(content); content.Children.Add(title);
        var stack = new StackPanel(); foreach (var row in rows) stack.Children.Add(row);
        card.Child = stack; content.Children.Add(card);
        action.Child = actionText; action.HorizontalAlignment = HorizontalAlignment.Left; content.Children.Add(action);
        frame.Child = layout; Content = frame; Update(definition, false, AppearancePreference.Default);
    }

    public void Update(ThemeDefinition definition, bool dark, AppearancePreference preferences)
    {
        var palette = dark ? definition.Dark : definition.Light; var theme = WindowsTheme.Current; var contrast = theme.Accessibility.HighContrast;
        // In high contrast the palette value is ignored and the system brush named by the key is
        // used instead.
        Brush Color(Rgb value, string contrastKey) => contrast ? theme.Brush(contrastKey) : WindowsTheme.Swatch(value);
        var metrics = ComponentMetrics.Resolve(definition, preferences);
        frame.Background = Color(palette.Canvas, "WorkspaceBrush"); frame.BorderBrush = Color(palette.Border, "EdgeBrush"); frame.CornerRadius = new(metrics.Radius);
        // Compact previews halve the control radius, so a ControlRadius of 8 becomes 4.
        var control = new CornerRadius(large ? metrics.ControlRadius : metrics.ControlRadius / 2); layout.ColumnSpacing = large ? metrics.Gap : 5; layout.ColumnDefinitions[0].Width = new(large ? 72 : 29);
        content.Spacing = large ? metrics.Gap : 4; navigation.Spacing = large ? metrics.Gap : 4;
        rail.CornerRadius = card.CornerRadius = selection.CornerRadius = action.CornerRadius = control;
        rail.Background = Color(palette.Navigation.Background, "NavigationBrush"); rail.Padding = new(large ? 8 : 4);
        selection.Background = Color(palette.Navigation.Selected, "SelectedBrush"); ((Border)selection.Child).Background = Color(palette.Navigation.Indicator, "NavigationFocusBrush");
        navigationText.Text = large ? "Home" : string.Empty; navigationText.Foreground = Color(palette.Navigation.Text, "NavigationTextBrush");
        title.Text = large ? "Workspace" : string.Empty; title.FontFamily = theme.Font; title.FontSize = large ? metrics.BodyFont + 3 : 5; title.Foreground = Color(palette.Text, "PrimaryTextBrush"); title.FontWeight = new() { Weight = metrics.EmphasisWeight };
        // The card copies the frame's border brush and thickness so the two outlines match.
        card.Background = Color(palette.Surface, "PanelBrush"); card.Padding = new(large ? metrics.CardInset / 2 : 4); card.BorderBrush = frame.BorderBrush; card.BorderThickness = frame.BorderThickness;
        // Each row is a fraction of RowHeight: 27 gives 10 when large and about 4.15 when compact.
        // Rows 1 and 2 both map to PanelBrush in high contrast.
        for (var index = 0; index < rows.Length; index++) { rows[index].Height = metrics.RowHeight / (large ? 2.7 : 6.5); rows[index].Background = Color(index == 0 ? palette.TableHeader : index == 1 ? palette.TableStripe : palette.Surface, index == 0 ? "TableHeaderBrush" : "PanelBrush"); }
        // Compact previews drop the label and use font size 1, so the button appears as a colored
        // bar sized by its padding.
        action.Background = Color(palette.Accent, "PrimaryActionBrush"); action.Padding = large ? new(11, 5, 11, 5) : new(14, 3, 14, 3); actionText.Text = large ? "Primary action" : string.Empty; actionText.FontSize = large ? metrics.CaptionFont : 1; actionText.Foreground = Color(palette.OnAccent, "AccentButtonForeground");
    }
}
