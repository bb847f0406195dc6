/*
 * Immutable records carry payroll profiles, the settings view that lists profile history and
 * packs, and per-employee policy results that wrap one set of totals.
 */
namespace ObbeLio.Core;

// Transport records for payroll profiles and policy results.
// Monetary amounts are whole minor units.
public sealed record PayrollProfile(
    long Id, string Mode, long? PackVersionId, string EffectiveFrom,
    string? EffectiveUntil, long? SupersedesId, string Digest,
    string Reason, long CreatedBy, string CreatedAt)
{
    /// <summary>
    /// The label is case-sensitive: any Mode other than exactly "policy" reads as existing payroll.
    /// </summary>
    public override string ToString() =>
        $"{EffectiveFrom} · {(Mode == "policy" ? "Policy payroll" : "Existing payroll")}";
}

public sealed record PayrollProfileSettings(
    IReadOnlyList<PayrollProfile> History, string Revision,
    string SourceRevision, IReadOnlyList<PayrollPack> Packs, bool CanManage);

/// <summary>
/// Every total is a long count of minor units, so no fractional amounts appear here.
/// </summary>
public sealed record PayrollPolicyTotals(
    long CashEarningsMinor, long EmployeeStatutoryMinor,
    long EmployerStatutoryMinor, long OtherDeductionsMinor,
    long NetPayMinor, long EmployerCostMinor);

public sealed record PayrollPolicyResult(PayrollPolicyTotals Totals);

public sealed record PayrollPolicyEmployee(
    long EmployeeId, string Revision, PayrollPolicyResult Result);
