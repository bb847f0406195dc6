/*
 * Immutable row for one transfer, holding its amount, fee limit, status, requester and approver.
 */
namespace ObbeLio.Core;

public sealed record TransferRow(
    long Id,
    string Reference,
    string Type,
    string Destination,
    decimal Amount,
    decimal FeeLimit,
    string Status,
    string RequestedBy,
    string ApprovedBy);
