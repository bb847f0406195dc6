/*
 * Reads and writes decimal basket quantities in JSON. It accepts a JSON number or an
 * invariant-culture numeric string. Values outside 0.001 to 100000, or with more than three
 * decimal places, are rejected, and whole values are written as integers.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace ObbeLio.Core;

public sealed class BasketQuantityJsonConverter : JsonConverter<decimal>
{
    public override decimal Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) => reader.TokenType switch
    {
        JsonTokenType.Number when reader.TryGetDecimal(out var n) => Valid(n),
        JsonTokenType.String when decimal.TryParse(reader.GetString(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var n) => Valid(n),
        _ => throw new JsonException("A valid product quantity is required.")
    };
    /// <summary>
    /// The value is checked before writing as well. 3.000m is written as 3, while 2.5m keeps its
    /// fraction.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, decimal value, JsonSerializerOptions options) { Valid(value); if (decimal.Truncate(value) == value) writer.WriteNumberValue((long)value); else writer.WriteNumberValue(value); }
    /// <summary>
    /// Rounding to three places and comparing rejects 1.2345 but accepts 1.2340. Zero and negative
    /// values fail the lower bound.
    /// </summary>
    static decimal Valid(decimal value) => value is >= 0.001m and <= 100000 && decimal.Round(value, 3) == value ? value : throw new JsonException("Product quantities require up to three decimal places.");
}
