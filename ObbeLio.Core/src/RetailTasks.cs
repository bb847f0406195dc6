using System.Text.Json.Serialization;

namespace ObbeLio.Core;

public sealed record RetailTaskRequest(
    string Kind,
    long ShiftId,
    Dictionary<string, object?> Values,
    long? SaleId = null)
{
    /// <summary>
    /// Excluded from JSON; a return is keyed by its sale, falling back to 0 when SaleId is null,
    /// and any other kind by its shift.
    /// </summary>
    [JsonIgnore]
    public long SubjectId => Kind == "return" ? SaleId ?? 0 : ShiftId;
}

public sealed record RetailTaskReceipt(
    long Id,
    string Kind,
    string Reference,
    string Message,
    long SubjectId,
    decimal? Total = null);

/// <summary>One returned sale line; Restock puts the returned quantity back into stock.</summary>
public sealed record RetailReturnLine(long SaleItemId, decimal Quantity, bool Restock = false);
