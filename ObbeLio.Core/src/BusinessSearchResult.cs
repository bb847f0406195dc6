/*
 * Immutable records pair search hits (resource, numeric id, title, detail) with a read-only list
 * holding them.
 */
namespace ObbeLio.Core;

public sealed record BusinessSearchHit(string Resource, long Id, string Title, string Detail);
public sealed record BusinessSearchResult(IReadOnlyList<BusinessSearchHit> Data);
