/*
 * Immutable records carrying leave data: one account's postings, balance and reconciliation with
 * paged history, and a paged list of leave requests with per-row permission flags.
 */
using System.Collections.Generic;

namespace ObbeLio.Core;

/// <summary>
/// When omitted, the trailing defaults give no manage permission and one history page with a total
/// of zero.
/// </summary>
public sealed record LeaveAccountDetail(
	long Id, long EmployeeId, long LeaveTypeId,
	string PolicyKey, int Revision, string HeadDigest,
	IReadOnlyList<LeavePosting> History, LeaveBalanceView Balance,
	bool Active, string AccruedUntil, string ErrorCode, string Error,
	long? AutomationActorId, LeaveReconciliation Reconciliation,
	bool CanManage = false,
	int HistoryPage = 1, int HistoryPages = 1, int HistoryTotal = 0);

public sealed record LeaveRequestRow(
	long Id, long EmployeeId, string Employee, string Type,
	string Date, string Duration, string Half, string Status,
	string Reason, string RejectReason, string Revision,
	bool CanApprove, bool CanCancel);

/// <summary>
/// Requests holds only the rows for Page, out of Pages pages and Total requests.
/// </summary>
public sealed record LeaveRequestIndex(
	int Page, int Pages, int Total,
	IReadOnlyList<LeaveRequestRow> Requests);
