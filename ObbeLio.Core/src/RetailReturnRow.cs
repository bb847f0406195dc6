namespace ObbeLio.Core;

/// <summary>Compact return projection embedded in a <see cref="RetailSaleDetail"/>.</summary>
/// <param name="Id">Return id.</param>
/// <param name="Reference">Return reference (e.g. B12-R12).</param>
/// <param name="Total">Refunded total (positive magnitude).</param>
/// <param name="Method">Refund method when present.</param>
/// <param name="PaymentReference">Refund tender reference when present.</param>
/// <param name="Status">Return status.</param>
/// <param name="Reason">Return reason when present.</param>
/// <param name="CompletedAt">Return completion time.</param>
public sealed record RetailReturnRow(
    long Id,
    string Reference,
    decimal Total,
    string Method,
    string PaymentReference,
    string Status,
    string Reason,
    string CompletedAt);
