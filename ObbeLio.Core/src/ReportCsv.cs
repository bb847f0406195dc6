/*
 * Writes a report as CSV with a header row and one line per row, quoting every cell.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace ObbeLio.Core;

public static class ReportCsv
{
    public static string Render(ReportResult report)
    {
        var csv = new StringBuilder();
        csv.AppendLine(string.Join(",", report.Columns.Select(Cell)));
        foreach (var row in report.Rows)
        {
            // A row whose length differs from the header stops the whole export rather than
            // shifting cells.
            if (row.Count != report.Columns.Count)
                throw new InvalidDataException("Report columns do not match the saved rows.");
            csv.AppendLine(string.Join(",", row.Select(Cell)));
        }

        return csv.ToString();
    }

    /// <summary>
    /// Text that starts with a tab, CR or LF is prefixed with an apostrophe so spreadsheets won't
    /// read it as a formula. So is text whose first non-space character is +, -, = or @, so "-5"
    /// becomes "'-5". Quotes are then doubled.
    /// </summary>
    internal static string Cell(string value)
    {
        var trimmed = value.TrimStart();
        if (value.Length > 0 && (value[0] is '\t' or '\n' or '\r' || trimmed.Length > 0 &&
            trimmed[0] is '+' or '-' or '=' or '@'))
            value = "'" + value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
