/*
 * Immutable records for funding and withdrawal commands, each with an OperationId, plus the
 * reference, status and message a command returns.
 */
namespace ObbeLio.Core;
public sealed record FundingRequest(decimal Amount, string Network, string Phone, string AccountHolder, Guid OperationId);
public sealed record WithdrawalRequest(decimal Amount, decimal MaximumFee, string Network, string Phone, string AccountHolder, Guid OperationId);
public sealed record CommandResult(string Reference, string Status, string Message);
