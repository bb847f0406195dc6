/*
 * Indexes products by barcode, SKU and extra barcodes for exact scanning, and keeps the product
 * list for substring suggestions. The constructor fills the code map once, and both lookups read
 * it. Codes are trimmed and compared without case.
 */
namespace ObbeLio.Core;

public sealed class RetailProductIndex
{
    private readonly ProductRow[] products;
    private readonly Dictionary<string, ProductRow?> codes = new(StringComparer.OrdinalIgnoreCase);

    public RetailProductIndex(IEnumerable<ProductRow> rows)
    {
        // When ids repeat, only the first row is kept.
        products = rows.DistinctBy(product => product.Id).ToArray();
        foreach (var product in products)
        {
            AddCode(product.Barcode, product);
            AddCode(product.Sku, product);
            foreach (var code in product.Barcodes ?? [])
                AddCode(code, product);
        }
    }

    private void AddCode(string? value, ProductRow product)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        var normalised = value.Trim();
        // A code shared by two different products is stored as null, so Exact returns nothing
        // instead of guessing. A code the same product repeats keeps its entry.
        if (!codes.TryAdd(normalised, product) && codes[normalised]?.Id != product.Id) codes[normalised] = null;
    }

    public ProductRow? Exact(string code) => codes.GetValueOrDefault(code.Trim());

    /// <summary>
    /// Queries under two characters give nothing. An exact code match comes first, then products
    /// whose name, SKU or category contain the query, in input order, up to the limit.
    /// </summary>
    public IReadOnlyList<ProductRow> Suggest(string query, int limit = 8)
    {
        query = query.Trim();
        if (query.Length < 2 || limit <= 0) return [];
        var results = new List<ProductRow>(limit);
        var exact = Exact(query);
        if (exact is not null) results.Add(exact);
        foreach (var product in products)
        {
            if (results.Count >= limit) break;
            // Skips the product already added as the exact match, so it isn't listed twice.
            if (exact?.Id == product.Id) continue;
            if (product.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                product.Sku.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                product.Category.Contains(query, StringComparison.OrdinalIgnoreCase))
                results.Add(product);
        }

        return results;
    }
}
