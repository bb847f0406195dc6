namespace ObbeLio.Core;

/// <summary>
/// CalculationProfile defaults to null when no profile is supplied; Effective is the date from which
/// that profile applies.
/// </summary>
public sealed record PayrollWorkspace(
    string Period,
    string Currency,
    PayrollPermissions Permissions,
    int TotalEmployees,
    int ReadyEmployees,
    int ReadyToPrepare,
    decimal SalaryEstimate,
    int PayslipCount,
    int PaidCount,
    decimal GrossPay,
    decimal NetPay,
    IReadOnlyList<SalaryEmployee> Employees,
    IReadOnlyList<WorkspacePayslip> Payslips,
    int Page,
    int Pages,
    string RunRevision,
    IReadOnlyList<long> EligibleEmployeeIds,
    PayrollCalculationProfile? CalculationProfile = null,
    string? Effective = null);

/// <summary>
/// A month's payroll run; Reference is null until payslips are prepared for the month.
/// </summary>
public sealed record PayrollRun(
    string Period,
    string? Reference,
    string? Status,
    string? Revision,
    string? PaidOn,
    IReadOnlyList<long> PayslipIds,
    bool Locked);

/// <summary>
/// PackVersionId and ProfileId are nullable, so a profile can have neither set.
/// </summary>
public sealed record PayrollCalculationProfile(
    string Mode,
    long? PackVersionId,
    long? ProfileId,
    string Digest,
    string? Message = null);

public sealed record PayrollPack(
    long Id,
    string Name,
    string Version,
    string EffectiveFrom,
    string? EffectiveUntil,
    string Digest)
{
    /// <summary>
    /// Produces the display label, name and version joined by a middle dot, e.g. "Standard · 2.1";
    /// the dates and digest are left out, so two packs can show the same label.
    /// </summary>
    public override string ToString() => $"{Name} · {Version}";
}
