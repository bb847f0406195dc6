/*
 * Immutable records carry leave-planning data: plan rows in a paged index that may also hold a
 * separately paged blackout list and department and branch lookups, and a review combining
 * requested days, issues and keyed capacity.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ObbeLio.Core;

public sealed record LeavePlanRow(
    long Id,
    long EmployeeId,
    string Employee,
    string FirstDate,
    string LastDate,
    string Status,
    int Revision,
    string Reason,
    long UnitsMilli,
    bool CanChange,
    LeavePlanInput Input
);

/// <summary>
/// Blackout and lookup members are optional, so a plain plan page needs only the first four values;
/// blackout paging then reads as one page with no entries.
/// </summary>
public sealed record LeavePlanIndex(
    int Page,
    int Pages,
    int Total,
    IReadOnlyList<LeavePlanRow> Plans,
    bool CanManageBlackouts = false,
    IReadOnlyList<LeaveBlackout>? Blackouts = default,
    LeavePlanningLookups? Lookups = default,
    int BlackoutsPage = 1,
    int BlackoutsPages = 1,
    int BlackoutsTotal = 0
);

public sealed record LeavePlanningIssue(string Code, string Message, string? Date = default);

public sealed record LeavePlannedDays(
    long UnitsMilli,
    long Minutes,
    IReadOnlyDictionary<string, JsonElement> Days
);

public sealed record LeavePlanCapacity(int MaximumAway, int? MinimumRemaining);

/// <summary>
/// Title, Impact and Destructive fall back to empty text and false when omitted.
/// </summary>
public sealed record LeavePlanReview(
    string Revision,
    LeavePlannedDays Requested,
    IReadOnlyList<LeavePlanningIssue> Issues,
    IReadOnlyDictionary<string, LeavePlanCapacity> Capacity,
    bool Eligible,
    string UpdatedAt,
    string Title = "",
    string Impact = "",
    bool Destructive = false
);

public sealed record LeaveBlackout(long Id, int Revision, string From, string Until, string Status, string Reason, bool CanManage);

public sealed record LeavePlanningLookupChoice(long Id, string Name)
{
    /// <summary>
    /// Replaces the generated record text, which lists every member, so formatting a choice yields
    /// just its name.
    /// </summary>
    public override string ToString() => Name;
}

public sealed record LeavePlanningLookups(
    IReadOnlyList<LeavePlanningLookupChoice> Departments,
    IReadOnlyList<LeavePlanningLookupChoice> Branches
);
