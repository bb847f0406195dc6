/*
 * Lays out placeholder blocks, a row of three cards above five three-block rows, and pulses the
 * control's opacity. The pulse is a composition animation started on Loaded and restarted on every
 * theme change. On Unloaded, the theme handler is removed and the animation stopped.
 */
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;

namespace ObbeLio.Windows.Controls;

public sealed class WorkspaceSkeleton : UserControl
{
    private readonly ObbeLio.Windows.Appearance.WindowsTheme theme;

    public WorkspaceSkeleton()
    {
        theme = ObbeLio.Windows.Appearance.WindowsTheme.Current;
        var first = new Grid { ColumnSpacing = 16 };
        for (var i = 0; i < 3; i++) first.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        for (var i = 0; i < 3; i++)
        {
            var card = UI.Panel(Block(110, 12), Block(160, 28), Block(90, 10));
            Grid.SetColumn(card, i);
            first.Children.Add(card);
        }
        var stack = UI.Stack(first);
        stack.Spacing = 20;
        for (var i = 0; i < 5; i++)
            stack.Children.Add(UI.Panel(
                UI.Columns((Block(170, 13), 2), (Block(90, 13), 1), (Block(100, 13), 1))));
        Content = stack;
        Loaded += (_, _) =>
        {
            theme.PropertyChanged += ThemeChanged;
            Animate();
        };
        Unloaded += (_, _) =>
        {
            theme.PropertyChanged -= ThemeChanged;
            ElementCompositionPreview.GetElementVisual(this).StopAnimation("Opacity");
        };
    }

    /// <summary>
    /// Opacity is reset to 1 first, so a theme that disallows animation leaves the control fully
    /// opaque instead of frozen mid-pulse. The keyframes run 0.7 → 1 → 0.7 over
    /// SkeletonMilliseconds and repeat forever.
    /// </summary>
    private void Animate()
    {
        var visual = ElementCompositionPreview.GetElementVisual(this);
        visual.StopAnimation("Opacity");
        visual.Opacity = 1;
        if (!theme.CanAnimate) return;
        var animation = visual.Compositor.CreateScalarKeyFrameAnimation();
        animation.InsertKeyFrame(0, .7f);
        animation.InsertKeyFrame(.5f, 1);
        animation.InsertKeyFrame(1, .7f);
        animation.Duration = TimeSpan.FromMilliseconds(theme.SkeletonMilliseconds);
        animation.IterationBehavior = AnimationIterationBehavior.Forever;
        visual.StartAnimation("Opacity", animation);
    }

    private void ThemeChanged(object? sender,
        System.ComponentModel.PropertyChangedEventArgs args) => Animate();

    /// <summary>
    /// Left alignment keeps each block at its fixed width instead of stretching across its cell.
    /// </summary>
    internal static Border Block(double width, double height) => new()
    {
        Width = width, Height = height, CornerRadius = new(4),
        Background = UI.Brush("SkeletonBrush"), HorizontalAlignment = HorizontalAlignment.Left
    };
}
