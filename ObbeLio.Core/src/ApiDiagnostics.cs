/*
 * Reports API call timings to an optional callback. Mark turns the first segment of the request
 * path into a coarse category and measures the time elapsed since a Stopwatch timestamp. It then
 * passes both as an ApiTiming to whatever delegate is in Observer. When no observer is set, Mark
 * returns at once and does no work.
 */
using System.Diagnostics;

namespace ObbeLio.Core;

public sealed record ApiTiming(string Category, string Method, string Phase, double Milliseconds, long Bytes = 0, int Status = 0);

public static class ApiDiagnostics
{
    public static Action<ApiTiming>? Observer { get; set; }

    internal static void Mark(string path, HttpMethod method, string phase, long started, long bytes = 0, int status = 0)
    {
        // The property is read once into a local, so if another thread sets it to null after the
        // check, the call cannot hit a null delegate.
        var sink = Observer; if (sink is null) return;
        // The query string and empty segments are dropped, so "/payroll/runs?x=1" gives "payroll".
        // An empty path gives null, which falls through to "other".
        var segment = path.Split('?', 2)[0].Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        var category = segment switch
        {
            "command-center" => "dashboard",
            "employees" => "people",
            "catalogue" or "products" => "products",
            "payroll" => "payroll",
            "retail" => "retail",
            "dalnomex-pay" => "money",
            "accounting" => "accounts",
            "session" => "session",
            "reports" => "reports",
            _ => "other"
        };
        // The started argument must be a Stopwatch.GetTimestamp value. An exception thrown by the
        // observer is swallowed, except OutOfMemoryException, so it does not reach the caller of
        // Mark.
        try { sink(new(category, method.Method, phase, Stopwatch.GetElapsedTime(started).TotalMilliseconds, bytes, status)); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }
}
