/*
 * Records describing retail payment requests, sale rows, sale lines and payments.
 * RetailCollection.Verify checks a returned payment request against the operation and amount the
 * caller expects, and throws InvalidDataException on any mismatch.
 */
using System.IO;

namespace ObbeLio.Core;

public sealed record RetailCollection(
    Guid Operation,
    string IntentId,
    string Status,
    decimal Amount,
    string Currency,
    string? CheckoutUrl,
    string? QrDataUri,
    bool Unconfirmed,
    RetailSaleReceipt? Sale,
    IReadOnlyList<RetailCollectionItem>? Items = null)
{
    /// <summary>
    /// A null Sale skips the receipt check, and a null or empty Items list skips the line check.
    /// </summary>
    public void Verify(Guid operation, decimal expected)
    {
        if (Operation != operation || Amount != expected || Amount <= 0 || Currency != "ZMW" ||
            Status is not ("creating" or "pending" or "paid" or "consumed" or "failed"))
            throw new InvalidDataException("The server returned a different payment request.");
        // A receipt must show zero change, so one that records any change is rejected.
        if (Sale is not null && (Sale.Id <= 0 || Sale.Total != expected || Sale.Change != 0))
            throw new InvalidDataException("The server returned a different sale receipt.");
        // For example, an expected total of 30 passes with line totals of 10 and 20, but fails
        // with a single line of 25.
        if (Items is { Count: > 0 } && (Items.Sum(x => x.Total) != expected || Items.Any(x => x.ProductId <= 0 || x.Quantity <= 0 || x.Total < 0)))
            throw new InvalidDataException("The payment lines do not match this sale.");
    }
}

public sealed record RetailSaleRow(
    long Id,
    string Reference,
    string? CompletedAt,
    decimal Total,
    string Currency,
    string Status,
    string? Customer);

public sealed record RetailSaleItem(long Id, long ProductId, string Name, string? Sku, decimal Quantity,
    decimal QuantityRefunded, decimal UnitPrice, decimal Discount, decimal Tax, decimal Total);

public sealed record RetailSalePayment(string Method, decimal Amount, decimal? Tendered, decimal Change,
    string? Reference, string Status);
