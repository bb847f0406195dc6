namespace ObbeLio.Core;

/// <summary>A titled group of payslip lines — an earnings block, the gross, or a total.</summary>
public sealed record PayslipSection(string Title, IReadOnlyList<PayslipLine> Rows);
