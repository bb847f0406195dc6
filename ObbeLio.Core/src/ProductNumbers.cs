/*
 * Validates entered numbers as bounded non-negative amounts or quantities and declares catalogue
 * option and custom field records.
 */
using System.Globalization;

namespace ObbeLio.Core;

public static class ProductNumbers
{
    public static decimal Parse(string? text, string label, bool quantity = false)
    {
        // Quantities keep three decimal places and other values two, e.g. 1.005 passes only when
        // quantity is true.
        var scale = quantity ? 3 : 2;
        var max = quantity ? 999999999.999m : 999999999.99m;
        // Separators follow the current culture; a value fails when rounding to the scale changes
        // it.
        if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out var value)
            || value < 0 || value > max || decimal.Round(value, scale) != value)
        {
            throw new ArgumentException($"Enter a valid {label} with up to {scale} decimal places.");
        }

        return value;
    }
}

public sealed record CatalogueOption(string Value, string Label, string? Parent = null, bool Default = false);

public sealed record CatalogueCustomField(
    string Key, string Label, string Kind, bool Required, IReadOnlyList<CatalogueOption> Options);
