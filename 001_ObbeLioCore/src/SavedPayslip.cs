namespace ObbeLio.Core;

/// <summary>
/// Money totals are kept as strings, not numbers. Accounts defaults to null, so callers that omit
/// it get no accounts.
/// </summary>
public sealed record SavedPayslip(long Id, string Employee, string EmployeeCode, string Period, string From, string To, string Currency, string Status, string Purpose, string PaidOn, string Gross, string Net, string Deductions, string Evidence, long? CalculationId, string? CalculationDigest, IReadOnlyList<PayslipSection> Sections, PayslipAccounts Accounts = null!, bool CanCorrect = false, long? OriginalPayslipId = null, long? CorrectionId = null);
