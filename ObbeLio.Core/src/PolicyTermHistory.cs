/*
 * Records group a term set's optional id, its revision and its versions.
 */
using System.Text.Json;

namespace ObbeLio.Core;

/// <summary>
/// Effective dates stay as strings, and Values maps term keys to raw JSON.
/// </summary>
public sealed record PolicyTermVersion(
    long Id,
    int VersionNumber,
    string Status,
    string EffectiveFrom,
    string? EffectiveUntil,
    int? SupersedesVersionNumber,
    string? Reason,
    IReadOnlyDictionary<string, JsonElement> Values);

public sealed record PolicyTermHistory(
    long? SetId,
    int Revision,
    IReadOnlyList<PolicyTermVersion> Versions);
