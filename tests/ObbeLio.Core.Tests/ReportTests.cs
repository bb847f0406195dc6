/*
 * Tests for the reports client: listing the report catalogue, opening one page of a report for a
 * given month, and pulling a whole report page by page and writing it as CSV. Each test runs
 * against a fresh stub server from a signed-in harness, and checks both the request paths the
 * client sends and the decoded results. The export tests also feed in hand-built page pairs to
 * check that pages which disagree are refused, and that risky cell text is made safe in the CSV.
 */
using ObbeLio.Core;
using ObbeLio.Stubs;

namespace ObbeLio.Core.Tests;

/// <summary>Reports: the catalogue, a page, and the full CSV export that the gw exporter runs.</summary>
public class ReportTests
{
    [Fact]
    public async Task The_catalogue_lists_reports_and_a_report_opens_on_the_asked_page()
    {
        var server = new ObbeLioServer();
        var (api, _) = await Harness.SignedIn(server);
        var reports = await api.WindowsReportsAsync(default);
        // Catalogue and report requests both carry the same catalogue query parameter, so both
        // path assertions check it.
        Assert.Equal("reports?catalogue=2", server.Requests.Last().Path);
        Assert.Equal("People", reports.Single(r => r.Key == "employees").Category);

        var page = await api.WindowsReportAsync("employees", "2025-06", 2, default);
        Assert.Equal("reports/employees?catalogue=2&period=2025-06&page=2", server.Requests.Last().Path);
        // The stub report has three rows at two per page, so page 2 holds only the third row,
        // which is why Rows is a single row.
        Assert.Equal((2, 3, 2), (page.Page, page.Total, page.PerPage));
        Assert.Equal("Natasha Tembo", Assert.Single(page.Rows)[0]);
    }

    [Fact]
    public async Task A_report_lists_the_rows_of_the_month_asked_for()
    {
        // Now is fixed in the later month so that the employee who joins is dated inside it and
        // not in the earlier month.
        var server = new ObbeLioServer { Now = new DateTimeOffset(2025, 7, 10, 9, 0, 0, TimeSpan.Zero) };
        var (api, _) = await Harness.SignedIn(server);
        server.EmployeeJoins("Lombe Sakala", "Finance");
        // The earlier month still totals three, so the new employee was not counted back into it.
        Assert.Equal(3, (await api.WindowsReportAsync("employees", "2025-06", 1, default)).Total);
        var july = await api.WindowsReportAsync("employees", "2025-07", 2, default);
        // With two rows per page, four rows put the new employee last on page 2.
        Assert.Equal((4, "Lombe Sakala"), (july.Total, july.Rows[^1][0]));
    }

    [Fact]
    public async Task The_retail_sales_report_lists_the_till_sales_of_the_month_asked_for()
    {
        var server = new ObbeLioServer { Now = new DateTimeOffset(2025, 7, 10, 9, 0, 0, TimeSpan.Zero) };
        var (api, _) = await Harness.SignedIn(server);
        await api.OpenRetailShiftAsync(1, 200m, default);
        foreach (var lines in new RetailLine[][] { [new(101, 1)], [new(102, 2)] })
        {
            var quote = await api.QuoteRetailAsync(lines, default);
            await api.CompleteRetailAsync(new RetailCheckoutRequest(quote.Quote, lines, "cash", quote.Total, ""), Guid.NewGuid(), default);
        }
        Assert.Equal("Retail", (await api.WindowsReportsAsync(default)).Single(r => r.Key == "pos-sales").Category);
        // The earlier month has no till sales, so the month filter applies to retail sales as
        // well.
        Assert.Equal(0, (await api.WindowsReportAsync("pos-sales", "2025-06", 1, default)).Total);
        var july = await api.WindowsReportAsync("pos-sales", "2025-07", 1, default);
        Assert.Equal(2, july.Total);
        Assert.Equal(["2025-07-10", "Ada Banda", "Walk-in customer", "219.82", "completed"], july.Rows[0].Skip(1));
        Assert.Equal("150.78", july.Rows[1][4]);
    }

    [Fact]
    public async Task The_full_export_is_collected_over_every_page_and_rendered_as_CSV()
    {
        var server = new ObbeLioServer();
        var (api, _) = await Harness.SignedIn(server);
        // The collector asks for pages through the callback until the total is reached: three rows
        // at two per page take exactly two requests.
        var full = await ReportExport.CollectAsync((page, ct) => api.ReportPageAsync("employees", "2025-06", page, ct), default);
        Assert.Equal(2, server.Requests.Count(r => r.Path.StartsWith("reports/employees?", StringComparison.Ordinal)));
        Assert.Equal(3, full.Rows.Count);

        var lines = ReportCsv.Render(full).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("\"Name\",\"Code\",\"Department\",\"Branch\",\"Status\"", lines[0]);
        // One header line plus three data lines; RemoveEmptyEntries drops the empty piece after
        // the trailing newline.
        Assert.Equal(4, lines.Length);
    }

    /// <summary>
    /// Builds a page of a two-column report; the revision lets the collector tell whether the
    /// report changed between pages.
    /// </summary>
    private static ReportResult Page(int page, int total, int perPage, string? revision, params string[][] rows) =>
        new("Register", "now", ["Name", "Code"], rows, page, total, perPage, revision);

    /// <summary>
    /// Each case pairs the refusal reason the message must contain with a first and second page.
    /// The cases are a total of 10001 rows, pages with no revision, page 1 returned twice, a
    /// changed header, a second page with too few rows, and a row with too few cells.
    /// </summary>
    public static TheoryData<string, ReportResult, ReportResult> Inconsistent => new()
    {
        { "size is invalid", Page(1, 10001, 5000, "r1", ["a", "1"]), Page(2, 10001, 5000, "r1", ["b", "2"]) },
        { "changed during export", Page(1, 2, 1, null, ["a", "1"]), Page(2, 2, 1, null, ["b", "2"]) },
        { "changed during export", Page(1, 2, 1, "r1", ["a", "1"]), Page(1, 2, 1, "r1", ["a", "1"]) },
        { "changed during export", Page(1, 2, 1, "r1", ["a", "1"]), new("Register", "now", ["Name", "Email"], [["b", "2"]], 2, 2, 1, "r1") },
        { "could not be verified", Page(1, 3, 2, "r1", ["a", "1"], ["b", "2"]), Page(2, 3, 2, "r1") },
        { "could not be verified", Page(1, 2, 1, "r1", ["a", "1"]), Page(2, 2, 1, "r1", ["b"]) },
    };

    [Theory]
    [MemberData(nameof(Inconsistent))]
    public async Task An_export_whose_pages_do_not_add_up_is_refused(string reason, ReportResult first, ReportResult second)
    {
        // The fake fetcher returns the first page for page 1 and the second page for any other
        // page number.
        var refused = await Assert.ThrowsAsync<InvalidDataException>(() =>
            ReportExport.CollectAsync((page, _) => Task.FromResult(page == 1 ? first : second), default));
        Assert.Contains(reason, refused.Message);
    }

    /// <summary>
    /// Each cell is wrapped in double quotes, with inner quotes doubled. Text that starts with =,
    /// +, -, @ or a tab, even after leading spaces, gets an apostrophe first so a spreadsheet reads
    /// it as text.
    /// </summary>
    [Theory]
    [InlineData("=1+1", "\"'=1+1\"")]
    [InlineData("  -5", "\"'  -5\"")]
    [InlineData("+260971234567", "\"'+260971234567\"")]
    [InlineData("@SUM(A1)", "\"'@SUM(A1)\"")]
    [InlineData("\tcmd", "\"'\tcmd\"")]
    [InlineData("Say \"hi\", then go", "\"Say \"\"hi\"\", then go\"")]
    [InlineData("1 500.00", "\"1 500.00\"")]
    public void Cells_are_quoted_and_formula_starts_kept_as_text(string cell, string rendered) =>
        Assert.EndsWith(Environment.NewLine + rendered + Environment.NewLine, ReportCsv.Render(new("R", "now", ["Value"], [[cell]], 1, 1, 1)));

    [Fact]
    public void A_row_wider_than_the_header_is_not_rendered() =>
        Assert.Throws<InvalidDataException>(() => ReportCsv.Render(new("R", "now", ["Value"], [["a", "b"]])));
}
