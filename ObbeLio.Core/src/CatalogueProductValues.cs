using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObbeLio.Core;

/// <summary>
/// The user's entries for a create-or-edit catalogue product.
/// </summary>
public sealed record CatalogueProductValues
{
    /// <summary>
    /// Required plus a default: callers must still set Name, so the empty default only matters when
    /// the object is built without the initializer check, such as by deserialization.
    /// </summary>
    public required string Name { get; init; } = "";
    public string Type { get; init; } = "goods";
    public required string Sku { get; init; }
    public required decimal Price { get; init; }
    public string? UnitId { get; init; }
    public string? CategoryId { get; init; }
    public string? SubCategoryId { get; init; }
    public IReadOnlyList<string> Taxes { get; init; } = [];
    public string? HsnSacCode { get; init; }
    public string? Description { get; init; }

    /// <summary>True when the product is bought.</summary>
    public bool PurchaseInformation { get; init; }
    public decimal? PurchasePrice { get; init; }
    public bool AllowPurchase { get; init; }

    /// <summary>
    /// OpeningStock is read alongside this flag; the record itself never checks that the two agree.
    /// </summary>
    public bool TrackInventory { get; init; }
    public decimal? OpeningStock { get; init; }

    public bool Downloadable { get; init; }
    public string? DownloadUpload { get; init; }

    public IReadOnlyList<string> ImageUploads { get; init; } = [];

    /// <summary>On edit, the existing image attachments to drop.</summary>
    public IReadOnlyList<long> RemoveImageIds { get; init; } = [];

    /// <summary>The cover among the product's images, by attachment id.</summary>
    public long? CoverImageId { get; init; }

    /// <summary>A just-chosen cover image, as an upload token.</summary>
    public string? CoverUpload { get; init; }

    /// <summary>
    /// Values stay raw JSON so each custom field keeps whatever shape it was given, and the
    /// dictionary, unlike the lists, can still be changed after creation.
    /// </summary>
    public Dictionary<string, JsonElement> CustomFields { get; init; } = new();
}
