namespace ObbeLio.Core;

/// <summary>
/// A saved "what-if" payroll comparison: a salary input set run by the calculator, with the
/// baseline and comparison payslips captured so the operator can revisit them as the plan.
/// </summary>
public sealed record PayrollScenario(
    long Id,
    long EmployeeId,
    string Employee,
    string Period,
    string Reason,
    string CreatedAt,
    PayrollScenarioSalary Salary,
    IReadOnlyList<PayrollScenarioMetric> Metrics,
    IReadOnlyList<PayslipSection> BaselineSections,
    IReadOnlyList<PayslipSection> ComparisonSections);
