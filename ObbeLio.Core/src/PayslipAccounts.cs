namespace ObbeLio.Core;

/// <summary>
/// Where a payslip's accounting posting stands. <see cref="Label"/> is the full wording, read
/// by the payslip viewer; the kiosk draws a compact pill from <see cref="Status"/> instead
/// — colour rather than text, so it stays legible from across the counter.
/// </summary>
public sealed record PayslipAccounts(
    string Status,
    string Label,
    long? ExpenseId,
    bool CanRetry);
