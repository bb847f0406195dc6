/*
 * Holds one catalogue product as an immutable record of init-only properties, with text and list
 * properties defaulting to empty rather than null, Type defaulting to "goods", and custom field
 * values kept as raw JSON elements.
 */
using System.Text.Json;

namespace ObbeLio.Core;

public sealed record CatalogueProduct
{
    public long Id { get; init; }
    public string Revision { get; init; } = "";
    public bool CanEdit { get; init; }
    public string Name { get; init; } = "";
    public string Type { get; init; } = "goods";
    public string? Sku { get; init; }
    public decimal Price { get; init; }
    public string? UnitId { get; init; }
    public string? CategoryId { get; init; }
    public string? SubCategoryId { get; init; }
    /// <summary>
    /// Record equality compares this list, Images and CustomFields by reference, so two products
    /// with equal contents but separate collections are not equal.
    /// </summary>
    public IReadOnlyList<string> Taxes { get; init; } = Array.Empty<string>();
    public string? HsnSacCode { get; init; }
    public string? Description { get; init; }
    public bool PurchaseInformation { get; init; }
    public decimal? PurchasePrice { get; init; }
    public bool AllowPurchase { get; init; }
    public bool TrackInventory { get; init; }
    public decimal? OpeningStock { get; init; }
    public bool InventoryEditable { get; init; }
    public bool OpeningStockEditable { get; init; }
    public bool Downloadable { get; init; }
    public bool HasDownload { get; init; }
    public string? DownloadName { get; init; }
    public IReadOnlyList<CatalogueImage> Images { get; init; } = Array.Empty<CatalogueImage>();
    /// <summary>
    /// Init-only fixes which dictionary is held, not its contents; entries can still be added or
    /// changed after construction.
    /// </summary>
    public Dictionary<string, JsonElement> CustomFields { get; init; } = new();
}
