/*
 * Declares immutable records for links between records, groups of such links with a count, actions
 * that carry default values as JSON elements, and label-value metrics.
 */
using System.Text.Json;

namespace ObbeLio.Core;

public sealed record RecordLink(string Resource, long Id, string Label);

/// <summary>
/// Total is stored apart from Items, so it need not equal Items.Count.
/// </summary>
public sealed record RecordConnectionGroup(string Resource, string Label, int Total, IReadOnlyList<RecordConnectionLink> Items);

public sealed record RecordConnectionLink(string Resource, long Id, string Label, string WebUrl);

/// <summary>
/// Id may be null, and SourceResource and SourceId default to null, so an action can be created
/// without a target id or a source.
/// </summary>
public sealed record RecordConnectionAction(
    string Key,
    string Label,
    string Kind,
    string Resource,
    long? Id,
    Dictionary<string, JsonElement> Defaults,
    string WebUrl,
    string? SourceResource = null,
    long? SourceId = null);

public sealed record RecordConnectionMetric(string Label, string Value);
