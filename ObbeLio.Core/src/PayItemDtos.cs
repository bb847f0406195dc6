/*
 * Records that carry JSON pay-item data for a pay period: a page of rows, item codes, separations,
 * kinds, overtime choices and intervals. Snake_case JSON names are mapped onto properties through
 * JsonPropertyName, and the ToString overrides give each record its display text.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ObbeLio.Core;

/// One page of pay items within a pay period.
public sealed record PayItemIndex(
    string? Period,
    int Page,
    int Pages,
    int Total,
    bool CanPrepare,
    bool CanReview,
    IReadOnlyList<PayItemRow> Items);

public sealed record PayItemCode(
    string? Code,
    string? Name,
    IReadOnlyList<string>? Kinds,
    [property: JsonPropertyName("amount_mode")] string? AmountMode,
    [property: JsonPropertyName("commission_basis")] string? CommissionBasis,
    [property: JsonPropertyName("commission_strategy")] string? CommissionStrategy,
    [property: JsonPropertyName("acting_basis")] string? ActingBasis)
{
    /// <summary>
    /// The null-forgiving operator only silences the compiler, so a null Name makes ToString return
    /// null.
    /// </summary>
    public override string ToString() => Name!;
}

/// A separation entry — id, name and its service dates.
public sealed record PayItemSeparation(
    long Id,
    string? Name,
    [property: JsonPropertyName("service_from")] string? ServiceFrom,
    [property: JsonPropertyName("service_until")] string? ServiceUntil,
    [property: JsonPropertyName("last_working_date")] string? LastWorkingDate)
{
    public override string ToString() => Name!;
}

/// A kind string with a humane display name.
public sealed record PayItemKind(string Key)
{
    /// <summary>
    /// The text comes from PensionTermControls.Label applied to Key, and Label returns the same
    /// string.
    /// </summary>
    public override string ToString() => PensionTermControls.Label(Key);
    public string Label => ToString();

    /// <summary>
    /// Exact, case-sensitive matching, so "Gratuity" is not terminal.
    /// </summary>
    public static bool Terminal(string key) =>
        key == "gratuity" || key == "severance" || key == "notice_pay" || key == "leave_payout";
}

public sealed record OvertimeRequestChoice(
    long Id,
    string Date,
    int Minutes,
    [property: JsonPropertyName("amount_minor")] long AmountMinor)
{
    /// <summary>
    /// AmountMinor is divided by 100m in decimal, so 1250 becomes 12.50 before Money.Format.
    /// </summary>
    public override string ToString() =>
        $"{Date} · {Minutes} min · {Money.Format(AmountMinor / 100m)}";
}

/// <summary>
/// AttendanceId may be omitted and then defaults to null.
/// </summary>
public sealed record OvertimeInterval(
    string From,
    string Until,
    [property: JsonPropertyName("attendance_id")] long? AttendanceId = null);
