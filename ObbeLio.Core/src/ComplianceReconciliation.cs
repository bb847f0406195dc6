/*
 * Records for reconciliation results, holding totals and their difference as strings; a history
 * holds a list of them with paging counts.
 */
namespace ObbeLio.Core;
public sealed record ComplianceReconciliationRecord(long Id, long EvidenceId, long? SupersedesId, string CreatedAt, string Reason, string Status, string Basis, IReadOnlyList<string> Components, string PayrollTotal, string AcknowledgedTotal, string Difference, int PayslipCount, string Digest);
/// <summary>
/// Page and Pages default to 1, and Count defaults to 0, when a caller omits them.
/// </summary>
public sealed record ComplianceReconciliationHistory(IReadOnlyList<ComplianceReconciliationRecord> Items, int Page = 1, int Pages = 1, int Count = 0);
