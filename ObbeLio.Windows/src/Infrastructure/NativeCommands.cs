/*
 * Runs the app's server writes (retail settings actions, retail tasks, product saves, record
 * saves, payment collections, money requests and sales) behind a recovery marker. Each marker is
 * saved in the secure store under a per-connection key before the request goes out. A new action
 * of the same kind is refused while its marker remains. The matching Check method asks the server
 * about the saved operation id, and can ask it to cancel. Most checks remove the marker once the
 * server confirms the outcome, but sales and collections are cleared by explicit Acknowledge
 * calls. Records and collections keep arrays of markers, so several can be open at once.
 */
using ObbeLio.Core;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace ObbeLio.Windows.Infrastructure;

internal sealed class NativeCommands(SecureStore store)
{
    private readonly SecureStore _store = store;
    /// <summary>
    /// Each gate admits one caller at a time. Money, retail (sales and collections), records,
    /// products, retail tasks and retail settings each have their own gate, so a slow call of one
    /// kind does not block another kind.
    /// </summary>
    private readonly SemaphoreSlim moneyGate = new(1, 1);
    private readonly SemaphoreSlim retailGate = new(1, 1);
    private readonly SemaphoreSlim recordsGate = new(1, 1);
    private readonly SemaphoreSlim productsGate = new(1, 1);
    private readonly SemaphoreSlim retailTasksGate = new(1, 1);
    private readonly SemaphoreSlim retailAdminGate = new(1, 1);
    /// <summary>
    /// Returns null when no retail settings action awaits a check. The key comes from the
    /// connection, so each connection keeps its own marker.
    /// </summary>
    public Task<PendingRetailAdmin?> PendingRetailAdmin(NativeConnection owner) => _store.ReadAsync<PendingRetailAdmin>(owner.Key("retail-admin"));
    /// <summary>
    /// Saves a marker with a fresh operation id and the normalized barcode, then sends the command
    /// under that id. It checks the receipt against the marker and removes the marker on success.
    /// The gate is held for the whole call, so a second action waits instead of racing the marker
    /// check.
    /// </summary>
    public async Task<RetailAdminReceipt> RetailAdmin(NativeConnection owner, RetailAdminRequest request, CancellationToken ct)
    {
        await retailAdminGate.WaitAsync(ct);
        try
        {
            // A new action is refused while the previous one's outcome is unknown.
            // CheckRetailAdmin is what clears that state.
            PendingRetailAdmin? existing = await PendingRetailAdmin(owner);
            if (existing is not null)
                throw new InvalidOperationException("Check the previous retail settings action first.");
            Guid operation = Guid.NewGuid();
            // A barcode value that is missing or is not a string becomes null. For example, "
            // ab-12 3" is stored as "AB123".
            PendingRetailAdmin pending = new(operation, request.Kind, request.Id, RetailBarcodes.Normalize(request.Values.GetValueOrDefault("barcode") as string));
            // The marker is written before the request, so a crash or a lost reply after the
            // server acts still leaves an id to check with.
            await _store.SaveAsync(owner.Key("retail-admin"), pending);
            using ObbeLioApi client = owner.Open();
            RetailAdminReceipt receipt;
            // Only the listed status codes start a cancel attempt. Other failures, including
            // network errors, leave the marker for a later CheckRetailAdmin.
            try { receipt = await client.RetailAdminCommandAsync(request, operation, ct); }
            catch (ApiException failure) when (failure.StatusCode is 400 or 409 or 422 or 500)
            {
                // Clear local recovery state only when the saved operation
                // proves that the action was cancelled.
                try
                {
                    // Asks the server to cancel the operation under the same id. It passes
                    // default, so the caller's token cannot stop this recovery step.
                    RetailAdminOperation failed = await client.RetailAdminOperationAsync(
                        operation, true, default);
                    if (failed is { Confirmed: true, Cancelled: true })
                        _store.Remove(owner.Key("retail-admin"));
                }
                catch (Exception recovery) when (recovery is ApiException or
                    HttpRequestException or IOException or OperationCanceledException)
                {
                    // Keep the marker until the server gives a conclusive answer.
                }
                // Rethrows the original failure whether or not the marker was cleared.
                throw;
            }
            // A mismatched receipt throws before the removal, so the marker stays for a later
            // check.
            VerifyRetailAdmin(pending, receipt);
            _store.Remove(owner.Key("retail-admin"));
            return receipt;
        }
        finally { retailAdminGate.Release(); }
    }
    /// <summary>Barcodes are kept without spaces or dashes, in upper case.</summary>
    private static class RetailBarcodes
    {
        public static string? Normalize(string? barcode) =>
            barcode is null ? null : string.Concat(barcode.Where(c => !char.IsWhiteSpace(c) && c != '-')).ToUpperInvariant();
    }
    /// <summary>
    /// Accepts a receipt only if its kind matches and its id is positive. For remove-barcode, the
    /// id must also equal the requested id, so a pending remove-barcode with id 7 and a receipt id
    /// of 8 throws.
    /// </summary>
    private static void VerifyRetailAdmin(PendingRetailAdmin pending, RetailAdminReceipt receipt)
    {
        if (receipt.Kind != pending.Kind || receipt.Id <= 0 ||
            (pending.Kind == "remove-barcode" && receipt.Id != pending.Id))
            throw new InvalidDataException("The server returned a different retail settings action.");
    }
    /// <summary>
    /// With no marker, returns a confirmed, cancelled result with no receipt, so callers see
    /// nothing pending. Otherwise it queries the saved operation, or asks to cancel it when cancel
    /// is set. The marker is removed only when the server confirms and either cancelled the action
    /// or returned a matching receipt.
    /// </summary>
    public async Task<RetailAdminOperation> CheckRetailAdmin(NativeConnection owner, bool cancel, CancellationToken ct)
    {
        await retailAdminGate.WaitAsync(ct);
        try
        {
            PendingRetailAdmin? pending = await PendingRetailAdmin(owner);
            if (pending is null) return new RetailAdminOperation(true, true, null);
            using ObbeLioApi client = owner.Open();
            RetailAdminOperation result = await client.RetailAdminOperationAsync(pending.Operation, cancel, ct);
            // Verification runs before removal, so a mismatched receipt throws and leaves the
            // marker in place.
            if (result.Receipt is not null) VerifyRetailAdmin(pending, result.Receipt);
            if (result.Confirmed && (result.Cancelled || result.Receipt is not null)) _store.Remove(owner.Key("retail-admin"));
            return result;
        }
        finally { retailAdminGate.Release(); }
    }
    public Task<PendingRetailTask?> PendingRetailTask(NativeConnection owner) =>
        _store.ReadAsync<PendingRetailTask>(owner.Key("retail-task"));

    /// <summary>
    /// Follows the same marker flow as RetailAdmin, keyed on kind and subject id. Here only 400 and
    /// 422 trigger a cancel attempt, and that cancel query passes the caller's token.
    /// </summary>
    public async Task<RetailTaskReceipt> RetailTask(
        NativeConnection owner, RetailTaskRequest input, CancellationToken ct)
    {
        await retailTasksGate.WaitAsync(ct);
        try
        {
            if (await PendingRetailTask(owner) is not null)
                throw new InvalidOperationException("Check the previous retail action first.");
            Guid operation = Guid.NewGuid();
            await _store.SaveAsync(owner.Key("retail-task"),
                new PendingRetailTask(operation, input.Kind, input.SubjectId));
            using ObbeLioApi client = owner.Open();
            RetailTaskReceipt receipt;
            try
            {
                receipt = await client.RetailTaskAsync(input, operation, ct);
            }
            catch (ApiException failure) when (failure.StatusCode is 400 or 422)
            {
                try
                {
                    RetailTaskOperation failed = await client.RetailTaskOperationAsync(
                        operation, true, ct);
                    if (failed is { Confirmed: true, Cancelled: true })
                        _store.Remove(owner.Key("retail-task"));
                }
                catch (Exception recovery) when (recovery is ApiException or
                    HttpRequestException or IOException or OperationCanceledException)
                {
                    // Keep the marker until the server gives a durable answer.
                }
                throw;
            }
            // A return must come back with a total. A return receipt with a null total throws even
            // when kind and subject match, and the marker is kept.
            if (receipt.Kind != input.Kind || receipt.SubjectId != input.SubjectId ||
                (input.Kind == "return" && receipt.Total is null))
                throw new InvalidDataException("The server returned a different retail action.");
            _store.Remove(owner.Key("retail-task"));
            return receipt;
        }
        finally { retailTasksGate.Release(); }
    }

    public async Task<RetailTaskOperation> CheckRetailTask(
        NativeConnection owner, bool cancel, CancellationToken ct)
    {
        await retailTasksGate.WaitAsync(ct);
        try
        {
            PendingRetailTask? pending = await PendingRetailTask(owner);
            if (pending is null) return new RetailTaskOperation(true, true, null);
            using ObbeLioApi client = owner.Open();
            RetailTaskOperation result = await client.RetailTaskOperationAsync(pending.Operation, cancel, ct);
            // Applies the same receipt checks as RetailTask before deciding whether to drop the
            // marker.
            if (result.Receipt is not null && (result.Receipt.Kind != pending.Kind ||
                result.Receipt.SubjectId != pending.SubjectId ||
                (pending.Kind == "return" && result.Receipt.Total is null)))
                throw new InvalidDataException("The server returned a different retail action.");
            if (result.Confirmed && (result.Cancelled || result.Receipt is not null))
                _store.Remove(owner.Key("retail-task"));
            return result;
        }
        finally { retailTasksGate.Release(); }
    }
    public Task<PendingNativeProduct?> PendingProduct(NativeConnection owner) => _store.ReadAsync<PendingNativeProduct>(owner.Key("product"));
    /// <summary>
    /// The marker is removed right after the save succeeds, and the saved result is not compared
    /// against the request. A 422 triggers a cancel query that ignores the caller's token. Any
    /// error from that query except out-of-memory is swallowed, so the caller sees the 422.
    /// </summary>
    public async Task<CatalogueSaved> SaveProduct(NativeConnection owner, long? id, CatalogueSave values, CancellationToken ct)
    {
        await productsGate.WaitAsync(ct);
        try
        {
            if (await PendingProduct(owner) is not null) throw new InvalidOperationException("Check the previous product save first.");
            PendingNativeProduct pending = new(Guid.NewGuid(), id);
            await _store.SaveAsync(owner.Key("product"), pending);
            using ObbeLioApi client = owner.Open();
            try
            {
                CatalogueSaved saved = await client.SaveProductAsync(id, values, pending.Operation, ct);
                _store.Remove(owner.Key("product"));
                return saved;
            }
            catch (ApiException failed) when (failed.StatusCode == 422)
            {
                try { if ((await client.ProductOperationAsync(pending.Operation, true, CancellationToken.None)).Confirmed) _store.Remove(owner.Key("product")); } catch (Exception recovery) when (recovery is not OutOfMemoryException) { }
                throw;
            }
        }
        finally { productsGate.Release(); }
    }
    /// <summary>
    /// Removes the marker on any confirmed answer, without checking a receipt. With no marker, it
    /// returns a fixed result without calling the server.
    /// </summary>
    public async Task<CatalogueOperation> CheckProduct(NativeConnection owner, bool cancel, CancellationToken ct)
    {
        await productsGate.WaitAsync(ct);
        try
        {
            PendingNativeProduct? pending = await PendingProduct(owner);
            if (pending is null) return new CatalogueOperation(true, null, true);
            using ObbeLioApi client = owner.Open();
            CatalogueOperation result = await client.ProductOperationAsync(pending.Operation, cancel, ct);
            if (result.Confirmed) _store.Remove(owner.Key("product"));
            return result;
        }
        finally { productsGate.Release(); }
    }
    /// <summary>
    /// Records keep an array of markers, so saves of different records can be in flight together. A
    /// missing entry reads as an empty list.
    /// </summary>
    public async Task<IReadOnlyList<PendingNativeRecord>> PendingRecords(NativeConnection owner) =>
        await _store.ReadAsync<PendingNativeRecord[]>(owner.Key("records")) ?? [];

    /// <summary>
    /// Only the marker list update runs under the records gate. The request runs outside it, so
    /// other records can be saved meanwhile. A second save for the same resource and id is refused
    /// while its marker exists. Because null ids compare equal, only one new record without an id
    /// can be pending per resource.
    /// </summary>
    public async Task<ResourceSaved> SaveRecord(NativeConnection owner, string resource, long? id,
        Guid draft, string revision, Dictionary<string, object?> values,
        CancellationToken ct, RecordSource? source = null)
    {
        // The operation id is created before waiting, so the marker and the request carry the same
        // id.
        PendingNativeRecord pending = new(Guid.NewGuid(), resource, id, draft, revision, values, source);
        await recordsGate.WaitAsync(ct);
        try
        {
            IReadOnlyList<PendingNativeRecord> existing = await PendingRecords(owner);
            if (existing.Any(p => p.Resource == resource && p.Id == id))
                throw new InvalidOperationException("Check this record's previous save first.");
            await _store.SaveAsync(owner.Key("records"), existing.Append(pending).ToArray());
        }
        finally { recordsGate.Release(); }
        using ObbeLioApi client = owner.Open();
        try
        {
            ResourceSaved result = await client.SaveRecordAsync(resource, id, revision, values,
                pending.Operation, ct, source);
            // ForgetRecord takes the gate again and rewrites the list without this operation.
            await ForgetRecord(owner, pending.Operation);
            return result;
        }
        catch (ApiException failed) when (failed.StatusCode is 409 or 422)
        {
            // A 409 or 422 asks the server to cancel this operation, and CheckRecord drops the
            // marker if the server confirms. Recovery errors other than out-of-memory are
            // swallowed.
            try { await CheckRecord(owner, pending.Operation, true, CancellationToken.None); }
            catch (Exception recovery) when (recovery is not OutOfMemoryException) { }
            throw;
        }
    }

    /// <summary>
    /// Takes the operation id from the caller because several records can be pending. It holds no
    /// gate during the server call and drops the marker only on a confirmed answer.
    /// </summary>
    public async Task<ResourceOperation> CheckRecord(NativeConnection owner, Guid operation, bool cancel, CancellationToken ct)
    {
        using ObbeLioApi client = owner.Open();
        ResourceOperation result = await client.RecordOperationAsync(operation, cancel, ct);
        if (result.Confirmed) await ForgetRecord(owner, operation);
        return result;
    }

    /// <summary>
    /// Reads and rewrites the list under the gate, so a concurrent save's append is not lost. An
    /// operation that is not in the list leaves the list unchanged. It waits without a token, so
    /// caller cancellation cannot skip the removal.
    /// </summary>
    private async Task ForgetRecord(NativeConnection owner, Guid operation)
    {
        await recordsGate.WaitAsync(); try { await _store.SaveAsync(owner.Key("records"),
            (await PendingRecords(owner)).Where(p => p.Operation != operation).ToArray()); }
        finally { recordsGate.Release(); }
    }

    public Task<PendingNativeMoney?> PendingMoney(NativeConnection owner) => _store.ReadAsync<PendingNativeMoney>(owner.Key("money"));
    public Task<PendingNativeSale?> PendingSale(NativeConnection owner) => _store.ReadAsync<PendingNativeSale>(owner.Key("sale"));
    /// <summary>
    /// Collections keep an array of markers keyed by operation id. A missing entry reads as an
    /// empty list.
    /// </summary>
    public async Task<IReadOnlyList<PendingRetailCollection>> PendingRetailCollections(NativeConnection owner) =>
        await _store.ReadAsync<PendingRetailCollection[]>(owner.Key("retail-collections")) ?? [];

    /// <summary>
    /// The caller supplies the operation id, so the same basket can be recognised later. A pending
    /// sale, or an existing collection with that id, is refused. The marker stores the expected
    /// total, the request and the start time before the request is sent. It stays after success
    /// until AcknowledgeRetailCollection removes it.
    /// </summary>
    public async Task<RetailCollection> BeginRetailCollection(NativeConnection owner,
        Guid operation, decimal expected, RetailCollectionRequest request, CancellationToken ct)
    {
        await retailGate.WaitAsync(ct);
        try
        {
            if (await PendingSale(owner) is not null) throw new InvalidOperationException("Check the previous sale first.");
            IReadOnlyList<PendingRetailCollection> existing = await PendingRetailCollections(owner);
            if (existing.Any(x => x.Operation == operation)) throw new InvalidOperationException("Check the original payment request.");
            await _store.SaveAsync(owner.Key("retail-collections"), existing.Append(new PendingRetailCollection(
                operation, expected, request, DateTimeOffset.UtcNow)).ToArray());
            using ObbeLioApi client = owner.Open();
            RetailCollection result = await client.BeginRetailCollectionAsync(request, operation, ct);
            // Checks the result against this operation id and the expected total before returning
            // it.
            result.Verify(operation, expected);
            return result;
        }
        finally { retailGate.Release(); }
    }

    /// <summary>
    /// Queries the collection by its saved operation id. With recover set, a 404 resends the
    /// original request from the marker under the same id. Without recover, the 404 propagates.
    /// This method takes no gate and changes no markers.
    /// </summary>
    public async Task<RetailCollection> CheckRetailCollection(NativeConnection owner,
        PendingRetailCollection pending, bool recover, CancellationToken ct)
    {
        using ObbeLioApi client = owner.Open();
        RetailCollection result;
        try { result = await client.RetailCollectionAsync(pending.Operation, recover, ct); }
        catch (ApiException failure) when (failure.StatusCode == 404 && recover)
        {
            result = await client.BeginRetailCollectionAsync(pending.Request, pending.Operation, ct);
        }
        result.Verify(pending.Operation, pending.ExpectedTotal);
        return result;
    }

    public async Task<RetailSaleReceipt> CompleteRetailCollection(NativeConnection owner,
        PendingRetailCollection pending, CancellationToken ct)
    {
        using ObbeLioApi client = owner.Open();
        RetailSaleReceipt receipt = await client.CompleteRetailCollectionAsync(pending.Operation, ct);
        // The receipt must have a positive id, the expected total and zero change. For example, an
        // expected total of 12.50 with a receipt total of 12.50 and change of 0.50 throws.
        if (receipt.Id <= 0 || receipt.Total != pending.ExpectedTotal || receipt.Change != 0m)
            throw new InvalidDataException("The payment receipt did not match this sale.");
        return receipt;
    }

    /// <summary>
    /// Drops the collection marker for this operation under the retail gate. It waits without a
    /// token, so cancellation cannot skip the removal.
    /// </summary>
    public async Task AcknowledgeRetailCollection(NativeConnection owner, Guid operation)
    {
        await retailGate.WaitAsync(); try
        { await _store.SaveAsync(owner.Key("retail-collections"),
            (await PendingRetailCollections(owner)).Where(x => x.Operation != operation).ToArray()); }
        finally { retailGate.Release(); }
    }
    /// <summary>
    /// The marker is saved after the client opens and before the command is sent. It is removed
    /// only when the receipt says confirmed, so an unconfirmed receipt leaves it for CheckMoney. A
    /// 422 asks the server to cancel the unsent request, ignoring the caller's token, and then
    /// rethrows.
    /// </summary>
    public async Task<DalnomexReceipt> SendMoney(NativeConnection owner, DalnomexReview review, bool payNow, string? password, CancellationToken ct)
    {
        await moneyGate.WaitAsync(ct);
        try
        {
            if (await PendingMoney(owner) is not null) throw new InvalidOperationException("Check your previous money request first.");
            using ObbeLioApi client = owner.Open();
            PendingNativeMoney pending = new(Guid.NewGuid(), review.Action, DateTimeOffset.UtcNow);
            await _store.SaveAsync(owner.Key("money"), pending);
            try
            {
                DalnomexReceipt receipt = await client.DalnomexCommandAsync(review.Quote, payNow, password, pending.Operation, ct);
                if (receipt.Confirmed) _store.Remove(owner.Key("money"));
                return receipt;
            }
            catch (ApiException failed) when (failed.StatusCode == 422)
            {
                try { if ((await client.DalnomexCancelUnsentAsync(pending.Operation, CancellationToken.None)).Confirmed) _store.Remove(owner.Key("money")); } catch (Exception recovery) when (recovery is not OutOfMemoryException) { }
                throw;
            }
        }
        finally { moneyGate.Release(); }
    }

    public async Task<DalnomexReceipt> CheckMoney(NativeConnection owner, bool cancel, CancellationToken ct)
    {
        await moneyGate.WaitAsync(ct);
        try
        {
            PendingNativeMoney? pending = await PendingMoney(owner);
            // With no marker, returns a confirmed placeholder receipt with a NONE status and a
            // message instead of calling the server.
            if (pending is null) return new(true, null, null, 0, null, "NONE", "No request is awaiting confirmation.");
            using ObbeLioApi client = owner.Open();
            // The cancel flag chooses between cancelling the unsent request and only reading its
            // state. Either way, a confirmed answer removes the marker.
            DalnomexReceipt result = cancel ? await client.DalnomexCancelUnsentAsync(pending.Operation, ct)
                : await client.DalnomexOperationAsync(pending.Operation, ct);
            if (result.Confirmed) _store.Remove(owner.Key("money"));
            return result;
        }
        finally { moneyGate.Release(); }
    }

    /// <summary>
    /// Refuses while a previous sale is pending, or while a collection marker exists for this
    /// basket's operation id. That way one basket is not both collected and sold directly. The sale
    /// marker is saved before checkout but is not removed here; AcknowledgeSale clears it after the
    /// caller handles the result.
    /// </summary>
    public async Task<RetailSaleReceipt> Sell(NativeConnection owner, Guid operation,
        RetailCheckoutRequest request, CancellationToken ct)
    {
        await retailGate.WaitAsync(ct);
        try
        {
            if (await PendingSale(owner) is not null) throw new InvalidOperationException("Check your previous sale first.");
            if ((await PendingRetailCollections(owner)).Any(x => x.Operation == operation))
                throw new InvalidOperationException("This basket already has a Dalnomex Pay request. Check its payment status.");
            using ObbeLioApi client = owner.Open();
            await _store.SaveAsync(owner.Key("sale"), new PendingNativeSale(operation, request));
            return await client.CompleteRetailAsync(request, operation, ct);
        }
        finally { retailGate.Release(); }
    }

    /// <summary>
    /// Never removes the marker. With no marker, it returns a fixed result without calling the
    /// server.
    /// </summary>
    public async Task<RetailOperation> CheckSale(NativeConnection owner, bool cancel, CancellationToken ct)
    {
        await retailGate.WaitAsync(ct);
        try
        {
            PendingNativeSale? pending = await PendingSale(owner);
            if (pending is null) return new(false, null, false);
            using ObbeLioApi client = owner.Open();
            return cancel ? await client.CancelRetailOperationAsync(pending.Operation, ct)
                : await client.RetailOperationAsync(pending.Operation, ct);
        }
        finally { retailGate.Release(); }
    }

    /// <summary>
    /// Removes the sale marker without a gate or a server check.
    /// </summary>
    public void AcknowledgeSale(NativeConnection owner) => _store.Remove(owner.Key("sale"));
}
