/*
 * Declares immutable positional records for fundings, batch summaries, slips and withdrawals; they
 * carry data only, with no behavior.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
namespace ObbeLio.Core;

public sealed record DalnomexFunding(long Id, string Reference, decimal Amount, string State, string CreatedAt);

public sealed record DalnomexBatchSummary(long Id, string Reference, string CreatedAt);
public sealed record DalnomexSlip(long Id, string Name, string Period, decimal Net);

/// <summary>
/// Record equality compares every positional field, so two withdrawals that differ only in Revision
/// or SnapshotHash are not equal.
/// </summary>
public sealed record DalnomexWithdrawal(long Id, string Reference, string State, int Revision, string SnapshotHash, decimal Net, decimal Fee, decimal Total, string Destination, string AccountName, bool CanApprove);
