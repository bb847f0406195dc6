/*
 * Immutable records that carry pay-item data: option lists with optional extras, a calculated
 * amount with its JSON evidence and classification, a review pairing JSON input with that
 * calculation and a revision string, and an item's detail with its history.
 */
namespace ObbeLio.Core;

public sealed record AttendanceOvertimeChoice(
    long Id,
    string From,
    string Until,
    IReadOnlyList<OvertimeInterval> Intervals)
{
    /// <summary>
    /// Every 'T' in From and Until becomes a space, so each value reads with a space where the T
    /// was, joined as "From to Until".
    /// </summary>
    public override string ToString()
        => $"{From.Replace('T', ' ')} to {Until.Replace('T', ' ')}";
}

/// <summary>
/// Only People, Packs, Positions and Codes must be given; every later parameter defaults to null.
/// </summary>
public sealed record PayItemOptions(
    IReadOnlyList<LeaveChoice> People,
    IReadOnlyList<LeaveChoice> Packs,
    IReadOnlyList<LeaveChoice> Positions,
    IReadOnlyList<PayItemCode> Codes,
    long? ActivePackId = null,
    string? ProfileMode = null,
    IReadOnlyList<PayItemSeparation>? Separations = null,
    IReadOnlyList<LeaveChoice>? LeaveAccounts = null,
    IReadOnlyList<OvertimeRequestChoice>? OvertimeRequests = null,
    IReadOnlyList<AttendanceOvertimeChoice>? AttendanceChoices = null,
    IReadOnlyList<AttendanceOvertimeChoice>? NightAttendanceChoices = null);

/// <summary>
/// AmountMinor is a whole number of minor units, so no fractional amounts occur.
/// </summary>
public sealed record PayItemCalculation(
    string Kind,
    string Code,
    long AmountMinor,
    System.Text.Json.JsonElement Evidence,
    System.Text.Json.JsonElement Classification);

public sealed record PayItemReview(
    System.Text.Json.JsonElement Input,
    PayItemCalculation Calculation,
    string ReviewRevision);

public sealed record PayItemDetail(
    System.Text.Json.JsonElement Item,
    IReadOnlyList<System.Text.Json.JsonElement> History,
    bool Claimed);

/// <summary>
/// The latest booking of the training code: its period (null when it has none), its type, the
/// receipts it booked and the qualifying and monthly figures it applied.
/// </summary>
public sealed record TrainingOccurrence(
    string? Period,
    string Kind,
    IReadOnlyList<PayItemReceipt> Evidence,
    string AppliedQualifying = "",
    string AppliedMonthly = "");
