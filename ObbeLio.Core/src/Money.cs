/*
 * Formats, parses and totals money. Parse guards typed amounts, Amount reads loosely from record
 * fields, and Calculate prices a basket. Rounding is to cents, AwayFromZero, applied per line and
 * then once for tax.
 */
using System.Globalization;
namespace ObbeLio.Core;
public static class Money
{
    /// <summary>
    /// Always labels the amount ZMW, whatever it is, with two decimals grouped by en-ZM rules.
    /// </summary>
    public static string Format(decimal amount) => "ZMW " + amount.ToString("N2", CultureInfo.GetCultureInfo("en-ZM"));
    public static string Format(decimal amount, string currency) => currency + " " + amount.ToString("N2", CultureInfo.GetCultureInfo("en-ZM"));
    /// <summary>
    /// No sign or thousands separator is allowed, and the amount must be above 0 and at most
    /// 100,000,000. "12.345" fails because rounding to two places changes it.
    /// </summary>
    public static decimal Parse(string input) { if (!decimal.TryParse(input, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount) || amount <= 0 || amount > 100_000_000 || decimal.Round(amount,2)!=amount) throw new ArgumentException("Enter a positive amount with no more than two decimal places."); return amount; }
    /// <summary>A record's money field, sent as a number or a numeric string; an absent or unreadable field is 0.</summary>
    public static decimal Amount(IReadOnlyDictionary<string, System.Text.Json.JsonElement> fields, string key) => fields.TryGetValue(key, out var value)
        && decimal.TryParse(value.ValueKind == System.Text.Json.JsonValueKind.String ? value.GetString() : value.GetRawText(), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var amount) ? amount : 0;
    /// <summary>
    /// Example: quantity 1.5 at 3.33 gives 4.995, which rounds to 5.00. A 1000 bp discount takes
    /// off 0.50, and 1600 bp tax on 4.50 adds 0.72, for a total of 5.22.
    /// </summary>
    public static BasketTotals Calculate(IReadOnlyList<BasketLine> lines, int taxBasisPoints)
    {
        if(taxBasisPoints<0||taxBasisPoints>10000) throw new ArgumentOutOfRangeException(nameof(taxBasisPoints)); decimal subtotal=0,discount=0;
        // Quantities need 0.001 to 100000 with three decimals at most, and prices must be
        // non-negative whole cents. Each line and its discount are rounded before summing.
        foreach(var l in lines){ if(l.Quantity<.001m||l.Quantity>100000||decimal.Round(l.Quantity,3)!=l.Quantity||l.UnitPrice<0||decimal.Round(l.UnitPrice,2)!=l.UnitPrice||l.DiscountBasisPoints<0||l.DiscountBasisPoints>10000) throw new ArgumentException("Invalid basket line."); var line=decimal.Round(l.UnitPrice*l.Quantity,2,MidpointRounding.AwayFromZero); subtotal+=line; discount+=decimal.Round(line*l.DiscountBasisPoints/10000m,2,MidpointRounding.AwayFromZero); }
        // Tax is taken once on the discounted subtotal, not per line.
        var tax=decimal.Round((subtotal-discount)*taxBasisPoints/10000m,2,MidpointRounding.AwayFromZero); return new BasketTotals(subtotal,discount,tax,subtotal-discount+tax);
    }
}
