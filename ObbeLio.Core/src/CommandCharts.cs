/*
 * Records that carry dashboard metrics and chart series as raw strings, with computed properties
 * that parse those values through CommandNumbers and format them with unit and currency.
 */
using System.Text.Json.Serialization;

namespace ObbeLio.Core;

public sealed record CommandMetric(string Key, string Label, string Value, string? Previous, double? ChangePercent, string ComparisonState, string Unit, string? Currency, string Definition, string Drilldown, string Preference)
{
    public decimal Number => CommandNumbers.Parse(Value);
    public string Display => CommandNumbers.Format(Value, Unit, Currency);
    /// <summary>
    /// With no ChangePercent, ComparisonState chooses a fixed label. Otherwise the arrow follows
    /// the sign and the percent shows at most one decimal, so -12.34 gives "↓ 12.3% · previous …".
    /// A null Previous is formatted as "0".
    /// </summary>
    public string Change => ChangePercent is null ? ComparisonState switch { "new_activity" => "New activity · previous period 0", "no_change" => "No change · previous period 0", _ => "Current snapshot" } : $"{(ChangePercent > 0 ? "↑" : ChangePercent < 0 ? "↓" : "→")} {Math.Abs(ChangePercent.Value):0.#}% · previous {CommandNumbers.Format(Previous ?? "0", Unit, Currency)}";
}
/// <summary>
/// Number turns the parsed decimal into a double.
/// </summary>
public sealed record CommandPoint(string Key, string Label, string Value, string? From = null, string? To = null) { public double Number => (double)CommandNumbers.Parse(Value); }
public sealed record CommandSeries(string Key, string Label, string Style, IReadOnlyList<CommandPoint> Points);
public sealed record CommandChart(string Key, string Title, string Kind, string? Currency, string Unit, IReadOnlyList<CommandSeries> Series, string Definition, string Drilldown);
