/*
 * Four immutable positional records each hold one flat row of document, bank, journal or payroll
 * data, keyed by a long Id, with dates as strings and money as decimal.
 */
namespace ObbeLio.Core;

/// <summary>
/// Currency is the only optional parameter across these records and becomes "ZMW" when a caller
/// leaves it out.
/// </summary>
public sealed record DocumentRow(long Id, string Reference, string Contact, string Type, string Date, decimal Amount, string Status, string Currency = "ZMW");
public sealed record BankRow(long Id, string Date, string Description, string Reference, decimal Amount, string Status);
public sealed record JournalRow(long Id, string Reference, string Description, string Date, string Status, decimal Debit, decimal Credit);
public sealed record PayrollRow(long Id, string Period, string Stage, string Status, int Employees, decimal Gross, decimal Deductions, decimal EmployerContributions, decimal Net, string PaymentStatus);
