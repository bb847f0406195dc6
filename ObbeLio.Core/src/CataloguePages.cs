/*
 * Positional records carry catalogue data: setup options, items with prices and images, a page of
 * items, and an editor that pairs a setup with a product.
 */
namespace ObbeLio.Core;

public sealed record CatalogueSetup(
    string Currency,
    bool Purchasing,
    bool CanCreate,
    IReadOnlyList<CatalogueOption> Categories,
    IReadOnlyList<CatalogueOption> Subcategories,
    IReadOnlyList<CatalogueOption> Units,
    IReadOnlyList<CatalogueOption> Taxes,
    IReadOnlyList<CatalogueCustomField> CustomFields);

public sealed record CatalogueImage(long Id, string Name, string Url, bool Cover);

public sealed record CatalogueItem(
    long Id,
    string Name,
    string? Sku,
    string Type,
    decimal Price,
    string? Currency,
    string? ImageUrl,
    bool CanEdit);

public sealed record CataloguePage(IReadOnlyList<CatalogueItem> Data, int Page, int PerPage, int Total, bool CanCreate);

/// <summary>
/// Being a record, two editors compare equal when their Setup and Product members compare equal.
/// </summary>
public sealed record CatalogueEditor(CatalogueSetup Setup, CatalogueProduct Product);
