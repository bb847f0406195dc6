/*
 * Immutable records carry leave-account data: a paged account index with people and choice lists,
 * single postings, a balance on a date, and a reconciliation that pairs raw JSON with a revision
 * string.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace ObbeLio.Core;

public sealed record LeaveAccountIndex(bool CanManage, int Page, int Pages, int Total, IReadOnlyList<LeavePerson> People, IReadOnlyList<LeaveAccountRow> Accounts, IReadOnlyList<LeaveChoice> LeaveTypes, IReadOnlyList<LeaveChoice> Packs);
/// <summary>
/// CanReverse defaults to false, so a posting built without it is not marked reversible.
/// </summary>
public sealed record LeavePosting(long Id, string Kind, string Date, long UnitsMilli, string Source, string Reason, long? ReversalOf, bool CanReverse = false);
public sealed record LeaveBalanceView(string On, long BalanceUnitsMilli, long ScheduledBalanceUnitsMilli);
public sealed record LeaveReconciliation(string SourceRevision, JsonElement LegacyQuota, IReadOnlyList<JsonElement> ApprovedAbsences);
