/*
 * Positional records that carry a policy health report: issues, the employees they concern, and a
 * paged summary with company-wide checks. They hold data only and contain no logic.
 */
namespace ObbeLio.Core;

public sealed record PolicyHealthIssue(
    string Code,
    string Message,
    string Action,
    string Severity,
    string Key,
    string Category,
    long? CoverageEmployeeId);

/// <summary>
/// Record equality compares the Issues list by reference, so two employees with matching but
/// separate issue lists are not equal.
/// </summary>
public sealed record PolicyHealthEmployee(
    long Id,
    string Name,
    IReadOnlyList<PolicyHealthIssue> Issues,
    int ReviewCount,
    string Status);

public sealed record PolicyHealth(
    string Period,
    string EffectiveDate,
    string Scope,
    PayrollCalculationProfile Profile,
    int Page,
    int Pages,
    int Total,
    int Checked,
    int EmployeesNeedingReview,
    IReadOnlyList<PolicyHealthIssue> CompanyChecks,
    IReadOnlyList<PolicyHealthEmployee> Employees,
    bool CanManage,
    string CheckedAt);
