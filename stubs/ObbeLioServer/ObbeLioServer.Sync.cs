// STAND-IN (part of the ObbeLio server stand-in): the in-app knowledge base (help search and
// articles) and the files the vendor publishes on the update origin outside the API (the signed
// release feed and the installer), which a test publishes as the vendor would.
using System.Net;
using ObbeLio.Core;

namespace ObbeLio.Stubs;

public sealed partial class ObbeLioServer
{
    private readonly Dictionary<string, byte[]> published = [];
    private readonly List<KnowledgeArticle> articles =
    [
        new("overtime-evidence", "Recording overtime", "Payroll", "How work-time evidence supports an overtime claim.",
            [new("Before you start", "Overtime is paid from approved requests and attendance."), new("Steps", null, ["Open the pay item.", "Add the work intervals.", "Attach the approved request."])]),
        new("policy-terms", "Company and employee policy terms", "Policy", "How inherited policy values and overrides work.",
            [new("Overrides", "An employee value replaces the company value from its effective date.")]),
        new("holiday-calendar", "Public holiday calendar", "Policy", "Which days count as public holidays in leave and overtime.",
            [new("Calendar", "The calendar lists the gazetted public holidays for the year.")])
    ];

    /// <summary>Publishes a file on the update origin (outside api/desktop/v1/), as the vendor does.</summary>
    public void Publish(string path, byte[] content) { lock (gate) published[path] = content; }

    private HttpResponseMessage PublishedFile(string path)
    {
        lock (gate)
            return published.TryGetValue(path.TrimStart('/'), out var content)
                ? new(HttpStatusCode.OK) { Content = new ByteArrayContent(content) { Headers = { ContentType = new("application/octet-stream") } } }
                : Answer(404, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { error = "not_found", message = "No such file." }));
    }

    [Route("GET", "help")]
    private KnowledgeArticleList Help(Call call)
    {
        var search = call.Q("search").Trim();
        return new(articles.Where(a => search.Length == 0 || (a.Title + " " + a.Category + " " + a.Summary).Contains(search, StringComparison.OrdinalIgnoreCase))
            .Select(a => new KnowledgeArticleSummary(a.Key, a.Title, a.Category, a.Summary)).ToArray());
    }

    [Route("GET", "help/{key}")]
    private KnowledgeArticle HelpArticle(Call call) =>
        articles.FirstOrDefault(a => a.Key == call.Value("key")) ?? throw new Fail(404, "not_found", "No such article.");
}
