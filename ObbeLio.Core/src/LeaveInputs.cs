/*
 * Immutable positional records carry leave requests, reviews, year-end results and plans as plain
 * values. Dates, durations and revisions are passed as strings, and trailing defaulted parameters
 * let callers leave out revision or action.
 */
namespace ObbeLio.Core;

public sealed record LeaveRequestInput(
    long EmployeeId,
    long LeaveTypeId,
    string From,
    string Until,
    string Duration,
    string Reason,
    string? Revision = null,
    string Action = "request");

public sealed record LeaveRequestReview(
    string Revision,
    IReadOnlyList<string> Dates,
    string Duration,
    bool PolicyManaged);

/// <summary>
/// Revision is an int and ReviewRevision a string, so they are two separate values.
/// </summary>
public sealed record LeaveYearEndReview(
    long AccountId,
    int Revision,
    string On,
    long BalanceUnitsMilli,
    long CarryUnitsMilli,
    long ForfeitedUnitsMilli,
    string ExpiresOn,
    string ReviewRevision);

public sealed record LeavePlanInput(
    long EmployeeId,
    long LeaveTypeId,
    string From,
    string Until,
    string Duration,
    string Reason,
    string? ReviewRevision = null,
    long? PlanId = null,
    int? Revision = null,
    string Action = "save");
