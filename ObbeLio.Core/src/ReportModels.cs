/*
 * ReportDefinition describes a report under a category. ReportResult holds one page of tabular
 * output with every cell as a string, plus paging counts and an optional revision.
 */
namespace ObbeLio.Core;

public sealed record ReportDefinition(string Key, string Name, string Description, string Category = "Payroll");

public sealed record ReportResult(
    string Title,
    string AsOf,
    IReadOnlyList<string> Columns,
    IReadOnlyList<IReadOnlyList<string>> Rows,
    int Page = 1,
    int Total = 0,
    int PerPage = 200,
    string? Revision = null);
