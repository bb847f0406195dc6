/*
 * Declares three immutable positional records holding permission flags, per-employee salary data
 * and payslip data, each compared by value rather than by reference.
 */
namespace ObbeLio.Core;

public sealed record PayrollPermissions(
    bool ManageSalaries,
    bool Prepare,
    bool Review,
    bool Delete,
    bool Settings,
    bool Impersonated,
    bool Audit = false);

public sealed record SalaryEmployee(
    long Id,
    string Name,
    string Code,
    decimal Gross,
    decimal Basic,
    string State,
    bool Ready,
    bool EligibleForRun,
    bool PayslipExists,
    decimal EditGross,
    decimal EditBasic,
    bool CanEdit,
    string SalaryRevision);

/// <summary>
/// Purpose and Revision are optional, so a caller that omits them gets "Payroll" and null.
/// </summary>
public sealed record WorkspacePayslip(
    long Id,
    long EmployeeId,
    string Name,
    decimal Gross,
    decimal Net,
    decimal Deductions,
    string Status,
    string PaidOn,
    bool CanReview,
    bool CanRemove,
    string Purpose = "Payroll",
    string? Revision = null);
