/*
 * Column, saved-state and row types for a table view. TableColumn holds a width and visibility and
 * raises change notices for the derived Width and Visibility, so bound layouts follow.
 * TableViewState captures the filter, sort, selection and per-column settings keyed by string.
 * TableRecord pairs cell text with a shared layout.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;

namespace ObbeLio.Windows.Controls;

public sealed class TableColumn(string label, double width) : INotifyPropertyChanged
{
    private double pixels = width;
    private bool visible = true;

    public string Label { get; } = label;

    public double Pixels
    {
        get => pixels;
        // Widths are clamped to 80 through 700, so 50 becomes 80 and 900 becomes 700. Width is
        // notified too because it derives from Pixels.
        set { value = Math.Clamp(value, 80d, 700d); pixels = value; Changed(); Changed(nameof(Width)); }
    }

    public bool Visible
    {
        get => visible;
        set { visible = value; Changed(); Changed(nameof(Width)); Changed(nameof(Visibility)); }
    }

    public Visibility Visibility => Visible ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// A hidden column gets zero width but keeps Pixels, so showing it again restores its earlier
    /// width.
    /// </summary>
    public GridLength Width => new(Visible ? Pixels : 0);

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public sealed record TableViewState(
    string Filter,
    int Sort,
    bool Ascending,
    IReadOnlyList<string> Selected,
    IReadOnlyList<(string Key, double Width, bool Visible)> Columns);

public sealed record TableLayout(IReadOnlyList<TableColumn> Columns);

public sealed record TableRecord(string Key, IReadOnlyList<string> Cells, TableLayout Layout, object? Source = null)
{
    /// <summary>
    /// Joins up to three non-blank cells. For example, cells "A", "", "B", "C", "D" give "A · B ·
    /// C".
    /// </summary>
    public override string ToString() => string.Join(" · ", Cells.Where(c => !string.IsNullOrWhiteSpace(c)).Take(3));
}
