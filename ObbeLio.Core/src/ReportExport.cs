/*
 * Fetches a paged report page by page and joins it into one result, checking that every page
 * belongs to the same unchanged report.
 */
using System.IO;

namespace ObbeLio.Core;

public static class ReportExport
{
    public static async Task<ReportResult> CollectAsync(
        Func<int, CancellationToken, Task<ReportResult>> page, CancellationToken ct)
    {
        var first = await page(1, ct).ConfigureAwait(false);
        // Only the first page sets the size, and exports over 10000 rows are refused.
        if (first.Page != 1 || first.PerPage < 1 || first.Total < 0 || first.Total > 10000)
            throw new InvalidDataException("The report export size is invalid.");
        var rows = first.Rows.ToList();
        // With Total 250 and PerPage 100, pages 2 and 3 are fetched and the loop stops at 4
        // because 300 is not below 250.
        for (var requested = 2; (requested - 1) * first.PerPage < first.Total; requested++)
        {
            var next = await page(requested, ct).ConfigureAwait(false);
            // Pages after the first need the first page's Revision. A null revision therefore
            // fails any report longer than one page.
            if (first.Revision is null || first.Revision != next.Revision || next.Page != requested ||
                next.Total != first.Total || next.PerPage != first.PerPage ||
                !first.Columns.SequenceEqual(next.Columns))
                throw new InvalidDataException("The report changed during export. Please export again.");
            rows.AddRange(next.Rows);
        }

        // Rejects the result if short or extra rows slipped in, or if any row doesn't match the
        // column count.
        if (rows.Count != first.Total || rows.Any(row => row.Count != first.Columns.Count))
            throw new InvalidDataException("The full report could not be verified. Please export again.");
        ct.ThrowIfCancellationRequested();
        return first with { Rows = rows };
    }
}
