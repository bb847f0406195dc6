// STAND-IN: a plain stand-in for the ObbeLio server's desktop API (api/desktop/v1/), which is not in
// this repository. It is an HttpMessageHandler that the tests hand to ObbeLioApi's handler
// parameter. It keeps plain in-memory state (a company, users, employees, products, sales, drafts,
// payroll and leave records) and computes each answer from the request and that state; it answers
// the calls that the app's screens make, and anything else with a JSON 404. It is not the ObbeLio server.
using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using ObbeLio.Core;

namespace ObbeLio.Stubs;

public sealed partial class ObbeLioServer : HttpMessageHandler
{
    /// <summary>Marks a method as the answer to one route; "{name}" matches one path segment.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    private sealed class RouteAttribute(string method, string pattern) : Attribute
    {
        public string Method { get; } = method;
        public string[] Segments { get; } = pattern.Split('/');
        /// <summary>Routes that answer without a bearer token (the sign-in calls).</summary>
        public bool Anonymous { get; init; }
    }

    /// <summary>A thrown error answer: status, error code and message, as the server sends them.</summary>
    private sealed class Fail(int status, string error, string message) : Exception(message)
    {
        public int Status { get; } = status;
        public string Error { get; } = error;
    }

    /// <summary>One request as the routes see it.</summary>
    private sealed class Call
    {
        public required HttpMethod Method { get; init; }
        public required Dictionary<string, string> Values { get; init; }
        public required Dictionary<string, List<string>> Query { get; init; }
        public required JsonElement Body { get; init; }
        public required HttpRequestMessage Message { get; init; }
        public Session? Session { get; set; }

        public string Value(string name) => Values[name];
        public long Id(string name) => long.TryParse(Values[name], out var id) ? id : throw new Fail(404, "not_found", "No such record.");
        public string Q(string name, string fallback = "") => Query.TryGetValue(name, out var v) && v.Count > 0 ? v[0] : fallback;
        public int Page => Math.Max(1, int.TryParse(Q("page"), out var page) ? page : 1);
        public T Read<T>() => Body.ValueKind == JsonValueKind.Undefined
            ? throw new Fail(422, "validation_failed", "A request body is required.")
            : Body.Deserialize<T>(ApiJson.Options) ?? throw new Fail(422, "validation_failed", "A request body is required.");
        public string Text(string name) => Body.ValueKind == JsonValueKind.Object && Body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
    }

    private sealed record Route(RouteAttribute Attribute, MethodInfo Handler);

    private static readonly Route[] Routes = typeof(ObbeLioServer)
        .GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
        .SelectMany(m => m.GetCustomAttributes<RouteAttribute>().Select(a => new Route(a, m)))
        // Routes with more literal segments win over those with placeholders.
        .OrderByDescending(r => r.Attribute.Segments.Count(s => !s.StartsWith('{')))
        .ToArray();

    private readonly object gate = new();
    private readonly ConcurrentDictionary<string, (int Status, byte[] Body)> replays = new();
    private long nextId = 1000;

    /// <summary>Every request seen, with its headers, in order.</summary>
    public List<(HttpMethod Method, string Path, Dictionary<string, string> Headers)> Requests { get; } = [];

    /// <summary>The stand-in's clock; tests may move it.</summary>
    public DateTimeOffset Now { get; set; } = DateTimeOffset.UtcNow;

    private long NextId() => Interlocked.Increment(ref nextId);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var uri = request.RequestUri!;
        const string prefix = "/api/desktop/v1/";
        var path = uri.AbsolutePath.StartsWith(prefix, StringComparison.Ordinal) ? uri.AbsolutePath[prefix.Length..] : "";
        var headers = request.Headers.Concat(request.Content?.Headers ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>())
            .ToDictionary(h => h.Key, h => string.Join(",", h.Value), StringComparer.OrdinalIgnoreCase);
        lock (gate) Requests.Add((request.Method, path + uri.Query, headers));
        // Files outside the API (the update feed and installers) are served as published.
        if (!uri.AbsolutePath.StartsWith(prefix, StringComparison.Ordinal)) return PublishedFile(uri.AbsolutePath);
        // Only a JSON body is parsed; a multipart upload is read by its route from the request.
        var body = request.Content?.Headers.ContentType?.MediaType != "application/json" ? default : JsonDocument.Parse(await request.Content.ReadAsStringAsync(ct) is { Length: > 0 } text ? text : "null").RootElement.Clone();
        var key = headers.TryGetValue("Idempotency-Key", out var k) ? request.Method + " " + path + " " + k : null;
        // A replayed operation gets the first answer again and changes nothing.
        if (key is not null && replays.TryGetValue(key, out var earlier)) return Answer(earlier.Status, earlier.Body);
        var (status, bytes) = Dispatch(request, path, uri.Query, body, out var raw);
        // A route that answers with a file (not JSON) builds its own response.
        if (raw is not null) return raw;
        if (key is not null && status < 500) replays.TryAdd(key, (status, bytes));
        return Answer(status, bytes);
    }

    private (int, byte[]) Dispatch(HttpRequestMessage request, string path, string query, JsonElement body, out HttpResponseMessage? raw)
    {
        raw = null;
        var segments = Uri.UnescapeDataString(path).Split('/');
        try
        {
            foreach (var route in Routes)
            {
                if (route.Attribute.Method != request.Method.Method || route.Attribute.Segments.Length != segments.Length) continue;
                var values = new Dictionary<string, string>();
                var match = true;
                for (var i = 0; i < segments.Length && match; i++)
                {
                    var part = route.Attribute.Segments[i];
                    if (part.StartsWith('{')) values[part.Trim('{', '}')] = segments[i];
                    else match = part == segments[i];
                }
                if (!match) continue;
                var call = new Call { Method = request.Method, Values = values, Query = ParseQuery(query), Body = body, Message = request };
                lock (gate)
                {
                    if (!route.Attribute.Anonymous) call.Session = serving = Authenticate(request);
                    object? result;
                    try { result = route.Handler.Invoke(this, [call]); } finally { serving = null; }
                    if (result is HttpResponseMessage file) { raw = file; return (200, []); }
                    return (200, JsonSerializer.SerializeToUtf8Bytes(result, result?.GetType() ?? typeof(object), ApiJson.Options));
                }
            }
            throw new Fail(404, "not_found", "No such route: " + request.Method + " " + path);
        }
        catch (Exception error)
        {
            // A handler's own fault answers 500, as a server would.
            var fail = error as Fail ?? error.InnerException as Fail ?? new Fail(500, "server_error", (error.InnerException ?? error).Message);
            return (fail.Status, JsonSerializer.SerializeToUtf8Bytes(new { error = fail.Error, message = fail.Message }));
        }
    }

    private static Dictionary<string, List<string>> ParseQuery(string query)
    {
        var values = new Dictionary<string, List<string>>();
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            var name = Uri.UnescapeDataString(parts[0]).Replace("[]", "");
            if (!values.TryGetValue(name, out var list)) values[name] = list = [];
            list.Add(parts.Length > 1 ? Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : "");
        }
        return values;
    }

    private static HttpResponseMessage Answer(int status, byte[] body) => new((HttpStatusCode)status)
    {
        Content = new ByteArrayContent(body) { Headers = { ContentType = new("application/json") { CharSet = Encoding.UTF8.WebName } } }
    };
}
