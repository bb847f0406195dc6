/*
 * Immutable value pairing a category's numeric Id with its Name, compared by value.
 */
namespace ObbeLio.Core;

public sealed record CatalogueCategory(long Id, string Name);
