/*
 * Declares immutable positional records for correction settlement state and payroll scenario
 * comparisons and listings; they hold no logic, so some amounts appear both as preformatted
 * strings and as long values.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace ObbeLio.Core;

/// <summary>
/// History paging defaults to page 1 of 1 with a count of 0 when callers omit it.
/// </summary>
public sealed record CorrectionSettlement(long OriginalPayslipId, long? CorrectionId, string Revision,
    string Outstanding, long OutstandingMinor, string Settled, string Direction, int PendingPayments,
    bool CanPreparePayment, bool CanRecordRecovery, IReadOnlyList<CorrectionBankAccount> Accounts,
    IReadOnlyList<CorrectionCashEntry> History, int HistoryPage = 1, int HistoryPages = 1, int HistoryCount = 0);

public sealed record PayrollScenarioSalary(long GrossMinor, long BasicMinor);

public sealed record PayrollScenarioMetric(string Label, string Baseline, string Comparison, string Difference);

public sealed record PayrollScenarioRow(long Id, long EmployeeId, string Employee, string CreatedAt);

public sealed record PayrollScenarioList(string Period, int Page, int Pages, int Count,
    IReadOnlyList<PayrollScenarioRow> Items);
