/*
 * Keeps one draft queue state per owner in the store, keyed by company and user, and refuses to
 * save another owner's state.
 */
using ObbeLio.Core;

namespace ObbeLio.Windows.Infrastructure;

internal sealed class EncryptedDraftQueueStore(SecureStore store, DraftOwner owner) : IDraftQueueStore
{
    private string Key => $"outbox-{owner.CompanyId}-{owner.UserId}";

    public async Task<DraftQueueState?> ReadAsync(CancellationToken ct)
    {
        // Cancellation is checked only here, before the store call, which itself receives no
        // token.
        ct.ThrowIfCancellationRequested();
        return await store.ReadAsync<DraftQueueState>(Key);
    }

    public async Task WriteAsync(DraftQueueState state, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (state.Owner != owner) throw new InvalidOperationException("Wrong draft owner.");
        await store.SaveAsync(Key, state);
    }
}
