/*
 * Defines records for periods, options and filters, and builds the URL query string for a
 * CommandFilter. Query keeps only non-empty values, escapes each key and value, and joins the
 * pairs with ampersands.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObbeLio.Core;

public sealed record CommandPeriod(string Key, string Label, string From, string To, string PreviousFrom, string PreviousTo, string Comparison, string Grain, string Timezone);
public sealed record CommandOption(string Value, string Label);
/// <summary>
/// Period defaults to "30d". Any other field left null is omitted from the query.
/// </summary>
public sealed record CommandFilter(string Period = "30d", string? From = null, string? To = null, long? BranchId = null, string? Currency = null, string? Grain = null, string? Segment = null)
{
    public string Query(int? page = null)
    {
        // From and To are sent only when Period is "custom". The numbers use the invariant
        // culture, so branch_id and page never carry locale-specific formatting.
        var values = new Dictionary<string, string?> { ["period"] = Period, ["from"] = Period == "custom" ? From : null, ["to"] = Period == "custom" ? To : null, ["branch_id"] = BranchId?.ToString(CultureInfo.InvariantCulture), ["currency"] = Currency, ["grain"] = Grain, ["segment"] = Segment, ["page"] = page?.ToString(CultureInfo.InvariantCulture) };
        // Null and empty values are dropped, so a default filter with no page gives just
        // "period=30d".
        return string.Join("&", values.Where(x => !string.IsNullOrEmpty(x.Value)).Select(x => Uri.EscapeDataString(x.Key) + "=" + Uri.EscapeDataString(x.Value!)));
    }
}
