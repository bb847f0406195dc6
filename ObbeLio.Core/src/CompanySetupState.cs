/*
 * Holds a company's setup snapshot and reads string fields out of its profile and statutory JSON
 * sections.
 */
using System.Text.Json;

namespace ObbeLio.Core;

public sealed record CompanySetupState(
    int Revision,
    JsonElement Profile,
    JsonElement Statutory,
    bool CanManage,
    int Progress,
    string PayrollCurrency)
{
    /// <summary>
    /// A missing key or a non-string value, such as a number, gives an empty string.
    /// </summary>
    public string ProfileText(string key) => Profile.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
        ? value.GetString() ?? ""
        : "";

    public string Identifier(string key) => Statutory.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
        ? value.GetString() ?? ""
        : "";
}
