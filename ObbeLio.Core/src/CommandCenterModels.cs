/*
 * Defines immutable records for command-center data, with sections grouping rows, alerts and other
 * lists and details carrying one page of rows with totals. CommandNumbers turns numeric strings
 * into decimals and display text.
 */
namespace ObbeLio.Core;

public sealed record CommandRow(
    long Id,
    string Title,
    string Detail,
    string Value,
    string At,
    string Resource,
    string WebPath);

public sealed record CommandAlert(
    string Key,
    string Label,
    int Count,
    string Severity,
    string Drilldown,
    bool Approval);

public sealed record CommandSection(
    string Key,
    string Title,
    string State,
    string AsOf,
    string Description,
    IReadOnlyList<CommandMetric> Metrics,
    IReadOnlyList<CommandChart> Charts,
    IReadOnlyList<CommandRow> Rows,
    IReadOnlyList<CommandAlert> Alerts,
    IReadOnlyList<CommandAction> Actions);

public sealed record CommandDetail(
    string Key,
    string Title,
    string ScopeLabel,
    string Basis,
    string Currency,
    IReadOnlyList<CommandRow> Rows,
    int Page,
    int PerPage,
    int Total,
    string AsOf);

public static class CommandNumbers
{
    /// <summary>
    /// Only a leading sign and a decimal point are accepted, so null, whitespace-padded, exponent
    /// or grouped input such as "1,234" yields 0 instead of throwing.
    /// </summary>
    public static decimal Parse(string? value) =>
        decimal.TryParse(value, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
            System.Globalization.CultureInfo.InvariantCulture, out var result)
            ? result : 0m;

    /// <summary>
    /// Unknown units fall back to whole numbers, so "12.6" shows as "13", while percent gives
    /// "12.34" as "12.3%". Money uses en-ZM grouping after the currency and a space.
    /// </summary>
    public static string Format(string? value, string unit, string currency) => unit switch
    {
        "money" => currency + " " + Parse(value).ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("en-ZM")),
        "percent" => Parse(value).ToString("N1", System.Globalization.CultureInfo.InvariantCulture) + "%",
        "quantity" => Parse(value).ToString("N3", System.Globalization.CultureInfo.InvariantCulture),
        _ => Parse(value).ToString("N0", System.Globalization.CultureInfo.InvariantCulture),
    };
}
