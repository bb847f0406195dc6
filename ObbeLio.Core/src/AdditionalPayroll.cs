/*
 * Turns calculator results held as JSON into labelled rows for administrators, and defines the
 * records that carry pay item receipts, receipt pages and additional payroll reviews. Overtime and
 * night differential items become readable evidence rows. Additional payroll reviews become
 * statutory and net totals kept in minor units. A review is echoed back as a command object
 * carrying its revision and profile digest.
 */
namespace ObbeLio.Core;

using System.Net.Http.Json;
using System.Text.Json;

/// <summary>
/// AmountMinor is divided by 100m before formatting, so 12345 minor units shows as 123.45 without
/// losing cents to integer division.
/// </summary>
public sealed record PayItemReceipt(long Id, string Reference, string Invoice, string Date, long AmountMinor) { public override string ToString() => $"{Reference} · {Money.Format(AmountMinor / 100m)}"; }
public sealed record PayItemReceiptPage(int Page, int Pages, int Total, IReadOnlyList<PayItemReceipt> Receipts);

public sealed record AdditionalPayrollReview(long EmployeeId, string Period, bool Supplement, string Purpose, string Revision, JsonElement Result, string ProfileDigest);

public static class OvertimePayPresentation
{
    // Show the evidence an administrator must be able to defend without exposing the
    // statutory formulae, employment profiles or raw attendance used by the calculator.
    public static IReadOnlyList<KeyValuePair<string, string>> Rows(PayItemReview review) =>
        Rows(review.Calculation.Kind, review.Input, review.Calculation.Evidence);

    /// <summary>
    /// The item JSON must hold kind, input and calculation.evidence; GetProperty throws if any is
    /// absent.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<string, string>> Rows(PayItemDetail detail)
    {
        var kind = detail.Item.GetProperty("kind").GetString();
        var input = detail.Item.GetProperty("input");
        var evidence = detail.Item.GetProperty("calculation").GetProperty("evidence");
        return Rows(kind, input, evidence);
    }

    private static IReadOnlyList<KeyValuePair<string, string>> Rows(string? kind, JsonElement input, JsonElement evidence)
    {
        // A night differential is recognised from the evidence, not from kind, so such items get
        // rows even when kind is not overtime.
        var differential = evidence.TryGetProperty("time_kind", out var time) && time.GetString() == "night_differential";
        // Any other item kind yields an empty list rather than null.
        if (kind != "overtime" && !differential) return [];
        var rows = new List<KeyValuePair<string, string>>();
        // Each segment's from and until strings have T replaced by a space for display.
        foreach (var segment in input.GetProperty("time_segments").EnumerateArray()) rows.Add(new("Worked interval", $"{segment.GetProperty("from").GetString()!.Replace('T', ' ')} to {segment.GetProperty("until").GetString()!.Replace('T', ' ')}"));
        // Minutes are split with integer division, so 135 becomes "2h 15m"; month.Name is used
        // unchanged in the label.
        foreach (var month in evidence.GetProperty("monthly_minutes").EnumerateObject()) { var minutes = month.Value.GetInt64(); rows.Add(new((differential ? "Night work in " : "Overtime in ") + month.Name, $"{minutes / 60}h {minutes % 60}m")); }
        // Weekly qualification is optional; when present, each week must carry all four properties
        // read here.
        if (evidence.TryGetProperty("weekly_qualification", out var weekly)) foreach (var week in weekly.GetProperty("weeks").EnumerateArray()) rows.Add(new("Recorded week " + week.GetProperty("from").GetString(), $"{week.GetProperty("recorded_minutes").GetInt64()} min recorded · {week.GetProperty("threshold_minutes").GetInt64()} min threshold · {week.GetProperty("qualifying_minutes").GetInt64()} min overtime"));
        if (evidence.TryGetProperty("legacy_requests", out var legacy)) foreach (var request in legacy.EnumerateArray()) rows.Add(new("Replaces accepted request", $"{request.GetProperty("date").GetString()} · ZMW {request.GetProperty("amount").GetString()}"));
        // Only the count of clock entries is shown, never the entries themselves, and an empty
        // array adds no row.
        if (evidence.TryGetProperty("attendance_sources", out var sources) && sources.GetArrayLength() > 0) rows.Add(new("Recorded attendance", $"{sources.GetArrayLength()} clock entries"));
        return rows;
    }
}

public static class AdditionalPayrollPresentation
{
    public static IReadOnlyList<KeyValuePair<string, long>> Totals(AdditionalPayrollReview review)
    {
        var totals = review.Result.GetProperty("totals");
        var statutory = review.Result.GetProperty("statutory");
        // Values stay in minor units, and rows follow a fixed order: earnings, PAYE, NAPSA, NHIMA,
        // SDL, then the remaining totals.
        var rows = new List<KeyValuePair<string, long>> { new("Cash earnings", totals.GetProperty("cash_earnings_minor").GetInt64()), new("PAYE", statutory.GetProperty("paye").GetProperty("amount_minor").GetInt64()) };
        foreach (var (key, label) in new[] { ("napsa", "NAPSA"), ("nhima", "NHIMA") })
        {
            rows.Add(new(label + " employee", statutory.GetProperty(key).GetProperty("employee_minor").GetInt64()));
            rows.Add(new(label + " employer", statutory.GetProperty(key).GetProperty("employer_minor").GetInt64()));
        }
        rows.Add(new("SDL employer", statutory.GetProperty("sdl").GetProperty("employer_minor").GetInt64()));
        rows.AddRange(new[] { ("Other deductions", "other_deductions_minor"), ("Net pay", "net_pay_minor"), ("Employer cost", "employer_cost_minor") }.Select(p => new KeyValuePair<string, long>(p.Item1, totals.GetProperty(p.Item2).GetInt64())));
        return rows;
    }

    /// <summary>
    /// Property names are snake_case, and the revision and profile digest are copied from the
    /// review.
    /// </summary>
    public static object Command(AdditionalPayrollReview review) => new { employee_id = review.EmployeeId, period = review.Period, supplement = review.Supplement, revision = review.Revision, profile_digest = review.ProfileDigest };
}
