/*
 * Keeps read snapshots in SecureStore under digested keys and treats any load failure as a cache
 * miss. Saves and clears are serialized by this class's own semaphore.
 */
using System.Security.Cryptography;
using ObbeLio.Core;

namespace ObbeLio.Windows.Infrastructure;

internal sealed class WindowsReadSnapshots : IReadSnapshotStore
{
    private readonly SecureStore store;
    private readonly SemaphoreSlim gate;
    public WindowsReadSnapshots(SecureStore store) { this.store = store; gate = new SemaphoreSlim(1, 1); }
    private static string Key(string scope, string key) => "readcache-v1-" + ScopedReadCache.Digest(scope + "\n" + key);

    public async Task<ReadSnapshot?> LoadAsync(string scope, string key, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Checking the stored Scope and Key means a shared digest never returns another pair's
        // snapshot.
        try { var snapshot = await store.ReadAsync<ReadSnapshot>(Key(scope, key)); return snapshot?.Scope == scope && snapshot.Key == key ? snapshot : null; }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException) { return null; }
    }

    public async Task SaveAsync(ReadSnapshot snapshot, Func<bool> valid, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            // Payloads over 700,000 are skipped. Passing valid on re-checks it just before commit,
            // and pruning keeps at most 32 files and 8 MiB.
            if (!valid() || snapshot.Payload.Length > 700_000) return;
            await store.SaveAsync(Key(snapshot.Scope, snapshot.Key), snapshot, valid);
            await Task.Run(() => store.PruneReads(32, 8 * 1024 * 1024));
        }
        finally { gate.Release(); }
    }

    public async Task ClearAsync()
    {
        await gate.WaitAsync();
        try { await Task.Run(store.ClearReads); }
        finally { gate.Release(); }
    }
}
