/*
 * Builds the retail workspaces of the main window: one view for a single completed sale and one
 * for the till shift. It also runs the phone barcode scanner loop that feeds the checkout basket.
 * Both workspaces first look for a pending retail task on the captured connection, and while one
 * exists they offer only to check or cancel it. RestoreRetailScanner sets retailScannerActive and
 * the cursor, and PollRetailScanner will not poll until both are set. Each poll reads scans past
 * the cursor, adds the matched products to the basket, saves the basket together with the advanced
 * cursor, and only then applies the result in memory.
 */
using ObbeLio.Core;
using ObbeLio.Windows.Infrastructure;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;

namespace ObbeLio.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Loads the sale and draws its header actions, totals, recovery or return action, lines and
    /// notes. feedback is created first so the receipt download can write into it, but it is added
    /// last so its messages appear at the bottom.
    /// </summary>
    private async Task RetailSaleWorkspace(long id, CancellationToken ct)
    {
        if (!Allowed("pos.read")) { Denied(); return; }
        var tab = CurrentWorkspace;
        var sale = await api.RetailSaleAsync(id, ct);
        // The cancellation check follows the await, so a load that is abandoned while in flight
        // leaves the tab title unchanged.
        ct.ThrowIfCancellationRequested(); tab.Title = sale.Reference; tab.Item.Header = sale.Reference;
        var feedback = UI.Muted("");
        ContentArea.Children.Add(UI.Columns((UI.Muted(sale.Customer + " · " + sale.CompletedAt), 3.0),
            (UI.Action("Save PDF receipt", RetailReceiptDownload(sale.Id, tab, feedback), false), 1.0),
            (UI.Action("Help", () => ProductHelp("pos-checkout"), false), 1.0)));
        ContentArea.Children.Add(UI.MetricBand(UI.MetricValue("Sale total", Money.Format(sale.Total, sale.Currency), sale.Status), UI.MetricValue("Tax", Money.Format(sale.Tax, sale.Currency), ""), UI.MetricValue("Change", Money.Format(sale.Change, sale.Currency), "")));
        var owner = CaptureConnection();
        // A pending task takes precedence over returns, so no refund can start while an earlier
        // till action is unresolved. The return button also needs both sale.CanRefund and the
        // pos.refund permission.
        if (await Commands.PendingRetailTask(owner) != null) ContentArea.Children.Add(UI.Panel(UI.Text("Check the previous retail action", 18, true), UI.Action("Check result", () => RecoverRetailTask(owner, false, tab), false), UI.Action("Cancel if not saved", () => RecoverRetailTask(owner, true, tab), false)));
        else if (sale.CanRefund && Allowed("pos.refund")) ContentArea.Children.Add(UI.Action("Return items", async () => await StartRetailReturn(owner, sale, tab), true));
        ShowRetailSale(owner, sale, tab);
        ContentArea.Children.Add(UI.Muted("Cashier · " + sale.Cashier + "   Till · " + sale.Terminal));
        if (!string.IsNullOrWhiteSpace(sale.Notes)) ContentArea.Children.Add(UI.Text(sale.Notes, 14));
        ContentArea.Children.Add(feedback);
    }

    /// <summary>
    /// Unknown method keys are shown as they are rather than failing.
    /// </summary>
    private static string RetailMethod(string key) => key switch
    {
        "cash" => "Cash",
        "card" => "Card",
        "bank_transfer" => "Bank transfer",
        "melopay" => "Dalnomex Pay",
        "mobile_money_verified" => "Mobile money",
        "customer_credit" => "Customer credit",
        _ => key
    };

    private async Task RetailShiftWorkspace(CancellationToken ct)
    {
        if (!Allowed("pos.read")) { Denied(); return; }
        var tab = CurrentWorkspace;
        var owner = CaptureConnection();
        // The pending task is read before the shift loads, so the recovery panel appears above the
        // shift figures.
        var pending = await Commands.PendingRetailTask(owner);
        ContentArea.Children.Add(UI.Columns((UI.Action("Refresh", () => ReloadWorkspace(tab)), 1.0), (UI.Action("Help", () => ProductHelp("pos-checkout")), 1.0)));
        if (pending != null) ContentArea.Children.Add(UI.Panel(UI.Text("Check the previous till action", 18, true), UI.Action("Check result", () => RecoverRetailTask(owner, false, tab), false), UI.Action("Cancel if not saved", () => RecoverRetailTask(owner, true, tab), false)));
        var data = await api.RetailShiftAsync(ct);
        ct.ThrowIfCancellationRequested();
        var shift = data.Shift;
        if (shift is null)
        {
            ContentArea.Children.Add(UI.Panel(UI.Text("Your till is closed", 21, true)));
            // The shift is opened through a fresh client with CancellationToken.None, so it is not
            // tied to the tab's token. The tab reloads only if the connection is unchanged, and
            // failures appear as a notice instead of escaping the click handler.
            if (data.CanManage) ContentArea.Children.Add(UI.Action("Open shift", async () => { try { using var client = owner.Open(); var retail = await client.RetailAsync(CancellationToken.None); await OpenCheckoutShift(owner, retail); if (SameConnection(owner)) ReloadWorkspace(tab); } catch (Exception e) when (e is not OutOfMemoryException) { await ShowNoticeAsync("Checkout shift", Friendly(e)); } }, true));
            return;
        }
        ContentArea.Children.Add(UI.MetricBand(UI.MetricValue("Expected cash", Money.Format(shift.ExpectedCash), ""), UI.MetricValue("Cash sales", Money.Format(shift.CashSales), ""), UI.MetricValue("Cash refunds", Money.Format(shift.CashRefunds), "")));
        ContentArea.Children.Add(UI.Panel(UI.Table(["Opening cash", "Cash added", "Cash removed", "Opened"], [[Money.Format(shift.OpeningCash), Money.Format(shift.CashIn), Money.Format(shift.CashOut), shift.OpenedAt]])));
        // Drawer actions need manage rights and no pending task. The kind string passed
        // ("cash_in", "cash_out", "close") selects the operation.
        if (data.CanManage && pending == null) ContentArea.Children.Add(UI.Actions(UI.Action("Add cash", () => _ = ConfirmCashDrawerAsync(owner, shift, "cash_in", tab)), UI.Action("Remove cash", () => _ = ConfirmCashDrawerAsync(owner, shift, "cash_out", tab)), UI.Action("Close shift", () => _ = ConfirmCashDrawerAsync(owner, shift, "close", tab), true)));
    }

    private void RetailChanged()
    {
        // Marks "sell" and every "retail-" route as stale so they reload after a till change. The
        // prefix test is ordinal.
        foreach (var p in workspaces.Where(p => p.Route == "sell" || p.Route.StartsWith("retail-", StringComparison.Ordinal))) p.Stale = true;
    }

    private async Task RecoverRetailTask(NativeConnection owner, bool cancel, WorkspacePage tab)
    {
        try
        {
            // With cancel true the task is cancelled if it was not saved; with cancel false it is
            // only checked.
            var result = await Commands.CheckRetailTask(owner, cancel, connectionLifetime.Token);
            // The connection may have changed during the await, and a result from an old
            // connection is dropped.
            if (!SameConnection(owner)) return;
            // Only a confirmed result refreshes the views. Otherwise the user is told to keep the
            // original operation.
            if (result.Confirmed) { RetailChanged(); ReloadWorkspace(tab); }
            else await ShowNoticeAsync("Till action", "The result is still being checked. Keep the original operation.");
        }
        catch (Exception e) when (e is not OutOfMemoryException) { await ShowNoticeAsync("Till action", Friendly(e)); }
    }

    private async Task RestoreRetailScanner(long shift, CancellationToken ct)
    {
        // State is reset first, so every early return (offline, no permission, inactive session)
        // leaves the scanner off.
        retailScannerActive = false; retailUnmatchedScan = null;
        if (offlineMode || !Allowed("pos.checkout")) return;
        var owner = CaptureConnection();
        using var client = owner.Open();
        var state = await client.RetailScannerAsync(shift, ct);
        if (!SameConnection(owner)) return;
        if (!state.Active || state.SessionId == null)
        {
            return;
        }
        // A new session id replaces the cursor and starts at the server's LastSequence, so older
        // scans are not replayed. The basket is saved to persist that cursor. For the same session
        // the local cursor is kept.
        if (retailScannerCursor?.SessionId != state.SessionId) { retailScannerCursor = new RetailScannerCursor(state.SessionId, state.LastSequence); await SaveBasket(); }
        retailScannerActive = true;
    }

    private async Task PollRetailScanner(bool skipUnmatched = false)
    {
        // Any busy or uncertain checkout state, offline mode, another route, or an inactive
        // scanner makes this poll a no-op.
        if (changingRetailBasket || retailScanBusy || checkoutBusy || uncertainSale || retailCollectionPending || offlineMode || session == null || !Allowed("pos.checkout") || selectedWorkspace?.Route != "sell" || !retailScannerActive || retailScannerCursor == null) return;
        // retailScanBusy prevents overlapping polls and is cleared in the outer finally.
        retailScanBusy = true;
        var tab = selectedWorkspace;
        var owner = CaptureConnection();
        using var client = owner.Open();
        try
        {
            var batch = await client.RetailScansAsync(retailScannerCursor, connectionLifetime.Token);
            // Tab, connection and checkout state may change during the fetch, so they are checked
            // again before any scan is applied.
            if (!SameConnection(owner) || !ReferenceEquals(selectedWorkspace, tab) || tab.Closed || checkoutBusy || uncertainSale || retailCollectionPending) return;
            // An inactive batch turns the scanner off until RestoreRetailScanner runs again.
            if (!batch.Active)
            {
                retailScannerActive = false;
                return;
            }
            foreach (var scan in batch.Events)
            {
                // Events at or below the cursor were already applied, so a replayed batch adds
                // nothing twice.
                if (scan.Sequence <= retailScannerCursor.Sequence) continue;
                var next = retailScannerCursor.Accept(scan);
                ProductRow? product = null;
                var skip = skipUnmatched && retailUnmatchedScan?.Sequence == scan.Sequence;
                if (!skip)
                {
                    var result = await client.ProductsAsync(scan.Barcode, 1, connectionLifetime.Token);
                    if (!SameConnection(owner) || !ReferenceEquals(selectedWorkspace, tab) || checkoutBusy || uncertainSale || retailCollectionPending) return;
                    // The search can return loose matches, so only an exact primary barcode, an
                    // alternative barcode or a SKU is accepted.
                    product = result.Data.FirstOrDefault(p => p.Barcode == scan.Barcode || (p.Barcodes?.Contains(scan.Barcode) ?? false) || p.Sku == scan.Barcode);
                    // The cursor does not advance, so later scans wait behind this one. For
                    // example, with the cursor at 5 and scans 6 and 7, an unknown 6 leaves the
                    // cursor at 5 until 6 is matched or skipped.
                    if (product == null) { retailUnmatchedScan = scan; RetailStatus("Barcode not found · " + scan.Barcode); if (retailSkipScan != null) retailSkipScan.Visibility = Visibility.Visible; return; }
                }
                // checkoutBusy makes later polls return early and is cleared in the finally below.
                checkoutBusy = true; DrawBasket();
                try
                {
                    await basketSaveLock.WaitAsync(connectionLifetime.Token);
                    try
                    {
                        if (!SameConnection(owner) || !ReferenceEquals(selectedWorkspace, tab)) return;
                        // The basket is edited as a copy, so the in-memory basket is untouched if
                        // the limit checks or the save fail.
                        var lines = basket.ToList();
                        if (product != null)
                        {
                            var index = lines.FindIndex(x => x.ProductId == product.Id);
                            if (index >= 0)
                            {
                                // Adding to a line already at 100000 throws. The general catch
                                // shows the message, and the cursor stays put, so the scan repeats
                                // on the next poll.
                                if (lines[index].Quantity + 1 > 100000m) throw new ArgumentException("This line has reached its maximum quantity.");
                                lines[index] = lines[index] with { Quantity = lines[index].Quantity + 1 };
                            }
                            else
                            {
                                if (lines.Count >= 200) throw new ArgumentException("This basket has reached 200 products.");
                                lines.Add(new BasketLine(product.Id, product.Name, product.Sku, product.Price, 1, 0, product.Version));
                            }
                        }
                        // The basket is saved with the next cursor, so after a restart the stored
                        // basket and the stored cursor agree.
                        var saved = new SavedBasket(basketOperation, lines, uncertainSale, Guid.NewGuid(), outbox != null, next, heldRetailBaskets);
                        await store.SaveAsync($"basket-{owner.CompanyId}-{owner.UserId}", saved, null);
                        if (!SameConnection(owner)) return;
                        // Memory changes only after a successful save, so the cursor never passes
                        // a scan that was not saved.
                        basket.Clear(); basket.AddRange(lines); retailScannerCursor = next; retailUnmatchedScan = null;
                        // A draft sync failure does not undo the local save.
                        try { await RecoverBasketQueue(saved, $"basket-{owner.CompanyId}-{owner.UserId}", outbox); }
                        catch (Exception e) when (e is not OutOfMemoryException) { ConnectionLabel.Text = "Basket saved · draft sync will retry."; }
                        // product is non-null here because when no skip happens, an unmatched scan
                        // has already returned.
                        RetailStatus(skip ? "Scan skipped" : "Added · " + product!.Name);
                        if (retailSkipScan != null) retailSkipScan.Visibility = Visibility.Collapsed;
                    }
                    finally { basketSaveLock.Release(); }
                }
                finally { checkoutBusy = false; if (SameConnection(owner) && ReferenceEquals(selectedWorkspace, tab)) DrawBasket(); }
                skipUnmatched = false;
            }
        }
        catch (ApiException e) when (e.StatusCode == 410)
        {
            retailScannerActive = false;
            if (retailScanStatus != null) retailScanStatus.Text = "Phone disconnected · pair again for this shift.";
        }
        catch (OperationCanceledException) { }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // The status is shown only for the current connection and tab. Connection failures
            // read as reconnecting because the next poll retries.
            if (SameConnection(owner) && ReferenceEquals(selectedWorkspace, tab) && retailScanStatus != null) retailScanStatus.Text = OfflinePolicy.IsConnectionFailure(e) ? "Reconnecting phone scanner…" : Friendly(e);
        }
        finally { retailScanBusy = false; }
    }
}
