// STAND-IN (part of the ObbeLio server stand-in): the window shell's global search over the records
// the stand-in holds, and a change an administrator makes in the browser to those records.
using ObbeLio.Core;

namespace ObbeLio.Stubs;

public sealed partial class ObbeLioServer
{
    [Route("GET", "workspaces/search")]
    private BusinessSearchResult SearchWorkspace(Call call)
    {
        var query = call.Q("q").Trim();
        return new(employees.Where(e => query.Length > 0 && (e.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || e.Code == query))
            .Select(e => new BusinessSearchHit("employees", e.Id, e.Name, $"{e.Code} · {e.Department}")).ToList());
    }

    /// <summary>What an administrator does in the browser: add an employee to the company.</summary>
    public void AddEmployee(string name, string code, string department)
    {
        lock (gate) employees.Add(new(employees.Max(e => e.Id) + 1, name, code, department, "Cairo Road", "active", "ready"));
    }
}
