/*
 * Keeps the point-of-sale basket, the cached product catalogue and the draft outbox for the
 * signed-in company user, and pushes queued drafts to the server. InitializeDrafts clears
 * per-owner state when the owner changes, then restores that owner's catalogue cache and saved
 * basket. LoadCatalogue fetches a page online and merges it into the cache, or filters the cache
 * offline when a verified-session lease allows it. Every basket edit goes through SaveBasket,
 * which snapshots the fields, writes a SavedBasket under basketSaveLock and hands it to
 * RecoverBasketQueue. BackgroundSync re-verifies the session, re-queues a pending saved basket
 * under the same lock and pumps the outbox, and it moves to offline or paused states on failures.
 * DrawBasket rebuilds the basket controls, whose edits are gated by RetailTableEventCanMutate.
 */
using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ObbeLio.Core;
using ObbeLio.Windows.Infrastructure;

namespace ObbeLio.Windows;

public sealed partial class MainWindow
{
    /// <summary>
    /// Stores an offline lease holding the session, a digest of the token and the verification
    /// time; LoadCatalogue later reads it back under the same key through OfflinePolicy.CanOpen.
    /// </summary>
    async Task RememberSession(CurrentSession value, SavedToken token)
    {
        // A caller that awaited while the sign-in changed must not configure the read scope or
        // overwrite the lease with a stale session.
        if (!ReferenceEquals(activeToken, token)) return;
        var now = DateTimeOffset.UtcNow;
        ConfigureReadScope(value, token, now);
        await store.SaveAsync("verified-session", new OfflineLease(value, OfflinePolicy.Digest(token.Token), now),
            () => ReferenceEquals(activeToken, token) && !signingOut);
    }

    async Task InitializeDrafts()
    {
        if (session is null) return;
        var owner = new DraftOwner(session.Company.Id, session.UserId);
        // These values are captured before any await; after each store read, a changed
        // SessionOwner means another session took over, so the method throws
        // OperationCanceledException instead of mixing the two owners' data.
        var sessionOwner = SessionOwner;
        var catalogueKey = CatalogueKey;
        var basketKey = BasketKey;
        // A repeated call for the same owner keeps the in-memory basket. Because loadedOwner is
        // set before the reads, a later call for that owner also returns here even if this call
        // threw.
        if (loadedOwner == owner) return;
        loadedOwner = owner;
        // Every piece of per-owner basket state is reset before loading, so nothing from the
        // previous owner survives into this one.
        basket.Clear();
        products = Array.Empty<ProductRow>();
        catalogueCache = null;
        basketOperation = Guid.NewGuid();
        uncertainSale = false;
        retailScannerCursor = null;
        heldRetailBaskets = Array.Empty<HeldRetailBasket>();
        // Without the drafts.sync capability there is no outbox, so SaveBasket writes baskets with
        // NeedsQueue false and nothing is queued.
        outbox = Allowed("drafts.sync")
            ? new DraftOutbox(owner, new Infrastructure.EncryptedDraftQueueStore(store, owner))
            : null;
        var cache = await store.ReadAsync<CatalogueCache>(catalogueKey);
        if (sessionOwner != SessionOwner) throw new OperationCanceledException();
        // A cache written for another owner is dropped before the throw, so it is never shown to
        // this owner.
        catalogueCache = cache?.Owner == owner ? cache : null;
        if (cache is not null && cache.Owner != owner)
            throw new InvalidOperationException("Cached catalogue owner does not match.");
        var saved = await store.ReadAsync<SavedBasket>(basketKey);
        if (sessionOwner != SessionOwner) throw new OperationCanceledException();
        if (saved is not null)
        {
            // Restores the basket exactly as last saved, including its draft id, uncertain flag,
            // scanner cursor and held baskets.
            basket.AddRange(saved.Lines);
            basketOperation = saved.OperationId;
            uncertainSale = saved.Uncertain;
            retailScannerCursor = saved.Scanner;
            heldRetailBaskets = saved.Holds ?? Array.Empty<HeldRetailBasket>();
            // If the last save was interrupted before queuing finished, NeedsQueue is still true
            // and the snapshot is queued now.
            await RecoverBasketQueue(saved, basketKey, outbox);
        }
    }

    async Task LoadCatalogue(CancellationToken ct)
    {
        if (!offlineMode)
        {
            try
            {
                var state = CurrentWorkspace?.State as RetailCatalogueState;
                // Paging and category come from the current RetailCatalogueState, and the page
                // defaults to 1 when there is no such state.
                var page = await api!.ProductsAsync(pageSearch, state?.Page ?? 1, ct, state?.CategoryId);
                ct.ThrowIfCancellationRequested();
                products = page.Data;
                if (CurrentWorkspace?.State is RetailCatalogueState loaded)
                {
                    loaded.Total = page.Total;
                    loaded.PerPage = page.PerPage;
                    loaded.Categories = page.Categories ?? [];
                }
                // Fresh rows come first, so DistinctBy keeps them over cached rows with the same
                // Id, and the cache is capped at 1000. For example, 50 fresh rows plus 990 cached
                // rows with 10 shared ids give 1030 distinct rows, and the first 1000 are kept.
                var merged = page.Data.Concat(catalogueCache?.Products ?? Array.Empty<ProductRow>())
                    .DistinctBy(x => x.Id).Take(1000).ToArray();
                catalogueCache = new(new DraftOwner(session!.Company.Id, session.UserId), DateTimeOffset.UtcNow, merged);
                await store.SaveAsync(CatalogueKey, catalogueCache);
                return;
            }
            catch (Exception error) when (OfflinePolicy.IsConnectionFailure(error) && !ct.IsCancellationRequested)
            {
                // Only connection failures that did not come from cancellation switch to offline
                // mode and fall through to the cache; any other error propagates.
                offlineMode = true;
            }
        }
        // Offline access needs a lease that is still valid for the active token, even if a cache
        // exists.
        var lease = await store.ReadAsync<OfflineLease>("verified-session");
        if (activeToken is null || !OfflinePolicy.CanOpen(lease, activeToken.Token, activeToken.ExpiresAt, DateTimeOffset.UtcNow))
            throw new InvalidOperationException("Connect and sign in to renew offline catalogue access.");
        if (catalogueCache is null)
            throw new InvalidOperationException("No catalogue has been saved on this PC yet. Open Sell while online first.");
        var search = pageSearch.Trim();
        // The offline search runs over the whole cache with no paging. An empty search matches
        // everything, name and SKU use case-insensitive substring matching, and barcodes must
        // match exactly.
        products = catalogueCache.Products.Where(x => search.Length == 0
            || x.Name.Contains(search, StringComparison.OrdinalIgnoreCase)
            || x.Sku.Contains(search, StringComparison.OrdinalIgnoreCase)
            || x.Barcode == search
            || x.Barcodes?.Contains(search) == true).ToArray();
    }

    async Task UpdateConnectionLabel()
    {
        if (session is null) return;
        // Without an outbox both the queue and the sync-time parts stay empty. For example,
        // offline with 2 pending drafts and no conflicts the label reads "Offline · cached
        // catalogue and drafts | 2 drafts waiting | 0 need review".
        var status = outbox is null ? null : await outbox.StatusAsync();
        var queue = status is null ? "" : $" | {status.Pending} drafts waiting | {status.Conflicts} need review";
        var synced = status?.LastSyncedAt is { } time ? $" | Draft synced {time.ToLocalTime():HH:mm}" : "";
        ConnectionLabel.Text = (offlineMode ? "Offline · cached catalogue and drafts"
            : draftSyncPaused ? "Online · draft sync paused" : "Online") + queue + synced;
    }

    async Task BackgroundSync(bool manual = false)
    {
        // backgroundBusy stops runs from overlapping and is cleared in the finally block, so a run
        // that returns early here leaves it untouched.
        if (backgroundBusy || session is null || activeToken is null || signingOut || !SessionButton.IsEnabled) return;
        backgroundBusy = true;
        // The token, outbox, owner and key are captured at the start so that later switches can be
        // detected against them while awaits are pending.
        var ct = connectionLifetime.Token;
        var queue = outbox;
        var owner = new DraftOwner(session.Company.Id, session.UserId);
        var key = BasketKey;
        // Only a manual run resumes a sync that a 401 or 403 during upload had paused.
        if (manual) draftSyncPaused = false;
        try
        {
            var token = activeToken;
            // A token that has already expired locally ends the read session without a network
            // call.
            if (token.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                await ExpireReadSession(token, "Your device session expired. Sign in again.");
                return;
            }
            CurrentSession current;
            try { current = await VerifySession(ct, force: true); }
            catch (ApiException error) when (DeviceSessionPolicy.IsSessionRejection(error))
            {
                await ExpireReadSession(token, error.Message);
                return;
            }
            ct.ThrowIfCancellationRequested();
            // The outer generic catch handles this throw and shows it in the connection label.
            if (new DraftOwner(current.Company.Id, current.UserId) != owner)
                throw new InvalidOperationException("The server returned a different draft owner. Sync is paused.");
            var previousScope = readScope;
            session = current;
            offlineMode = false;
            await RememberSession(current, token);
            ct.ThrowIfCancellationRequested();
            // RememberSession reconfigures readScope, so a changed scope means the shell and the
            // current area must be rebuilt with the new session.
            if (previousScope != readScope)
            {
                ApplySession();
                await LoadArea(null);
            }
            ct.ThrowIfCancellationRequested();
            if (queue is null)
            {
                await UpdateConnectionLabel();
                return;
            }
            // This checks the capabilities just returned by the server, not the decision that
            // created the outbox in InitializeDrafts.
            if (!current.Capabilities.Contains("drafts.sync"))
            {
                await UpdateConnectionLabel();
                return;
            }
            if (draftSyncPaused)
            {
                await UpdateConnectionLabel();
                return;
            }
            // The same lock is shared with SaveBasket, so re-queuing a saved basket never
            // interleaves with a save to the same key.
            await basketSaveLock.WaitAsync(ct);
            try
            {
                var queuedSaved = await store.ReadAsync<SavedBasket>(key);
                if (queuedSaved is not null)
                    await RecoverBasketQueue(queuedSaved, key, queue);
            }
            finally { basketSaveLock.Release(); }
            try
            {
                // Each upload re-checks the owner and the outbox identity, so a switch of account
                // or outbox during the pump cancels the remaining uploads.
                await queue.PumpAsync(owner, async (upload, cancellation) =>
                {
                    cancellation.ThrowIfCancellationRequested();
                    if (session is null || new DraftOwner(session.Company.Id, session.UserId) != owner
                        || queue != outbox)
                        throw new OperationCanceledException(cancellation);
                    return await api!.UploadDraftAsync(upload, cancellation);
                }, ct);
            }
            catch (ApiException error) when (error.StatusCode is 401 or 403)
            {
                // If the rejection is confirmed the session has been handled there; otherwise sync
                // stays paused until a manual run.
                if (await ConfirmSessionRejection(error, token, ct)) return;
                ct.ThrowIfCancellationRequested();
                draftSyncPaused = true;
            }
            await UpdateConnectionLabel();
            return;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
        catch (Exception error) when (OfflinePolicy.IsConnectionFailure(error))
        {
            offlineMode = true;
            await UpdateConnectionLabel();
            return;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Any other failure is only reported in the label, and the saved basket and outbox
            // entries remain.
            ConnectionLabel.Text = "Draft sync paused. Local drafts are preserved. " + Friendly(error);
        }
        finally { backgroundBusy = false; }
    }

    async Task AddProduct(ProductRow product)
    {
        // During a basket switch the scan is ignored silently; during checkout, an uncertain sale
        // or a pending collection a notice explains why instead.
        if (changingRetailBasket) return;
        if (uncertainSale || checkoutBusy || retailCollectionPending)
        {
            await ShowNoticeAsync("Check the current sale", "Review its payment, or hold a pending Dalnomex Pay sale to serve the next customer.");
            return;
        }
        try
        {
            var index = basket.FindIndex(x => x.ProductId == product.Id);
            if (index >= 0)
            {
                // Each scan adds 1 to the quantity, which is capped at 100000; for example, a line
                // at 99999.5 would reach 100000.5, so it is rejected.
                if (basket[index].Quantity + 1 > 100000m)
                {
                    await ShowNoticeAsync("Quantity", "Enter a quantity up to 100,000 per line.");
                    return;
                }
                basket[index] = basket[index] with { Quantity = basket[index].Quantity + 1 };
            }
            else
            {
                // The 200 limit counts distinct products, so it is checked only when adding a new
                // line.
                if (basket.Count >= 200)
                {
                    await ShowNoticeAsync("Basket limit", "A draft can contain up to 200 different products.");
                    return;
                }
                // A new line starts at quantity 1 with no discount and captures the product's
                // current price and version.
                basket.Add(new(product.Id, product.Name, product.Sku, product.Price, 1, 0, product.Version));
            }
            await SaveBasket();
            DrawBasket();
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        { await ShowNoticeAsync("Draft needs attention", Friendly(error)); }
    }

    async Task SaveBasket()
    {
        if (session is null) return;
        var key = BasketKey;
        var queue = outbox;
        // The fields are snapshotted before waiting for the lock, so the saved record reflects the
        // basket at call time even if edits happen while waiting.
        var lines = basket.ToArray();
        var draftId = basketOperation;
        var uncertain = uncertainSale;
        var scanner = retailScannerCursor;
        var holds = heldRetailBaskets;
        await basketSaveLock.WaitAsync();
        try
        {
            // Each save gets a fresh SnapshotId, which becomes the queue operation id, so every
            // save queues as a separate operation. NeedsQueue is true only when an outbox exists
            // and the sale is not uncertain.
            var saved = new SavedBasket(draftId, lines, uncertain, Guid.NewGuid(), queue is not null && !uncertain,
                scanner, holds);
            // The record is written with NeedsQueue still set, so a crash before queuing leaves it
            // for InitializeDrafts or BackgroundSync to retry.
            await store.SaveAsync(key, saved);
            await RecoverBasketQueue(saved, key, queue);
            await UpdateConnectionLabel();
        }
        finally { basketSaveLock.Release(); }
    }

    async Task RecoverBasketQueue(SavedBasket saved, string key, DraftOutbox? queue)
    {
        if (!saved.NeedsQueue || queue is null || saved.Uncertain) return;
        await queue.QueueBasketAsync(saved.OperationId, saved.Lines, "",
            operationId: saved.SnapshotId);
        // The flag is cleared only after QueueBasketAsync returns; if queuing throws, the stored
        // record keeps NeedsQueue true.
        await store.SaveAsync(key, saved with { NeedsQueue = false });
    }

    void DrawBasket()
    {
        if (basketPanel is null || basketSummary is null) return;
        if (retailBasketInfo is not null)
            retailBasketInfo.Text = $"{basket.Count} {(basket.Count == 1 ? "line" : "lines")}  ·  Basket {basketOperation.ToString("N")[..8].ToUpperInvariant()}";
        basketPanel.Children.Clear();
        basketSummary.Children.Clear();
        if (basket.Count == 0)
            basketPanel.Children.Add(UI.Muted("Scan or select an item to start a sale."));
        // The loop runs over a copy because the handlers it wires up change the basket list.
        foreach (var line in basket.ToArray())
        {
            var quantity = new NumberBox { Header = "Quantity", Minimum = .001, Maximum = 100000, Value = (double)line.Quantity,
                Width = 120, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
            quantity.IsEnabled = !uncertainSale && !checkoutBusy && !retailCollectionPending;
            ToolTipService.SetToolTip(quantity, "Up to three decimal places");
            quantity.ValueChanged += async (sender, e) =>
            {
                if (!RetailTableEventCanMutate()) return;
                if (double.IsNaN(e.NewValue) || e.NewValue <= 0 || e.NewValue > 100000) return;
                // Quantities are rounded to 3 decimals, away from zero; for example, 1.23456
                // becomes 1.235. The rounded value is written back at low priority, and that
                // second event already matches its rounded value, so no further write-back is
                // queued.
                var value = (decimal)Math.Round(e.NewValue, 3, MidpointRounding.AwayFromZero);
                if (value != (decimal)e.NewValue)
                    _ = DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
                    { if (RetailTableEventCanMutate()) quantity.Value = (double)value; });
                // Lines are looked up by ProductId when the event fires, because earlier removals
                // can shift their indices.
                var existing = basket.FindIndex(x => x.ProductId == line.ProductId);
                try { if (existing >= 0) { basket[existing] = basket[existing] with { Quantity = value }; await SaveBasket(); await RefreshRetailBasket(); } }
                catch (Exception error) when (error is not OutOfMemoryException) { await ShowNoticeAsync("Draft needs attention", Friendly(error)); }
            };
            var unitPrice = UI.Muted(Money.Format(line.UnitPrice) + " each");
            // The per-line total is the basket total of a one-line basket, so it uses the same
            // calculation as UpdateTotal.
            var lineTotal = UI.Text(Money.Format(Money.Calculate([line], 0).Total), 14, true);
            void Remove()
            {
                // The index is found when the button is clicked and used inside the mutation, and
                // LoadArea(null) then rebuilds the view.
                var existing = basket.FindIndex(x => x.ProductId == line.ProductId);
                if (existing >= 0)
                    _ = WriteRetailMutationAsync(async () =>
                    {
                        basket.RemoveAt(existing); await SaveBasket(); await LoadArea(null);
                        RetailStatus("Item removed"); RetailReadyForBarcode();
                    });
            }
            var remove = UI.Action("Remove", Remove, false);
            remove.IsEnabled = !uncertainSale && !checkoutBusy && !retailCollectionPending;
            var editor = UI.Columns((quantity, 1));
            if (retailCanDiscount)
            {
                var discount = new NumberBox { Header = "Discount %", Minimum = 0, Maximum = 100,
                    Value = line.DiscountBasisPoints / 100d, Width = 110 };
                discount.IsEnabled = !uncertainSale && !checkoutBusy && !retailCollectionPending;
                discount.ValueChanged += (sender, e) =>
                {
                    if (!RetailTableEventCanMutate()) return;
                    if (double.IsNaN(e.NewValue) || e.NewValue is < 0 or > 100) return;
                    // The value 12.345 gives 1234.5 basis points, which rounds to 1235, so the box
                    // is reset to 12.35.
                    var value = (int)Math.Round(e.NewValue * 100, MidpointRounding.AwayFromZero);
                    if (Math.Abs(value - e.NewValue * 100) > .001 / 100)
                        _ = DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
                        { if (RetailTableEventCanMutate()) discount.Value = value / 100d; });
                    var existing = basket.FindIndex(x => x.ProductId == line.ProductId);
                    if (existing >= 0)
                        _ = WriteRetailMutationAsync(async () =>
                        { basket[existing] = basket[existing] with { DiscountBasisPoints = value }; await SaveBasket(); lineTotal.Text = Money.Format(Money.Calculate([basket[existing]], 0).Total); await RefreshRetailBasket(); });
                };
                editor = UI.Columns((quantity, 1), (discount, 1));
            }
            // This preview builds on the line captured when the basket was drawn, so it uses that
            // line's discount instead of a discount edited since.
            quantity.ValueChanged += (_, e) =>
            {
                if (RetailTableEventCanMutate() && !double.IsNaN(e.NewValue) && e.NewValue > 0 && e.NewValue <= 100000)
                    lineTotal.Text = Money.Format(Money.Calculate([line with
                    { Quantity = (decimal)Math.Round(e.NewValue, 3, MidpointRounding.AwayFromZero) }], 0).Total);
            };
            basketPanel.Children.Add(UI.Panel(UI.Columns((UI.Text(line.Name, 14, true), 3), (lineTotal, 2), (remove, 2)),
                unitPrice, editor));
        }
        // The summary total controls are recreated on each draw, and UpdateTotal and
        // RefreshRetailBasket write to these new instances.
        retailBasketTotal = UI.Text("", 24, true);
        retailBasketDiscount = UI.Muted("");
        basketSummary.Children.Add(UI.Columns((UI.Muted("Estimate before tax"), 2), (retailBasketTotal, 2)));
        basketSummary.Children.Add(retailBasketDiscount);
        UpdateTotal();
        // While a collection is pending or a sale is uncertain, only the recovery actions are
        // shown and the payment button is left out.
        if (retailCollectionPending)
        {
            basketSummary.Children.Add(UI.Columns(
                (UI.Action("Check Dalnomex Pay", () => _ = OpenCurrentRetailCollection(), true), 1),
                (UI.Action("Hold & start next", () => _ = HoldRetailCollection(), false), 1)));
            return;
        }
        if (uncertainSale)
        {
            basketSummary.Children.Add(UI.Columns(
                (UI.Action("Check sale", () => _ = RecoverSale(false), true), 1),
                (UI.Action("Cancel if not sent", () => _ = RecoverSale(true), false), 1)));
            return;
        }
        var payment = UI.Action("Review payment   F9", () => _ = Checkout(), true);
        payment.IsEnabled = CanReviewRetail;
        payment.MinHeight = 44; payment.HorizontalAlignment = HorizontalAlignment.Stretch;
        basketSummary.Children.Add(payment);
    }

    /// <summary>
    /// Basket controls change the draft only while the sell tab is shown and no checkout, uncertain
    /// sale, pending collection or basket switch holds it.
    /// </summary>
    bool RetailTableEventCanMutate() =>
        !changingRetailBasket && !checkoutBusy && !uncertainSale && !retailCollectionPending && selectedWorkspace?.Route == "sell";

    bool CanSwitchBasket => session is not null && !changingRetailBasket && !checkoutBusy && !uncertainSale && !retailCollectionPending;

    /// <summary>
    /// Reviewing payment also needs at least one line, the checkout right and an online connection.
    /// </summary>
    bool CanReviewRetail => basket.Count > 0 && retailCanCheckout && !offlineMode && CanSwitchBasket;

    /// <summary>
    /// Updates the total and header in place without rebuilding the line controls, which keeps the
    /// focus on the edited box.
    /// </summary>
    Task RefreshRetailBasket()
    {
        UpdateTotal();
        if (retailBasketInfo is not null)
            retailBasketInfo.Text = $"{basket.Count} {(basket.Count == 1 ? "line" : "lines")}  ·  Basket {basketOperation.ToString("N")[..8].ToUpperInvariant()}";
        return Task.CompletedTask;
    }

    async Task WriteRetailMutationAsync(Func<Task> write)
    {
        if (!RetailTableEventCanMutate()) return;
        // While this flag is set, RetailTableEventCanMutate is false and AddProduct returns early,
        // so other basket events are ignored until the write finishes.
        changingRetailBasket = true;
        try { await write(); }
        catch (Exception error) when (error is not OutOfMemoryException) { await ShowNoticeAsync("Draft needs attention", Friendly(error)); }
        finally { changingRetailBasket = false; }
    }

    void RetailStatus(string text)
    {
        if (retailScanStatus is not null) retailScanStatus.Text = text;
    }

    void RetailReadyForBarcode() => retailSearch?.Focus(FocusState.Programmatic);

    void UpdateTotal()
    {
        if (retailBasketTotal is null || retailBasketDiscount is null) return;
        var total = Money.Calculate(basket, 0);
        retailBasketTotal.Text = Money.Format(total.Total);
        retailBasketDiscount.Text = "Item discounts  " + Money.Format(total.Discount);
        // The discount line is hidden when no item discount applies.
        retailBasketDiscount.Visibility = total.Discount > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
