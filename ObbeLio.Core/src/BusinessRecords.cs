/*
 * Defines immutable records for business data: connection results, linked-record drafts tied to a
 * source revision, and paged listings. ResourcePage turns each row into display text, with a label
 * from its id and one cell per definition column read through RecordValues.Text.
 */
using System.Text.Json;

namespace ObbeLio.Core;

public sealed record RecordConnectionsResult(string Resource, long Id, IReadOnlyList<RecordConnectionGroup> Groups, IReadOnlyList<RecordConnectionAction> Actions, IReadOnlyList<RecordConnectionMetric> Metrics);
public sealed record LinkedInvoicePreview(IReadOnlyList<RecordConnectionMetric> Summary);
public sealed record RecordSource(string Resource, long Id, string Revision);
public sealed record LinkedRecordDraft(ResourceDefinition Definition, Dictionary<string, JsonElement> Values, RecordSource Source, IReadOnlyList<RecordConnectionMetric>? Summary = null);
public sealed record BusinessRecord(long Id, string Title, string Revision, Dictionary<string, JsonElement> Values, IReadOnlyList<RecordLink>? Related = null, bool CanEdit = false, bool CanDelete = false);
/// <summary>
/// A row is keyed by its record id, and its cells are the definition's columns in order.
/// </summary>
public sealed record ResourcePage(ResourceDefinition Definition, IReadOnlyList<BusinessRecord> Data, int Page, int PerPage, int Total)
{
    /// <summary>
    /// Invariant culture keeps the label independent of the thread's current culture, so id 42
    /// gives "42".
    /// </summary>
    public string ResourceLabel(BusinessRecord row) => row.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Yields exactly one string per definition column, in the definition's order, so the cells
    /// line up with the column headers.
    /// </summary>
    public IReadOnlyList<string> ColumnLabels(BusinessRecord row) => Definition.Columns.Select(column => RecordValues.Text(row, column.Key)).ToArray();
}
