/*
 * Records describing coverage decisions, with evidence facts kept as a raw JSON element.
 */
using System.Text.Json;
namespace ObbeLio.Core;

public sealed record CoverageEvidence(string Summary, JsonElement Facts);

/// <summary>
/// EffectiveUntil and SupersedesId are nullable, so an entry may have no end value or no
/// predecessor.
/// </summary>
public sealed record CoverageHistory(long Id, string EffectiveFrom, string? EffectiveUntil, long? SupersedesId, string Decision, long PackVersionId, CoverageEvidence Evidence, long ReviewedBy, string CreatedAt);

public sealed record CoverageFactField(string Key, string Label, string Type);
