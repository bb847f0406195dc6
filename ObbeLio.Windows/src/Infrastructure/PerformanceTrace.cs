/*
 * Collects timing events for HTTP calls and view loads in memory only when the OBBELIO_PERFORMANCE
 * environment variable is exactly "1". Flush snapshots the queue and writes it as JSON in the
 * background.
 */
using ObbeLio.Core;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace ObbeLio.Windows.Infrastructure;

internal static class PerformanceTrace
{
    private static readonly bool Enabled =
        Environment.GetEnvironmentVariable("OBBELIO_PERFORMANCE") == "1";
    private static readonly ConcurrentQueue<object> Events = new();
    private static void Add(object value)
    {
        if (!Enabled) return;
        // Drops the oldest events once the queue holds more than 500.
        Events.Enqueue(value);
        while (Events.Count > 500) Events.TryDequeue(out _);
    }
    public static void Initialize()
    {
        if (!Enabled) return;
        ApiDiagnostics.Observer = value =>
            Add(new { kind = "http", value.Category, value.Method,
                phase = value.Phase, value.Milliseconds, value.Bytes, value.Status });
    }
    /// <summary>
    /// The route is cut at its first colon, so "orders:42" is logged as "orders". The start value
    /// is a Stopwatch timestamp.
    /// </summary>
    public static void View(string route, bool warm, string phase, long start) =>
        Add(new { kind = "view", route = route.Split(':')[0], warm, phase,
            milliseconds = Stopwatch.GetElapsedTime(start).TotalMilliseconds });
    public static void Flush()
    {
        if (!Enabled) return;
        object[] values = [.. Events];
        // The file is overwritten on each flush, and any write error is ignored. The caller does
        // not wait for the write.
        _ = Task.Run(async () =>
        {
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "ObbeLio", "Windows",
                    "Diagnostics");
                Directory.CreateDirectory(folder);
                await File.WriteAllTextAsync(Path.Combine(folder, "performance.json"),
                    System.Text.Json.JsonSerializer.Serialize(values));
            }
            catch { }
        });
    }
}
