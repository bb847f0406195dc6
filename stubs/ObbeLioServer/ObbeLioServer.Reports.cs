// STAND-IN (part of the ObbeLio server stand-in): the report catalogue and report pages. A report is
// computed from the stand-in's state for the month asked for when a page is asked for, paged by
// ReportPageSize, and carries a revision taken from its rows, so a report whose data changes between
// pages shows a new revision. The register of a month lists the employees who had joined by then; the
// salary payments of a month are those made in it; the retail sales of a month are the till's sales
// completed in it.
using System.Security.Cryptography;
using System.Text;
using ObbeLio.Core;

namespace ObbeLio.Stubs;

public sealed partial class ObbeLioServer
{
    /// <summary>Rows per report page (small, so that a few rows already span several pages).</summary>
    public int ReportPageSize { get; set; } = 2;

    private static readonly ReportDefinition[] reportCatalogue =
    [
        new("employees", "Employee register", "Every employee with department, branch and status.", "People"),
        new("salary-payments", "Salary payments", "Payslips paid through Dalnomex Pay.", "Payroll"),
        new("pos-sales", "Retail sales", "Till sales with their cashier, customer, total and status.", "Retail")
    ];

    /// <summary>The month ("yyyy-MM") each employee joined, by id; the seeded employees are on every register.</summary>
    private readonly Dictionary<long, string> months = [];

    /// <summary>What happens in the company meanwhile: an employee joins this month, and the register changes.</summary>
    public void EmployeeJoins(string name, string department, string branch = "Cairo Road")
    {
        lock (gate)
        {
            employees.Add(new(NextId(), name, "E" + (employees.Count + 1).ToString("D3"), department, branch, "active", "missing_salary"));
            months[employees[^1].Id] = Now.ToString("yyyy-MM");
        }
    }

    [Route("GET", "reports")]
    private IReadOnlyList<ReportDefinition> ReportList(Call call) => reportCatalogue;

    [Route("GET", "reports/{key}")]
    private ReportResult ReportPage(Call call)
    {
        var period = call.Q("period", Now.ToString("yyyy-MM"));
        (string[] Columns, List<IReadOnlyList<string>> Rows) data = call.Value("key") switch
        {
            "employees" => (["Name", "Code", "Department", "Branch", "Status"], employees.Where(e => string.CompareOrdinal(months.GetValueOrDefault(e.Id, ""), period) <= 0)
                .Select(e => (IReadOnlyList<string>)[e.Name, e.Code, e.Department, e.Branch, e.Status]).ToList()),
            "salary-payments" => (["Reference", "Employee", "Net", "Fee", "Status"], batches.Where(b => requested[b.Id].On[..7] == period)
                .SelectMany(b => b.Items.Select(i => (IReadOnlyList<string>)[b.Reference, i.Name, i.Net.ToString("0.00"), i.Fee.ToString("0.00"), i.State])).ToList()),
            "pos-sales" => (["Sale", "Date", "Cashier", "Customer", "Total", "Status"], sales.Where(s => s.CompletedAt.StartsWith(period, StringComparison.Ordinal))
                .Select(s => (IReadOnlyList<string>)[s.Reference, s.CompletedAt[..10], s.Cashier, s.Customer, s.Totals.Total.ToString("0.00"), s.Status]).ToList()),
            _ => throw new Fail(404, "not_found", "No such report.")
        };
        var definition = reportCatalogue.Single(r => r.Key == call.Value("key"));
        var revision = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", data.Rows.Select(r => string.Join("\t", r))))))[..16];
        return new(definition.Name, "Period " + period + " · as of " + Now.ToString("yyyy-MM-dd HH:mm"), data.Columns,
            data.Rows.Skip((call.Page - 1) * ReportPageSize).Take(ReportPageSize).ToList(), call.Page, data.Rows.Count, ReportPageSize, revision);
    }
}
