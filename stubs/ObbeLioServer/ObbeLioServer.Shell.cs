// STAND-IN (part of the ObbeLio server stand-in): the window shell's global search over the records
// the stand-in holds, and a change an administrator makes in the browser to those records.
using System.Text.Json;
using ObbeLio.Core;

namespace ObbeLio.Stubs;

public sealed partial class ObbeLioServer
{
    [Route("GET", "workspaces/search")]
    private BusinessSearchResult SearchWorkspace(Call call)
    {
        var query = call.Q("q").Trim();
        // Every resource's records are searched by title and text values; a hit's detail is its other column values.
        return new(Definitions.SelectMany(d => Store(d.Key).Select(r => (Definition: d, Record: Business(d.Key, r))))
            .Where(x => query.Length > 0 && (x.Record.Title.Contains(query, StringComparison.OrdinalIgnoreCase) || x.Record.Values.Values.Any(v => v.ValueKind == JsonValueKind.String && v.GetString()!.Contains(query, StringComparison.OrdinalIgnoreCase))))
            .Select(x => new BusinessSearchHit(x.Definition.Key, x.Record.Id, x.Record.Title, string.Join(" · ", x.Definition.Columns.Select(c => RecordValues.Text(x.Record, c.Key)).Where(t => t.Length > 0 && t != x.Record.Title)))).ToList());
    }

    /// <summary>What an administrator does in the browser: add an employee to the company.</summary>
    public void AddEmployee(string name, string code, string department)
    {
        lock (gate) employees.Add(new(employees.Max(e => e.Id) + 1, name, code, department, "Cairo Road", "active", "ready"));
    }
}
