/*
 * Defines the API's error exception and one shared JSON setup. The setup uses lower snake_case
 * names, matches names case-insensitively and routes every decimal through ExactDecimalConverter,
 * so amounts go out as strings. The two balance and permission records are plain data shapes.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace ObbeLio.Core;
/// <summary>
/// Carries the HTTP-style status, a short error code and an optional correlation id alongside the
/// message. The id is null when the caller gives none.
/// </summary>
public sealed class ApiException(int statusCode,string code,string message,string? correlationId=null):Exception(message){ public int StatusCode { get; } = statusCode; public string Code { get; } = code; public string? CorrelationId { get; } = correlationId; }
public static class ApiJson
{
    private static JsonSerializerOptions Create() => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Converters = { new ExactDecimalConverter() }
    };
    /// <summary>
    /// Built once and shared by all callers, so the options are not rebuilt per call.
    /// </summary>
    public static readonly JsonSerializerOptions Options = Create();
}

public sealed class ExactDecimalConverter : JsonConverter<decimal>
{
    /// <summary>
    /// Accepts a JSON number or a numeric string parsed invariantly with only a sign and a point
    /// allowed, so "1,000", "1e3" and padded strings throw JsonException.
    /// </summary>
    public override decimal Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) => reader.TokenType switch
    {
        JsonTokenType.Number => reader.GetDecimal(),
        JsonTokenType.String when decimal.TryParse(reader.GetString(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value) => value,
        _ => throw new JsonException("Invalid exact decimal value.")
    };
    /// <summary>
    /// The format keeps up to 28 fractional digits and drops trailing zeros, so 12.50m is written
    /// as "12.5" and 3.000m as "3".
    /// </summary>
    public override void Write(Utf8JsonWriter writer, decimal value, JsonSerializerOptions options) => writer.WriteStringValue(value.ToString("0.############################", CultureInfo.InvariantCulture));
}
public sealed record DalnomexPermissions(bool Fund,bool Prepare,bool Approve,bool Withdraw,bool ApproveWithdrawals,bool CompanyAdmin);
public sealed record DalnomexBalance(decimal Available,decimal Reserved,decimal Pending,bool Frozen,bool PricingReady);
