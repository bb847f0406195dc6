using System.Net.Http;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ObbeLio.Core;

namespace ObbeLio.Windows;

public sealed partial class MainWindow
{
    private async Task ShowRetailTill(CancellationToken ct)
    {
        if (!Allowed("pos.read"))
        {
            Denied();
            return;
        }
        var page = CurrentWorkspace;
        var state = page.State as RetailCatalogueState ?? new RetailCatalogueState();
        page.State = state;
        await InitializeDrafts();
        var tillTask = LiveRetailTill(ct);
        // Start the till lookup before awaiting so it runs alongside the catalogue load; awaiting
        // it again below only reads the finished result.
        await Task.WhenAll(LoadCatalogue(ct), tillTask);
        ct.ThrowIfCancellationRequested();
        var till = await tillTask;
        // Offline mode or a missing till turns off discounting and checkout, whatever the till
        // itself allows.
        retailCanDiscount = !offlineMode && (till?.CanDiscount ?? false);
        retailCanCheckout = !offlineMode && (till?.CanCheckout ?? false);
        var shift = till?.Shift;
        if (shift is not null)
        {
            try
            {
                await RestoreRetailScanner(shift.Id, ct);
            }
            catch (ApiException) when (!ct.IsCancellationRequested)
            {
                retailScannerActive = false;
            }
            catch (HttpRequestException) when (!ct.IsCancellationRequested)
            {
                retailScannerActive = false;
            }
        }
        else
        {
            retailScannerActive = false;
        }
        // Set only, never cleared here, so an unconfirmed sale flagged earlier stays flagged.
        if (!offlineMode && Allowed("pos.checkout") && await Commands.PendingSale(CaptureConnection()) is not null)
            uncertainSale = true;
        var collections = await Commands.PendingRetailCollections(CaptureConnection());
        // Only pending collections for the current basket operation count; any for other
        // operations are ignored.
        retailCollectionPending = collections.Any(x => x.Operation == basketOperation);
        ct.ThrowIfCancellationRequested();
        var area = ContentArea;
        area.Padding = new Thickness(14);
        area.Children.Add(BuildCashierWorkspace(page, state, till));
        DrawBasket();
    }

    private async Task ShowDraftQueue()
    {
        if (outbox is null) return;
        var status = await outbox.StatusAsync(default);
        var conflicts = await outbox.ConflictsAsync(default);
        var f = UI.Stack(
            UI.Text($"{status.Pending} waiting · {status.Conflicts} need review", 14, false),
            UI.Muted("Uploads save basket drafts only. A synced draft is not a sale or payment.")
        );
        if (draftSyncPaused) f.Children.Add(UI.Muted("ObbeLio couldn’t upload a draft. It’s still saved on this PC. Select Sync now to try again."));
        // Several conflicts can share a draft; only the last one per draft is shown.
        foreach (var record in conflicts.GroupBy(x => x.DraftId).Select(g => g.Last())
        ) {
            // Capture a local copy for the button callback.
            var conflict = record;
            var copy = UI.Action("Save local draft as a separate copy", () => new DraftConflictScope { conflict = conflict, window = this }.SaveAsCopy(), false);
            // Assumes the draft id text is at least eight characters long, as a Guid's is.
            f.Children.Add(UI.Panel(UI.Text("Draft " + conflict.DraftId.ToString()[..8], 14, false),
                UI.Muted("The server rejected this version. Its existing copy will not be overwritten. Review cached products if the copy is also rejected."), copy));
        }
        f.Children.Add(UI.Action("Sync now", RetryPending, false));
        var dialog = new ContentDialog { Title = "Draft synchronization", XamlRoot = Root.XamlRoot, CloseButtonText = "Close",
            Content = new ScrollViewer { Content = f, MaxHeight = 450 } };
        await UI.ShowThemedAsync(dialog);
    }
}
