/*
 * Tests the read cache that can be attached to ObbeLioApi. Repeat reads come from memory, a write
 * clears the cache, a new cache restores a snapshot saved under the same scope, and a read with no
 * scope is refused. Each test counts the requests the stub server recorded to tell cached reads
 * from real ones.
 */
using ObbeLio.Core;
using ObbeLio.Stubs;

namespace ObbeLio.Core.Tests;

public class ReadCacheTests
{
    /// <summary>
    /// Matches by ordinal path prefix, so a request for "employees" with any query string still
    /// counts as one read of that path.
    /// </summary>
    private static int Reads(ObbeLioServer server, string path) => server.Requests.Count(r => r.Path.StartsWith(path, StringComparison.Ordinal));

    /// <summary>
    /// The scope is set to the digest of the signed-in access token before the cache is attached,
    /// so the first read already has a scope.
    /// </summary>
    private static async Task<(ObbeLioApi, ScopedReadCache)> Cached(ObbeLioServer server, IReadSnapshotStore? store = null)
    {
        var (api, token) = await Harness.SignedIn(server);
        var cache = new ScopedReadCache(store);
        cache.SetScope(OfflinePolicy.Digest(token.AccessToken));
        api.ReadCache = cache;
        return (api, cache);
    }

    [Fact]
    public async Task A_second_read_of_a_cached_path_is_served_without_a_request_and_a_write_invalidates_it()
    {
        var server = new ObbeLioServer();
        var (api, cache) = await Cached(server);
        var events = new List<ReadCacheEvent>();
        cache.Changed += events.Add;

        var first = await api.EmployeesAsync("", default);
        var second = await api.EmployeesAsync("", default);
        // Same, not Equal: the cached read hands back the very object from the first call.
        Assert.Same(first, second);
        Assert.Equal(1, Reads(server, "employees"));

        // Uploading a draft counts as a write, and the test expects it to raise an Invalidated
        // event before the next read goes back to the server.
        await api.UploadDraftAsync(new DraftUpload(Guid.NewGuid(), Guid.NewGuid(), 0, new DraftPayload("basket", [], "")), default);
        Assert.Contains(events, e => e.State == ReadCacheEvent.Invalidated);
        await api.EmployeesAsync("", default);
        Assert.Equal(2, Reads(server, "employees"));
    }

    [Fact]
    public async Task A_new_cache_uses_the_saved_snapshot_of_its_scope()
    {
        var server = new ObbeLioServer();
        var store = new Harness.Snapshots();
        var (api, _) = await Cached(server, store);
        var listed = await api.EmployeesAsync("", default);
        Assert.Single(store.Saved);

        // Snapshot keys are tuples whose first item is the scope they were saved under.
        var scope = store.Saved.Keys.Single().Item1;
        var fresh = new ScopedReadCache(store);
        fresh.SetScope(scope);
        var events = new List<ReadCacheEvent>();
        fresh.Changed += events.Add;
        api.ReadCache = fresh;
        var restored = await api.EmployeesAsync("", default);
        Assert.Equal(listed.Data, restored.Data);
        // The count is still 1 because the fresh cache served the list from the store instead of
        // the server.
        Assert.Equal(1, Reads(server, "employees"));
        Assert.Contains(events, e => e.State == ReadCacheEvent.Disk);

        // A different scope does not match the saved snapshot, so the next read goes to the
        // server.
        fresh.SetScope("someone else");
        await api.EmployeesAsync("", default);
        Assert.Equal(2, Reads(server, "employees"));
    }

    [Fact]
    public async Task Reading_without_a_scope_is_refused()
    {
        var (api, cache) = await Cached(new ObbeLioServer());
        // An empty scope makes the read throw InvalidOperationException.
        cache.SetScope("");
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.EmployeesAsync("", default));
    }
}
