/*
 * Parses form input into scaled integers and turns stored JSON policy values back into display
 * text. Number and Display use matching scales: two decimal places map to hundredths and three to
 * thousandths. Minute and Clock convert between "HH:mm" text and minutes since midnight. The form
 * record carries a policy term's title, category, optional employee, pack version, effective date,
 * history, active version, fields, a manage flag and lookups.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ObbeLio.Core;

public sealed record PolicyTermForm(string Title, string Category, long? EmployeeId, long PackVersionId, string EffectiveDate,
    PolicyTermHistory History, int? ActiveVersion, IReadOnlyList<PolicyTermField> Fields, bool CanManage, PolicyTermLookups Lookups);

public static class PolicyTermValues
{
    /// <summary>
    /// Checks the trimmed text against a pattern limited to the given number of decimals, then
    /// scales it to an integer. For example, "12.5" with scale 2 becomes 12.5 × 100 = 1250, and
    /// "-3" with scale 0 becomes -3.
    /// </summary>
    public static long Number(string text, int scale)
    {
        // With scale 0 the pattern rejects any decimal point, so "1.0" fails.
        var pattern = scale == 0 ? "^-?[0-9]+$" : "^-?[0-9]+(?:\\.[0-9]{1," + scale + "})?$";
        if (!Regex.IsMatch(text.Trim(), pattern) || !decimal.TryParse(text.Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value))
            throw new ArgumentException("Enter a valid number with at most " + scale + " decimal places.");
        var factor = scale == 3 ? 1000m : scale == 2 ? 100m : 1m;
        return (long)(value * factor);
    }

    /// <summary>
    /// Only integer JSON numbers take the three numeric branches, and the unit type picks the
    /// divisor. For example, money_minor 1999 gives "19.99" and units_milli 1500 gives "1.5". Other
    /// numbers, such as fractional ones, fall through to the type labels below.
    /// </summary>
    public static string Display(JsonElement value, string type)
    {
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var integer) && type is "money_minor" or "rate_basis_points")
            return (integer / 100.0m).ToString("0.00", CultureInfo.InvariantCulture);
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out integer) && type == "units_milli")
            return (integer / 1000.0m).ToString("0.###", CultureInfo.InvariantCulture);
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out integer))
            return integer.ToString(CultureInfo.InvariantCulture);
        if (value.ValueKind == JsonValueKind.String) return value.GetString() ?? "";
        if (value.ValueKind is JsonValueKind.True or JsonValueKind.False) return value.GetBoolean() ? "Yes" : "No";
        if (type == "deadline_schedule")
            return value.ValueKind != JsonValueKind.Array ? "Deadline schedule" : value.GetArrayLength() + " reviewed deadlines";
        if (type == "public_holiday_calendar")
        {
            // A calendar object needs "days", "from" and "until". The first is checked here, and
            // the other two are read without a check.
            if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty("days", out var days))
                return "Public-holiday calendar";
            return days.GetArrayLength() + " public holidays · " + value.GetProperty("from").GetString() + " to " + value.GetProperty("until").GetString();
        }
        if (type == "weekly_schedule") return "Weekly work schedule";
        if (type == "salary_component_map")
            return value.ValueKind != JsonValueKind.Array ? "Component mappings" : value.GetArrayLength() + " component mappings";
        if (type == "tax_bands")
            return value.ValueKind != JsonValueKind.Array ? "Tax bands" : value.GetArrayLength() + " tax bands";
        if (type is "occupational_pension_schemes" or "occupational_pension_memberships")
            return value.ValueKind != JsonValueKind.Array ? "Pension terms" : value.GetArrayLength() + " pension entries";
        return "Not configured";
    }

    /// <summary>
    /// "08:30" gives 8 × 60 + 30 = 510, and "24:00" is the only accepted time past 23:59, giving
    /// 1440.
    /// </summary>
    public static int Minute(string value)
    {
        if (!Regex.IsMatch(value, @"^(?:[01][0-9]|2[0-3]):[0-5][0-9]$|^24:00$")) throw new ArgumentException("Enter work times as HH:mm, up to 24:00.");
        return int.Parse(value[..2], CultureInfo.InvariantCulture) * 60 + int.Parse(value[3..], CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reverses Minute, so 510 gives "08:30" and 1440 gives "24:00".
    /// </summary>
    public static string Clock(int value) => $"{value / 60:00}:{value % 60:00}";
}
