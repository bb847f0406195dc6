/*
 * Holds the state and event handlers for several dialogs and panels of the main window: reviewing
 * a retail return, confirming it, pairing a phone scanner, paging command details and editing
 * retail admin settings. Each holder keeps the window and the connection or session it was opened
 * under. After each awaited call it checks that this still matches before changing shared window
 * state, so results that arrive for an older connection are dropped. Handlers read the controls
 * and values stored in their fields and write results back into those fields or the window.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;

using ObbeLio.Core;
using ObbeLio.Windows.Controls;
using ObbeLio.Windows.Infrastructure;

using Windows.ApplicationModel.DataTransfer;

namespace ObbeLio.Windows;

public sealed partial class MainWindow : Window
{
    private sealed partial class RetailReturnReview
    {
        public MainWindow window = default!;
        public NativeConnection owner = default!;
        public ContentDialog editor = default!;
        public RetailSaleDetail sale = default!;
        public WorkspacePage tab = default!;
        public List<(RetailSaleItem item, NumberBox qty)> quantities = default!;
        public TextBox reason = default!;
        public ComboBox method = default!;
        public TextBox reference = default!;
        public TextBlock feedback = default!;
        /// <summary>
        /// True only while Review runs; the finally block clears it on success and on failure.
        /// </summary>
        public bool reviewing;
        public Dictionary<string, object?>? input;
        /// <summary>
        /// Set only when the preview call returns; on a current connection with an open tab the
        /// dialog is then hidden.
        /// </summary>
        public RetailReturnPreview? preview;

        /// <summary>
        /// Cancels the default close and holds a deferral, so the dialog stays open during
        /// validation and the preview call and is hidden only on success. On failure the primary
        /// button comes back only if the connection is still current.
        /// </summary>
        public async void Review(ContentDialog sender, ContentDialogButtonClickEventArgs e)
        {
            e.Cancel = true; var deferral = e.GetDeferral(); reviewing = true; editor.IsPrimaryButtonEnabled = false;
            try
            {
                // A dialog from an older connection sends nothing; the cancellation ends up as
                // feedback text through the catch.
                if (!window.SameConnection(owner)) throw new OperationCanceledException();
                var items = new List<RetailReturnLine>();
                foreach (var row in quantities)
                {
                    // An empty NumberBox reports NaN, so this catches a blank quantity before the
                    // decimal cast.
                    if (double.IsNaN(row.qty.Value) || double.IsInfinity(row.qty.Value)) throw new ArgumentException("Enter a return quantity.");
                    var qty = (decimal)row.qty.Value;
                    // Example: a line sold 5 with 2 already refunded accepts 0 to 3; 1.25 passes,
                    // but 1.2505 fails because rounding to three places changes it.
                    if (qty < 0 || qty > row.item.Quantity - row.item.QuantityRefunded || decimal.Round(qty, 3) != qty) throw new ArgumentException("Use a remaining quantity with up to three decimal places.");
                    // Zero rows are valid but are left out, so the request lists only lines
                    // actually being returned, and every returned line is restocked.
                    if (qty > 0) items.Add(new(row.item.Id, qty, Restock: true));
                }
                if (items.Count == 0) throw new ArgumentException("Choose at least one quantity to return.");
                if (reason.Text.Trim().Length < 3) throw new ArgumentException("Enter a reason for this return.");
                var choice = method.SelectedItem as RetailPaymentMethod ?? throw new ArgumentException("Choose a refund method.");
                if (choice.Key != "cash" && reference.Text.Trim().Length == 0) throw new ArgumentException("Enter the confirmed refund reference.");
                // For cash the reference is sent as null even if text was typed; the items array
                // holds only the non-zero lines.
                input = new Dictionary<string, object?> { ["reason"] = reason.Text.Trim(), ["refund_method"] = choice.Key, ["refund_reference"] = choice.Key == "cash" ? null : reference.Text.Trim(), ["items"] = items.ToArray() };
                // The client is disposed when Review ends, and the connection lifetime token
                // cancels the request if that connection ends.
                using var client = owner.Open();
                preview = await client.PreviewRetailReturnAsync(sale.Id, input, window.connectionLifetime.Token);
                // Rechecked after the await because the connection or tab may have changed
                // meanwhile; then the dialog is not hidden.
                if (!window.SameConnection(owner) || tab.Closed) throw new OperationCanceledException();
                editor.Hide();
            }
            catch (Exception error) when (error is not OutOfMemoryException) { feedback.Text = Friendly(error); editor.IsPrimaryButtonEnabled = window.SameConnection(owner); }
            finally { reviewing = false; deferral.Complete(); }
        }
    }

    /// <summary>
    /// Flags shared by the return confirmation dialog; while saving is true, KeepOpenWhileSaving
    /// stops a button from closing it.
    /// </summary>
    private sealed class ReturnConfirmation
    {
        public bool saving;
        public ContentDialog? confirm;
        public bool completed;
        public TextBlock? result;
        public RetailReturnReview? review;

        public void KeepOpenWhileSaving(ContentDialog sender, ContentDialogButtonClickEventArgs e)
        {
            if (saving) e.Cancel = true;
        }
    }

    private sealed class ScannerPairing
    {
        public ContentDialog? dialog;
        public ObbeLioApi? client;
        public long shift;
        public MainWindow window = default!;
        public NativeConnection owner = default!;
        public StackPanel? content;
        public TextBlock? feedback;

        /// <summary>
        /// Asks the server to pair a scanner for the shift, passing whether one is already active,
        /// then rebuilds the panel with the QR image, an optional link button and a status line.
        /// </summary>
        public async void Pair(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            args.Cancel = true; var deferral = args.GetDeferral(); dialog!.IsPrimaryButtonEnabled = false;
            try
            {
                var pair = await client!.PairRetailScannerAsync(shift, window.retailScannerActive, window.connectionLifetime.Token);
                if (!window.SameConnection(owner)) return;
                // A new session id resets the cursor to that session's last sequence and stores it
                // through SaveBasket; the same session keeps its current cursor.
                if (window.retailScannerCursor?.SessionId != pair.SessionId)
                {
                    window.retailScannerCursor = new RetailScannerCursor(pair.SessionId, pair.LastSequence);
                    await window.SaveBasket();
                }
                window.retailScannerActive = true; dialog!.PrimaryButtonText = "Pair another phone";
                content!.Children.Clear();
                var uri = pair.QrDataUri;
                // Only a base64 PNG data URI shorter than 600,000 characters is shown; any other
                // value adds no image.
                if (uri != null && uri.StartsWith("data:image/png;base64,", StringComparison.Ordinal) && uri.Length < 600_000)
                {
                    // 22 is the length of the data URI prefix, so the slice is only the base64
                    // payload.
                    var bytes = Convert.FromBase64String(uri[22..]);
                    var image = new BitmapImage();
                    await SetImageSourceAsync(bytes, image);
                    content.Children.Add(new Image { Source = image, Width = 240, Height = 240 });
                }
                string? url = pair.Url;
                // The copy button appears only for an absolute https link whose host is exactly
                // the expected one.
                if (url != null && Uri.TryCreate(url, UriKind.Absolute, out var link) && link.Scheme == "https" && link.Host == "pairing.example") content.Children.Add(UI.Action("Copy phone link", () => { var package = new DataPackage(); package.SetText(url); Clipboard.SetContent(package); }));
                content.Children.Add(UI.Muted(pair.Reused ? "Phone connected. Use Pair another phone to display a new code." : "Scan this code with your phone camera."));
                // Clear above removed the feedback block, so it is added back last with empty
                // text.
                content.Children.Add(feedback!); feedback!.Text = "";
            }
            // A failure after the panel was cleared puts the feedback block back before showing the error.
            catch (Exception error) when (error is not OutOfMemoryException) { if (!content!.Children.Contains(feedback!)) content.Children.Add(feedback!); feedback!.Text = Friendly(error); }
            finally { dialog!.IsPrimaryButtonEnabled = window.SameConnection(owner); deferral.Complete(); }
        }

        /// <summary>
        /// Does nothing without a scanner cursor. Otherwise it closes that session on the server
        /// and, if the connection is still current, marks the scanner inactive and hides the
        /// dialog; the cursor itself stays set.
        /// </summary>
        public async void Close()
        {
            try
            {
                if (window.retailScannerCursor == null) return;
                await client!.CloseRetailScannerAsync(window.retailScannerCursor.SessionId, window.connectionLifetime.Token);
                if (!window.SameConnection(owner)) return;
                window.retailScannerActive = false;
                dialog!.Hide();
            }
            catch (Exception error) when (error is not OutOfMemoryException) { feedback!.Text = Friendly(error); }
        }
    }

    /// <summary>
    /// Closing the dialog cancels this token, which stops loads still in flight and keeps their
    /// results off the screen.
    /// </summary>
    private sealed class CommandDetailView
    {
        public CancellationTokenSource cancel = default!;
        public StackPanel content = default!;
        public MainWindow window = default!;
        public string key = default!;
        public CommandFilter filter;
        public string owner = default!;
        public ContentDialog dialog = default!;
        public RoutedEventHandler? hideDialog;

        public void Closed(ContentDialog sender, ContentDialogClosedEventArgs args)
        {
            cancel.Cancel();
        }

        public async Task LoadPage(int page)
        {
            try
            {
                // A skeleton replaces the current page while the next one loads.
                content.Children.Clear(); content.Children.Add(new WorkspaceSkeleton());
                var detail = await window.api.CommandDetailAsync(key, filter, page, cancel.Token);
                // Results are dropped if the dialog closed or the session owner changed during the
                // call.
                if (cancel.IsCancellationRequested || owner != window.SessionOwner) return;
                dialog.Title = detail.Title; content.Children.Clear();
                content.Children.Add(UI.Muted(detail.ScopeLabel + " · " + detail.Basis + " · " + detail.Currency));
                if (detail.Rows.Count == 0) content.Children.Add(UI.Muted("No matching records."));
                foreach (var row in detail.Rows)
                {
                    var button = window.CommandRowButton(row);
                    // The hide handler is built once and reused, so each row button on each page
                    // closes the dialog through the same delegate.
                    button.Click += hideDialog ??= (_, _) => dialog.Hide();
                    content.Children.Add(button);
                }
                var previous = UI.Action("Previous", () => LoadPage(page - 1)); previous.IsEnabled = page > 1;
                // Example: with 25 per page and 60 records, page 2 gives 50 < 60 so Next is on,
                // and page 3 gives 75 so it is off.
                var next = UI.Action("Next", () => LoadPage(page + 1)); next.IsEnabled = page * detail.PerPage < detail.Total;
                content.Children.Add(UI.Columns(
                    (previous, 1),
                    (UI.Muted($"{detail.Total} records · page {page}"), 2),
                    (next, 1)));
            }
            catch (OperationCanceledException) { }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                // Shows the message and a Retry that reloads the same page, unless the dialog has
                // already closed.
                if (!cancel.IsCancellationRequested) { content.Children.Clear(); content.Children.Add(UI.Muted(Friendly(error))); content.Children.Add(UI.Action("Retry", () => LoadPage(page))); }
            }
        }
    }

    /// <summary>
    /// Event targets for the retail admin tab; each change is written to state and then the tab is
    /// reloaded.
    /// </summary>
    private sealed class RetailAdminPanel
    {
        public MainWindow window = default!;
        public NativeConnection owner = default!;
        public WorkspacePage tab = default!;
        public RetailAdminViewState state = default!;
        public RetailSettings setting = default!;
        public TextBox threshold = default!;
        public ToggleSwitch negative = default!;
        public ToggleSwitch fiscal = default!;
        public TextBox footer = default!;
        public TextBox search = default!;
        public TextChangedEventHandler? draftTextChanged;
        public RoutedEventHandler? draftToggled;

        /// <summary>
        /// Recover and RecoverRetry differ only in the flag passed to RecoverRetailAdmin.
        /// </summary>
        public void Recover() => _ = window.RecoverRetailAdmin(owner, tab, false);
        public void RecoverRetry() => _ = window.RecoverRetailAdmin(owner, tab, true);
        /// <summary>
        /// The draft and dirty mark are cleared before the reload.
        /// </summary>
        public void DiscardDraft() { state.Draft = null; tab.Dirty = false; window.ReloadWorkspace(tab); }

        public void UpdateDraft()
        {
            // The draft keeps the revision from its first edit. Edits begun at revision 4 stay at
            // 4 even if setting reports a newer one. The threshold is stored as raw, unparsed
            // text.
            state.Draft = new RetailSettingsDraft(state.Draft?.Revision ?? setting.Revision, threshold.Text, negative.IsOn, fiscal.IsOn, footer.Text);
            tab.Dirty = true;
        }

        public void DraftTextChanged(object sender, TextChangedEventArgs args)
        {
            UpdateDraft();
        }

        public void DraftToggled(object sender, RoutedEventArgs args)
        {
            UpdateDraft();
        }

        public void OpenTerminalDialog() => _ = window.AddRetailTerminalOrBarcode(owner, "terminal", tab);

        public void Search()
        {
            // A new search always starts again at page 1.
            state.Page = 1; state.Search = search.Text.Trim(); window.ReloadWorkspace(tab);
        }

        public void SearchKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            // Only Enter runs the search, and it is marked handled.
            if (e.Key == global::Windows.System.VirtualKey.Enter) { e.Handled = true; Search(); }
        }

        public void OpenBarcodeDialog() => _ = window.AddRetailTerminalOrBarcode(owner, "barcode", tab);
        public void PreviousPage() { state.Page--; window.ReloadWorkspace(tab); }
        public void NextPage() { state.Page++; window.ReloadWorkspace(tab); }
    }

    private sealed partial class RetailBarcodeRemoval
    {
        /// <summary>
        /// Holds the barcode to remove together with the admin panel it came from.
        /// </summary>
        public RetailBarcode? barcode;
        public RetailAdminPanel admin = default!;
    }
}
