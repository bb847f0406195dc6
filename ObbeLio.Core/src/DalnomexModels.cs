/*
 * Immutable positional records hold workspace, batch and payment data. Their equality is by value,
 * but list members compare by list reference, not by contents.
 */
using System.Collections.Generic;

namespace ObbeLio.Core;

/// <summary>
/// Salary and Retail each have a separate error string, so either one can report a failure on its
/// own.
/// </summary>
public sealed record DalnomexWorkspace(
    bool Approved,
    string ApprovalStatus,
    DalnomexPermissions Permissions,
    DalnomexBalance Salary,
    DalnomexBalance Retail,
    IReadOnlyList<DalnomexFunding> Funding,
    IReadOnlyList<DalnomexBatchSummary> Batches,
    IReadOnlyList<DalnomexWithdrawal> Withdrawals,
    IReadOnlyList<DalnomexSlip> Payslips,
    string SalaryError,
    string RetailError);

public sealed record DalnomexPaymentItem(
    long Id,
    string Name,
    decimal Net,
    decimal Fee,
    string Destination,
    string State);

/// <summary>
/// CanReserve defaults to false, so callers may leave it out; every other argument, CanApprove
/// included, must be passed.
/// </summary>
public sealed record DalnomexBatch(
    long Id,
    long RemoteId,
    string Reference,
    string State,
    int Revision,
    string SnapshotHash,
    decimal Net,
    decimal Fee,
    decimal Total,
    IReadOnlyList<DalnomexPaymentItem> Items,
    bool CanApprove,
    bool CanReserve = false);

public sealed record DalnomexReviewItem(string Name, decimal Net, decimal Fee, string Destination);
