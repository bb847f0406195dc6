namespace ObbeLio.Core;

/// <summary>
/// A single line on a payslip. For earnings it carries the declared rate ("2.5 × 2,065 =
/// 5,162"); for a labelled total it carries only the amount.
/// </summary>
public sealed record PayslipLine(string Label, string Value, string? Detail);
