namespace ObbeLio.Core;

/// <summary>A correction's state, journal, and — when one side is paid — its settlement.</summary>
public sealed record CorrectionDetail(
    long Id, long PayslipId, string Employee, string Period, string Status, string Reason,
    string Revision, string CreatedAt, bool CanApprove, bool CanCancel, string? DecisionReason,
    string? DecisionAt, long? SupersedesId, string Direction,
    IReadOnlyList<CorrectionMetric> Metrics, IReadOnlyList<PayslipLine> Statutory,
    IReadOnlyList<CorrectionDependent> Dependents, CorrectionSettlement? Settlement = null);

/// <summary>An active bank account, for landing a correction's cash settlement.</summary>
public sealed record CorrectionBankAccount(long Id, string Name)
{
    /// <summary>
    /// Lists and pickers that show an item through ToString display the account by its Name rather
    /// than the record's generated text with every field. Two accounts with the same Name look
    /// identical there, so Id is what tells them apart.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>One posting in a correction's settlement ledger, with what may be undone.</summary>
public sealed record CorrectionCashEntry(
    long Id, long CorrectionId, string Kind, string Amount, long AmountMinor, string Status,
    string? PaidOn, long? CashPayslipId, long? BankTransactionId, string? Reference,
    string CreatedAt, bool CanCancel, bool CanReverse, bool PaymentHeld);
