/*
 * Records for a review request, its computed result with net, fee, total and items, and a receipt.
 */
namespace ObbeLio.Core;

public sealed record DalnomexReview(
    string Action, string Quote, decimal Net, decimal Fee, decimal Total, IReadOnlyList<DalnomexReviewItem> Items);

public sealed record DalnomexReviewRequest(
    string Action,
    decimal? Amount = null,
    string? Network = null,
    string? Phone = null,
    string? AccountName = null,
    IReadOnlyList<long>? Slips = null,
    long? Id = null);

/// <summary>
/// Defaults describe an unconfirmed receipt with no id, still in the CHECKING state.
/// </summary>
public sealed record DalnomexReceipt(
    bool Confirmed, string? Action = null, string? Kind = null, long Id = 0, string? Reference = null,
    string State = "CHECKING", string Message = "Checking this request.");
