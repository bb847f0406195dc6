/*
 * Two immutable records: a deadline source citing a clause and page, and a coverage summary.
 */
using System.Text.Json;

namespace ObbeLio.Core;

public sealed record DeadlineSource(long Id, string Title, string Uri, string Clause, JsonElement Page);
public sealed record DeadlineCoverage(long Id, string Summary);
