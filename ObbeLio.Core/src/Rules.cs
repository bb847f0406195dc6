/*
 * Holds one cash-rounding rule and immutable payroll records for policy reviews, loans, receipts
 * and audit rows; records compare by value.
 */
namespace ObbeLio.Core;
/// <summary>
/// For example, 2.345 becomes 2.35 and -2.345 becomes -2.35, where decimal.Round's default to-even
/// mode would give 2.34.
/// </summary>
public static class Rules
{
    /// <summary>An amount as cash is counted: to the ngwee, halves away from zero.</summary>
    public static decimal RoundCash(decimal amount) => decimal.Round(amount, 2, MidpointRounding.AwayFromZero);
}
public sealed record PayrollPolicyReview(string Period, IReadOnlyList<PayrollPolicyEmployee> Employees, PayrollPolicyTotals Totals, string ProfileDigest);
public sealed record EmployeeLoan(long Id, string Reference, long EmployeeId, string Employee, string Type, decimal Principal,
    decimal Instalment, decimal Remaining, decimal InPayroll, decimal Repaid, string State, string StartPeriod, string AgreementReference, int Revision);
public sealed record LoanList(IReadOnlyList<EmployeeLoan> Loans);
/// <summary>
/// Only Message is required, so a receipt built from it alone is neither confirmed nor cancelled
/// and carries no ids.
/// </summary>
public sealed record PayrollReceipt(string Message, bool Confirmed = false, bool Cancelled = false, long? CorrectionId = null,
    long? PayslipId = null, long? BankTransactionId = null);
public sealed record PayrollAuditRow(string Id, string Action, string Title, string Actor, string Record, string CreatedAt);
