/*
 * Caches read results per key in memory, falling back to a persisted snapshot and then to a
 * caller-supplied fetch, with all shared state guarded by one lock. ReadAsync returns fresh
 * entries directly. It returns stale entries at once while a single background refresh per key
 * runs, and otherwise waits on that refresh. Each background load captures the scope and
 * generation current when it starts. SetScope, Invalidate and Dispose bump the generation and
 * cancel the lifetime token, so an older load cannot commit to memory or remove a newer flight.
 * Memory is bounded by entry count and payload bytes, evicting the least recently touched entry
 * first.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ObbeLio.Core;

/// <summary>
/// Memory above disk. Entries carry the account generation; switching scope clears
/// memory before readers observe new bytes.
/// </summary>
public sealed partial class ScopedReadCache(
    IReadSnapshotStore? store = null,
    Func<DateTimeOffset>? clock = null) : IDisposable
{
    private readonly object gate = new();
    private readonly IReadSnapshotStore? store = store;
    private readonly Func<DateTimeOffset> clock = clock ?? (() => DateTimeOffset.UtcNow);
    /// <summary>
    /// Cached values by key, each with its serialized payload, the time it was obtained and a
    /// recency stamp.
    /// </summary>
    private readonly Dictionary<string, Entry> entries = [];
    /// <summary>
    /// Loads in progress by key, so concurrent readers of one key share a single LoadOrFetch task.
    /// </summary>
    private readonly Dictionary<string, Task<object?>> flights = [];
    /// <summary>
    /// Per-key failure count and the time until which a stale entry is served without starting a
    /// new refresh.
    /// </summary>
    private readonly Dictionary<string, (int count, DateTimeOffset until)> backoffs = [];
    /// <summary>
    /// Incremented on every reset; a load compares the value it captured against this to find out
    /// whether it is outdated.
    /// </summary>
    private long generation;
    private CancellationTokenSource lifetime = new();
    /// <summary>
    /// Increasing counter stamped on an entry whenever it is read or committed; the lowest stamp is
    /// evicted first.
    /// </summary>
    private long touch;
    /// <summary>
    /// Sum of payload lengths in entries, kept in step by Commit and RemoveLocked.
    /// </summary>
    private int bytes;
    private bool diskReads = true; // false only for one explicit manual refresh
    private string scope = "";

    public event Action<ReadCacheEvent>? Changed;

    public void SetScope(string value)
    {
        lock (gate)
        {
            // Repeating the current scope keeps memory and leaves disk reads as they are.
            if (value == scope) return;
            ResetLocked();
            scope = value;
            diskReads = true;
        }
    }

    /// <summary>
    /// Caller must hold gate. Cancelling the old token stops running fetches and store calls before
    /// every entry, flight and backoff is dropped.
    /// </summary>
    private void ResetLocked()
    {
        generation++;
        lifetime.Cancel();
        lifetime.Dispose();
        lifetime = new();
        entries.Clear();
        flights.Clear();
        backoffs.Clear();
        bytes = 0;
    }

    public void Invalidate()
    {
        // Later loads skip persisted snapshots and go to the server until SetScope switches to a
        // different scope.
        lock (gate) { ResetLocked(); diskReads = false; }
        Emit(new("", ReadCacheEvent.Invalidated));
    }

    /// <summary>Explicit sign-out path: memory and durable snapshots disappear.</summary>
    public async Task ClearAsync()
    {
        // The empty scope makes ReadAsync throw for policy-covered keys until a new scope is set.
        SetScope("");
        if (store is not null) await store.ClearAsync().ConfigureAwait(false);
    }

    public async Task<T> ReadAsync<T>(string key, Func<CancellationToken, Task<T>> fetch, CancellationToken ct)
    {
        var policy = ReadPolicy.For(key);
        // Keys without a policy bypass caching entirely, including the scope check.
        if (policy is null) return await fetch(ct).ConfigureAwait(false);
        Entry? stale;
        Task<object?>? flight;
        lock (gate)
        {
            if (scope.Length == 0) throw new InvalidOperationException("Read caching requires a verified account scope.");
            entries.TryGetValue(key, out stale);
            // Entries older than Retain, or stamped in the future after a clock change, are
            // discarded.
            if (stale is not null &&
                (clock() - stale.At > policy.Retain || clock() < stale.At))
            { RemoveLocked(key); stale = null; }
            if (stale is not null)
            {
                entries[key] = stale with { Touch = ++touch };
                // Example: with Fresh at 30 s, an entry 40 s old is returned here with no refresh
                // if the key is backed off until 10 s from now.
                if (clock() - stale.At < policy.Fresh ||
                    (backoffs.TryGetValue(key, out var b) && clock() < b.until))
                    return (T)stale.Value;
            }
            if (!flights.TryGetValue(key, out flight))
            {
                var owned = scope;
                var version = generation;
                var token = lifetime.Token;
                // The flight runs on the lifetime token, not the caller's, so one caller
                // cancelling does not abort it for the others.
                flight = Task.Run(() => LoadOrFetch(key, policy, fetch, owned, version, token));
                flights[key] = flight;
            }
        }
        // Stale callers do not wait; a failed refresh is observed here so the exception is not
        // left unobserved.
        if (stale is not null) { Observe(flight); return (T)stale.Value; }
        // The caller's token cancels only this wait, not the shared flight.
        return (T)(await flight.WaitAsync(ct).ConfigureAwait(false))!;
    }

    public bool IsFresh(string key)
    {
        lock (gate)
            return entries.TryGetValue(key, out var entry) && ReadPolicy.For(key) is { } policy &&
                   clock() - entry.At < policy.Fresh;
    }

    public DateTimeOffset? SnapshotTime(Func<string, bool> matches)
    {
        lock (gate)
            return entries.Where(x => matches(x.Key)).Min(x => (DateTimeOffset?)x.Value.At);
    }

    // Memory first, then a persisted snapshot still within the policy's Retain age, then the
    // server. A failed fetch backs the key off for 5 s, doubling per failure up to 5 minutes.
    private async Task<object?> LoadOrFetch<T>(string key, ReadPolicy policy, Func<CancellationToken, Task<T>> fetch, string ownedScope, long version, CancellationToken token)
    {
        try
        {
            Entry? held;
            lock (gate) entries.TryGetValue(key, out held);
            // Another load may have committed since ReadAsync looked, so memory is checked again.
            if (held is not null && clock() - held.At < policy.Fresh)
            {
                Emit(new(key, ReadCacheEvent.Memory, held.At));
                return held.Value;
            }
            // Disk is tried only when memory holds nothing. A snapshot outside Retain, stamped in
            // the future, or deserializing to null falls through to the fetch.
            if (held is null && policy.Persist && store is not null && CanReadDisk(ownedScope, version) &&
                await store.LoadAsync(ownedScope, key, token).ConfigureAwait(false) is { } snapshot &&
                clock() - snapshot.At <= policy.Retain && clock() >= snapshot.At &&
                JsonSerializer.Deserialize<T>(snapshot.Payload, ApiJson.Options) is { } saved)
            {
                Commit(key, new Entry(saved, snapshot.Payload, snapshot.At, 0), ownedScope, version);
                Emit(new(key, ReadCacheEvent.Disk, snapshot.At));
                return saved;
            }
            T value;
            try { value = await fetch(token).ConfigureAwait(false); }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                lock (gate)
                {
                    var count = backoffs.TryGetValue(key, out var b) ? b.count + 1 : 1;
                    // Delay is min(300, 5 << min(count - 1, 6)) seconds: 5, 10, 20, 40, 80, 160,
                    // then 320 capped at 300.
                    backoffs[key] = (count, clock() + TimeSpan.FromSeconds(Math.Min(300, 5 << Math.Min(count - 1, 6))));
                }
                Emit(new(key, error is ApiException { StatusCode: 403 } ? ReadCacheEvent.Denied : ReadCacheEvent.RefreshFailed));
                throw;
            }
            var at = clock();
            var payload = JsonSerializer.SerializeToUtf8Bytes(value, ApiJson.Options);
            // A successful fetch resets the failure count.
            lock (gate) backoffs.Remove(key);
            // Throws if the scope or generation changed meanwhile, so an outdated result is
            // neither kept nor saved.
            Commit(key, new Entry(value!, payload, at, 0), ownedScope, version);
            if (policy.Persist && store is not null)
                await store.SaveAsync(new ReadSnapshot(ownedScope, key, at, payload), () => Valid(ownedScope, version), token).ConfigureAwait(false);
            // Updated fires only when an existing memory entry is replaced by different content.
            if (held is not null && !Equivalent(key, held.Payload, payload)) Emit(new(key, ReadCacheEvent.Updated, at));
            return value;
        }
        finally
        {
            // Only this generation's flight is dropped; a reset has already cleared the table.
            lock (gate) if (Valid(ownedScope, version)) flights.Remove(key);
        }
    }

    private bool CanReadDisk(string ownedScope, long version)
        { lock (gate) return diskReads && Valid(ownedScope, version); }

    private bool Valid(string ownedScope, long version)
        { lock (gate) return version == generation && scope == ownedScope; }

    // The command-center snapshot carries its own as_of on every serve;
    // payloads that differ only there count as identical.
    // Everything else compares raw bytes.
    private static bool Equivalent(string path, byte[] before, byte[] after)
    {
        if (before.AsSpan().SequenceEqual(after)) return true;
        if (!path.StartsWith("command-center/", StringComparison.Ordinal)) return false;
        static byte[] Stable(JsonElement root)
        {
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms))
            {
                w.WriteStartObject();
                // Only the top-level as_of is dropped; the root must be a JSON object or
                // enumeration throws.
                foreach (var p in root.EnumerateObject()) if (p.Name != "as_of") p.WriteTo(w);
                w.WriteEndObject();
            }
            return ms.ToArray();
        }
        using var a = JsonDocument.Parse(before);
        using var b = JsonDocument.Parse(after);
        return Stable(a.RootElement).AsSpan().SequenceEqual(Stable(b.RootElement));
    }

    private void Commit(string key, Entry entry, string ownedScope, long version)
    {
        lock (gate)
        {
            if (!Valid(ownedScope, version)) throw new OperationCanceledException();
            RemoveLocked(key);
            // Payloads over 1 MiB are not kept in memory, and any older entry for the key is
            // already gone.
            if (entry.Payload.Length > 1024 * 1024) return;
            entries[key] = entry with { Touch = ++touch };
            bytes += entry.Payload.Length;
            // Evicts until at most 48 entries and 6 MiB of payload remain.
            while (entries.Count > 48 || bytes > 6 * 1024 * 1024)
                RemoveLocked(entries.MinBy(p => p.Value.Touch).Key);
        }
    }

    private void RemoveLocked(string key)
    {
        if (entries.Remove(key, out var entry)) bytes -= entry.Payload.Length;
    }

    // A refresh waited on by nobody must not surface as UnobservedTaskException.
    private static void Observe(Task<object?> task)
        => task.ContinueWith(t => _ = t.Exception, CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);

    private void Emit(ReadCacheEvent value)
    {
        // A throwing handler is ignored so it cannot fail the read that raised the event.
        try { Changed?.Invoke(value); } catch { /* observers never control reads */ }
    }

    public static string Digest(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    public void Dispose()
    {
        lock (gate)
        {
            ResetLocked();
            // ResetLocked left a new token source in place, which is disposed here.
            lifetime.Dispose();
        }
    }

    private sealed record Entry(object Value, byte[] Payload, DateTimeOffset At, long Touch);
}
