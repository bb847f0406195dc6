/*
 * Picks a read policy from a request path: two time spans and an optional Persist flag. Paths are
 * matched exactly and by case, with ordinal prefix and suffix tests for module overviews and
 * command-center sections. Paths that aren't listed get null.
 */
namespace ObbeLio.Core;

public sealed record ReadPolicy(TimeSpan Fresh, TimeSpan Retain, bool Persist = false)
{
    public static ReadPolicy? For(string path)
    {
        // Drops the query string before matching, so "employees?page=2" matches "employees". A
        // trailing slash or a different case still fails every arm.
        var query = path.Split('?')[0];
        // Arms are tried from top to bottom. Module overview paths match the prefix-and-suffix
        // arm, and the workspace lists are fixed names, so "workspaces/employees" gets 45 s and 5
        // min with Persist. Financial workspaces get shorter spans and no Persist, and payroll
        // gets the shortest: 10 s and 30 s.
        return query switch
        {
            "employees" => new ReadPolicy(TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5), Persist: true),
            "catalogue/products" => new ReadPolicy(TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(5), Persist: true),
            "catalogue/setup" => new ReadPolicy(TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(30), Persist: true),
            "reports" => new ReadPolicy(TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(30), Persist: true),
            "workspaces/catalog" => new ReadPolicy(TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5), Persist: true),
            var route when route.StartsWith("workspaces/modules/", StringComparison.Ordinal) && route.EndsWith("/overview", StringComparison.Ordinal) =>
                new ReadPolicy(TimeSpan.FromSeconds(20), TimeSpan.FromMinutes(1)),
            "workspaces/employees" or "workspaces/customers" or "workspaces/products" or
                "workspaces/projects" or "workspaces/departments" or "workspaces/designations" or
                "workspaces/tasks" or "workspaces/vendors" or "workspaces/jobs" =>
                new ReadPolicy(TimeSpan.FromSeconds(45), TimeSpan.FromMinutes(5), Persist: true),
            "workspaces/contracts" or "workspaces/invoices" or "workspaces/payments" or
                "workspaces/expenses" or "workspaces/bills" or "workspaces/quotations" or
                "workspaces/purchase-orders" or "workspaces/vendor-payments" or "workspaces/vendor-credits" =>
                new ReadPolicy(TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(45)),
            "command-center/context" => new ReadPolicy(TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(2), Persist: true),
            "home" => new ReadPolicy(TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(2)),
            var route when route.StartsWith("command-center/sections/", StringComparison.Ordinal) =>
                new ReadPolicy(TimeSpan.FromSeconds(20), TimeSpan.FromMinutes(1)),
            "accounting/documents" =>
                new ReadPolicy(TimeSpan.FromSeconds(20), TimeSpan.FromMinutes(1)),
            "payroll/workspace" or "payroll/loans" =>
                new ReadPolicy(TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30)),
            _ => null
        };
    }
}
