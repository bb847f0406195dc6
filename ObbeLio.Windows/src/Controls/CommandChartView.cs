/*
 * Renders a CommandChart either as clickable progress-bar rows (kind "bar") or as a canvas line
 * plot with toggleable series and clickable point markers, and every clickable value passes its
 * CommandPoint to the drill callback. The legend checkboxes and Draw share the enabled set of
 * series keys. Draw rebuilds the whole canvas whenever a series is toggled, the plot resizes or
 * the control loads. A collapsed expander builds a table of exact values the first time it
 * expands.
 */
using ObbeLio.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Win = Windows;

namespace ObbeLio.Windows.Controls;

internal sealed class CommandChartView : StackPanel
{
    private readonly CommandChart chart; private readonly Action<CommandPoint> drill;
    private readonly Canvas plot = new() { Height = 215, HorizontalAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// Holds the keys of the series Draw should plot; every series starts enabled.
    /// </summary>
    private readonly TextBlock hover = UI.Muted("Select or point to a value to inspect it."); private readonly HashSet<string> enabled = new();
    private static SolidColorBrush Accent => UI.Brush("ChartPrimaryBrush");
    private static SolidColorBrush Secondary => UI.Brush("ChartSecondaryBrush");
    public CommandChartView(CommandChart chart, Action<CommandPoint> drill)
    {
        this.chart = chart; this.drill = drill; Spacing = 10;
        Children.Add(UI.Text(chart.Title, 15, true));
        StackPanel legend = new() { Orientation = Orientation.Horizontal, Spacing = 16 };
        foreach (CommandSeries series in chart.Series)
        {
            enabled.Add(series.Key);
            // Bar charts get no legend checkboxes, and Bars only shows the first series.
            if (chart.Kind == "bar") continue;
            CheckBox check = new() { Content = series.Label + (series.Style == "dashed" ? " · dashed" : " · solid"), IsChecked = true, FontSize = 11 };
            check.Checked += (_, _) => { enabled.Add(series.Key); Draw(); };
            check.Unchecked += (_, _) => { enabled.Remove(series.Key); Draw(); };
            legend.Children.Add(check);
        }
        if (legend.Children.Count > 0) Children.Add(legend);
        if (chart.Kind == "bar") Bars();
        else { Children.Add(plot); Children.Add(hover); plot.SizeChanged += (_, _) => Draw(); Loaded += (_, _) => Draw(); }
        Expander values = new Expander { Header = "Definition & exact values", HorizontalAlignment = HorizontalAlignment.Stretch };
        bool populated = false;
        values.Expanding += (_, _) =>
        {
            // The flag keeps the table from being rebuilt on later expansions.
            if (populated) return; populated = true;
            var rows = chart.Series.SelectMany(series => series.Points.Select(p => new[] { series.Label, p.From is null ? p.Label : p.From + " – " + p.To, CommandNumbers.Format(p.Value, chart.Unit, chart.Currency) }));
            values.Content = UI.Stack(UI.Muted(chart.Definition), new RecordTable(["Series", "Period", "Value"], rows));
        };
        Children.Add(values);
    }
    private void Bars()
    {
        // The maximum is at least 1 so all-zero or negative data still gives a valid range;
        // negative numbers are drawn as empty bars.
        var points = chart.Series.FirstOrDefault()?.Points ?? Array.Empty<CommandPoint>(); double max = Math.Max(1, points.Select(p => p.Number).DefaultIfEmpty(0).Max());
        foreach (CommandPoint p in points)
        {
            ProgressBar bar = new(); bar.Minimum = 0; bar.Maximum = max; bar.Value = Math.Max(0, p.Number); bar.Height = 6; bar.Foreground = Accent; bar.HorizontalAlignment = HorizontalAlignment.Stretch;
            TextBlock label = UI.Text(p.Label, 12, false); label.MaxLines = 1; label.TextTrimming = TextTrimming.CharacterEllipsis;
            Grid row = UI.Columns((label, 1.2), (bar, 1), (UI.Text(CommandNumbers.Format(p.Value, chart.Unit, chart.Currency), 12, true), 1));
            row.VerticalAlignment = VerticalAlignment.Center;
            Button interactive = new() { Content = row, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(0, 8, 0, 8), Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), BorderThickness = new Thickness(0) };
            interactive.Click += (_, _) => drill(p);
            Children.Add(interactive);
        }
    }
    private void Draw()
    {
        // Each call redraws from scratch; below 80 pixels wide the plot is left empty.
        plot.Children.Clear(); double width = plot.ActualWidth; if (width < 80) return;
        List<CommandSeries> series = chart.Series.Where(s => enabled.Contains(s.Key)).ToList();
        double[] values = series.SelectMany(s => s.Points).Select(p => p.Number).ToArray();
        // The scale always includes zero: values 20 to 80 give min 0, max 80, span 80. With every
        // series unchecked, the defaults give max 1, min 0, so span is never zero.
        double max = Math.Max(1, values.DefaultIfEmpty().Max()), min = Math.Min(0, values.DefaultIfEmpty().Min()), span = max - min;
        // The 68-pixel left margin leaves room for the axis value labels; the drawing area is 155
        // pixels tall starting at y 12.
        double left = 68, right = width - 16, top = 12, height = 155;
        // Four grid lines at thirds of the height, labelled downward from max: max 90, min 0 gives
        // 90, 60, 30, 0 at y 12, about 63.7, about 115.3 and 167.
        for (int step = 0; step <= 3; step++) { double y = top + step * height / 3; var rule = new Line{ X1=left, X2=width-10, Y1=y, Y2=y, Stroke=UI.Brush("EdgeBrush"), StrokeThickness=1}; plot.Children.Add(rule); var label = UI.Muted((max - step * span / 3).ToString("N0")); UI.ApplyText(label,10,false); Canvas.SetTop(label,y-7); plot.Children.Add(label); }
        foreach (CommandSeries s in series)
        {
            var line = new Polyline { Stroke = s.Style == "dashed" ? Secondary : Accent, StrokeThickness = 2.5 }; if (s.Style == "dashed") line.StrokeDashArray = new DoubleCollection { 5, 4 };
            // Points are spread evenly between left and right, and a single point is centred; y
            // maps max to top and min to top plus height. At width 400, five points sit 79 pixels
            // apart starting at x 68.
            for (int i=0;i<s.Points.Count;i++) { var p=s.Points[i]; double x=left+(s.Points.Count==1?(right-left)/2:i*(right-left)/(s.Points.Count-1)); double y=top+(max-p.Number)/span*height; line.Points.Add(new Win.Foundation.Point(x,y)); }
            plot.Children.Add(line);
            // Each marker is an 18-pixel transparent button centred on its point for a larger hit
            // target. One description feeds its automation name, tooltip and hover text. Only the
            // first enabled series gets axis labels, at its first, middle and last points.
            for(int i=0;i<s.Points.Count;i++){CommandPoint p=s.Points[i]; double x=left+(s.Points.Count==1?(right-left)/2:i*(right-left)/(s.Points.Count-1)); double y=top+(max-p.Number)/span*height; string description=$"{s.Label} · {p.From ?? p.Label}{(p.To!=null && p.To!=p.From?" – "+p.To:"")} · {CommandNumbers.Format(p.Value,chart.Unit,chart.Currency)}"; Button marker=new(){Width=18,Height=18,Padding=new Thickness(0),BorderThickness=new Thickness(0),Background=new SolidColorBrush(Microsoft.UI.Colors.Transparent),Content=new Ellipse{Width=6,Height=6,Fill=s.Style=="dashed"?Secondary:Accent}}; AutomationProperties.SetName(marker,description); ToolTipService.SetToolTip(marker,description); marker.PointerEntered += (_,_)=>hover.Text=description; marker.GotFocus += (_,_)=>hover.Text=description; marker.Click += (_,_)=>drill(p); Canvas.SetLeft(marker,x-9); Canvas.SetTop(marker,y-9); plot.Children.Add(marker); if(s==series[0] && (i==0 || i==s.Points.Count/2 || i==s.Points.Count-1)){var axisLabel=UI.Muted(p.Label); UI.ApplyText(axisLabel,10,false); Canvas.SetLeft(axisLabel,Math.Clamp(x-16,0,width-55)); Canvas.SetTop(axisLabel,185); plot.Children.Add(axisLabel);}}
        }
    }
}
