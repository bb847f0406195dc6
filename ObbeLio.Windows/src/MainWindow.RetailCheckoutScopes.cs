/*
 * Nested helpers behind the main window's report export and retail screens: exporting a paged
 * report to CSV, opening a till shift, filtering and paging the product catalogue, and taking a
 * phone payment for a basket through to a recorded sale. Each helper holds its own controls and
 * state, and calls back into the window for the API client, the shared connection lifetime token
 * and workspace reloads. Before acting on the result of an await, the helpers re-check that the
 * session owner or connection they captured is still the current one. Stale results are then
 * dropped, not applied to a different session or closed tab.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using ObbeLio.Core;
using ObbeLio.Windows.Infrastructure;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace ObbeLio.Windows;

public sealed partial class MainWindow : Window
{
    private sealed partial class ReportCsvExporter
    {
        internal MainWindow window = null!;
        internal string key = "";
        internal ReportState state = null!;
        internal TextBlock status = null!;
        internal WorkspacePage tab = null!;
        /// <summary>
        /// Set for the whole export, so a second click while a report is collecting or the save
        /// dialog is open is ignored until the finally block clears it.
        /// </summary>
        private bool busy;

        internal async void Export()
        {
            if (busy)
            {
                return;
            }
            busy = true;
            // The owner, period and client are captured before any await, so a sign-out or period
            // change mid-export can be detected and can't change the request half way.
            string ownerAtStart = window.SessionOwner;
            string period = state.Period;
            ObbeLioApi client = window.api;
            status.Text = "Preparing report…";
            try
            {
                ReportResult full = await ReportExport.CollectAsync(
                    (page, token) => client.ReportPageAsync(key, period, page, token),
                    tab.Cancellation.Token);
                // Collecting can take many page calls; if the session changed or the tab closed
                // meanwhile, the result is discarded without touching the status line.
                if (ownerAtStart != window.SessionOwner || tab.Closed)
                {
                    return;
                }
                // Leaves the app through the native save dialog; the serialised copy is zeroed after.
                byte[] bytes = await Task.Run(() => Encoding.UTF8.GetBytes("\uFEFF" + ReportCsv.Render(full)));
                try
                {
                    FileSavePicker picker = new()
                    {
                        SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
                        SuggestedFileName = $"ObbeLio-{key}-{period}",
                    };
                    picker.FileTypeChoices.Add("CSV", [".csv"]);
                    // The picker must be tied to this window's handle before it is shown from a
                    // desktop app.
                    InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(window));
                    StorageFile? target = await picker.PickSaveFileAsync();
                    // A null file means the user cancelled the dialog; the status is cleared, and
                    // the finally block still zeroes the bytes.
                    if (target is null)
                    {
                        status.Text = "";
                        return;
                    }
                    // The save dialog waits on the user for an unbounded time, so the session and
                    // tab are checked again before anything is written.
                    if (ownerAtStart != window.SessionOwner || tab.Closed)
                    {
                        return;
                    }
                    await FileIO.WriteBytesAsync(target, bytes);
                    status.Text = "Report saved.";
                }
                finally
                {
                    // Runs on every path out of the inner try, including cancel and write failure,
                    // so the rendered report does not stay in this buffer.
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
                }
            }
            catch (OperationCanceledException)
            {
                status.Text = "Export cancelled.";
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                status.Text = Friendly(e);
            }
            finally
            {
                busy = false;
            }
        }
    }

    private sealed class OpenShiftForm
    {
        public ContentDialog dialog;

        public MainWindow window;

        public NativeConnection owner;

        public ComboBox terminal;

        public TextBox opening;

        public TextBlock feedback;

        /// <summary>
        /// Invariant culture with only a decimal point allowed, so "12,50", thousands separators
        /// and signs are rejected; amounts must be non-negative with at most two decimals, e.g.
        /// 10.5 passes and 10.505 fails. The closing count of a shift is read the same way.
        /// </summary>
        internal static decimal ReadCash(string text, string message)
        {
            if (!decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal amount)
                || amount < 0m
                || decimal.Round(amount, 2) != amount)
            {
                throw new ArgumentException(message);
            }
            return amount;
        }

        internal async void OnOpenShiftClick(ContentDialog _, ContentDialogButtonClickEventArgs args)
        {
            // Cancelling the click keeps the dialog open; it closes only through Hide after the
            // shift is opened, so errors can be shown in place.
            args.Cancel = true;
            // The deferral makes the dialog wait for the async work below; Complete in the finally
            // block releases it on every path.
            ContentDialogButtonClickDeferral deferral = args.GetDeferral();
            // Disabled to stop a double submit while the request is in flight; it is enabled again
            // only on failure, because success hides the dialog.
            dialog.IsPrimaryButtonEnabled = false;
            try
            {
                if (!window.SameConnection(owner))
                {
                    // A changed connection is reported through the same catch as input errors, so
                    // the user sees a message instead of the shift opening under another session.
                    throw new OperationCanceledException();
                }
                RetailTerminal terminal = this.terminal.SelectedItem as RetailTerminal
                    ?? throw new ArgumentException("Choose a till.");
                decimal amount = ReadCash(opening.Text, "Enter a valid opening cash amount.");
                using ObbeLioApi api = owner.Open();
                await api.OpenRetailShiftAsync(terminal.Id, amount, window.connectionLifetime.Token);
                dialog.Hide();
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                feedback.Text = Friendly(e);
                dialog.IsPrimaryButtonEnabled = true;
            }
            finally
            {
                deferral.Complete();
            }
        }
    }

    private sealed class RetailCatalogueView
    {
        public RetailCatalogueState state;

        public IReadOnlyList<ProductRow> rows;

        public MainWindow window;

        public GridView grid;

        public TextBlock empty;

        public ComboBox categories;

        public WorkspacePage tab;

        internal bool IsSelectedCategoryId(CatalogueCategory c)
        {
            return c.Id == state.CategoryId;
        }

        internal bool IsSelectedCategoryName(CatalogueCategory c)
        {
            return c.Name == state.Category;
        }

        internal bool IsSelectedCategory(CatalogueCategory c)
        {
            return c.Id == state.CategoryId;
        }

        // Offline, the category filter runs over the rows already loaded — no new call.
        internal void ShowTiles()
        {
            // Online, the rows come already filtered for the chosen category, so everything is
            // shown; offline, the rows are filtered here by category name, and "All items" keeps
            // all of them.
            RetailTile[] tiles = (from p in rows
                                  where (!window.offlineMode
                                      || state.Category == "All items"
                                      || p.Category == state.Category)
                                  select new RetailTile(p)).ToArray();
            grid.ItemsSource = tiles;
            // The empty-state text appears only when no tile is left after filtering.
            empty.Visibility = ((tiles.Length == 0) ? Visibility.Visible : Visibility.Collapsed);
        }

        internal void OnCategoryChanged(object _, SelectionChangedEventArgs e)
        {
            if (categories.SelectedItem is not CatalogueCategory category)
            {
                return;
            }
            state.Category = category.Name;
            // An id of 0 is stored as null, so that choice carries no category id.
            state.CategoryId = category.Id != 0L ? category.Id : null;
            // The page goes back to 1 so a new filter never opens on a page number that belonged
            // to the previous category.
            state.Page = 1;
            if (window.offlineMode)
            {
                ShowTiles();
            }
            else
            {
                window.ReloadWorkspace(tab);
            }
        }

        internal void PreviousPage()
        {
            // No bounds are checked here; the page number is changed and the tab is reloaded for
            // it.
            state.Page--;
            window.ReloadWorkspace(tab);
        }

        internal void NextPage()
        {
            state.Page++;
            window.ReloadWorkspace(tab);
        }
    }

    private sealed class RetailCheckoutForm
    {
        public long? customerId;

        public bool busy;

        public ContentDialog dialog;

        public MainWindow window;

        public NativeConnection owner;

        public TextBox phone;

        public ComboBox customer;

        public RetailQuote quote;

        public IReadOnlyList<RetailLine> lines;

        public TextBox note;

        public bool sent;

        public TextBlock feedback;

        internal bool IsSelectedCustomer(RetailCustomer item)
        {
            return item.Id == customerId;
        }

        internal void OnCloseClick(ContentDialog _, ContentDialogButtonClickEventArgs e)
        {
            // While a submit is running, the close button is refused, so the dialog can't vanish
            // under an active request.
            if (busy)
            {
                e.Cancel = true;
            }
        }

        internal bool IsBasketCollection(PendingRetailCollection x)
        {
            // A pending collection belongs to this basket when its operation matches the window's
            // current basket operation.
            return x.Operation == window.basketOperation;
        }

        internal bool IsBasketEntry(PendingRetailCollection x)
        {
            return x.Operation == window.basketOperation;
        }
    }

    private sealed class PendingCollectionPicker
    {
        public PendingRetailCollection? selected;

        public ContentDialog dialog;
    }

    private sealed class PendingCollectionChoice
    {
        public PendingRetailCollection item;

        public PendingCollectionPicker picker;

        internal void Choose()
        {
            // Stores the choice before hiding, so code waiting on the dialog can read it; if the
            // dialog closes any other way, selected keeps its earlier value.
            picker.selected = item;
            picker.dialog.Hide();
        }
    }

    private sealed partial class RetailCollectionDialog
    {
        public MainWindow window;

        public NativeConnection owner;

        public PendingRetailCollection pending;

        public bool finished;

        public ContentDialog dialog;

        /// <summary>
        /// The checkout link on show, also the value copied by CopyLink; comparing against it keeps
        /// the QR image from being decoded again for the same link.
        /// </summary>
        public string? displayedLink;
        public bool busy;
        /// <summary>
        /// Cleared elsewhere when the dialog goes away; every await result is checked against it so
        /// a late poll does not write to a closed dialog.
        /// </summary>
        public bool alive;
        public RetailCollection current;
        public StackPanel items;
        public TextBlock status;
        public TextBlock feedback;
        public Button linkButton;
        public Image picture;
        public DispatcherTimer timer;

        internal async Task FinishSale(RetailSaleReceipt sale)
        {
            // The receipt is saved under a key scoped to the connection before any other step, so
            // it is kept even if a later step throws.
            await window.store.SaveAsync(owner.Key("sale-receipt"), sale);
            // Local basket cleanup runs only when the same connection is active and the window's
            // basket is still this collection's operation; otherwise only the server-side
            // acknowledgement follows.
            if (window.SameConnection(owner) && window.basketOperation == pending.Operation)
            {
                await window.FinishLocalSale(owner, sale);
                window.retailCollectionPending = false;
            }
            await window.Commands.AcknowledgeRetailCollection(owner, pending.Operation);
            finished = true;
            dialog.Hide();
            if (window.SameConnection(owner)) window.RetailChanged();
        }
        internal async Task CheckPayment(bool recover)
        {
            // Timer ticks and button clicks both come here; the busy flag lets only one check run
            // at a time, and a check on a closed dialog or changed connection is skipped.
            if (busy || !alive || !window.SameConnection(owner)) return;
            busy = true; dialog.IsPrimaryButtonEnabled = false;
            try
            {
                var collection = await window.Commands.CheckRetailCollection(owner, pending, recover, window.connectionLifetime.Token);
                if (!alive || !window.SameConnection(owner)) return;
                current = collection;
                // Once the server reports a sale, it is finished directly and the display below is
                // not refreshed.
                if (collection.Sale is { } sale)
                {
                    await FinishSale(sale);
                    return;
                }
                items.Children.Clear();
                foreach (var item in collection.Items ?? Array.Empty<RetailCollectionItem>()) items.Children.Add(UI.Columns((UI.Text($"{item.Quantity:0.###} × {item.Name}", 14), 3), (UI.Text(Money.Format(item.Total), 14), 1)));
                // Status comes in order: paid wins, then an unconfirmed payment, then waiting on
                // the customer.
                status.Text = collection.Status == "paid" ? "Payment received" : collection.Unconfirmed ? "Checking payment" : "Waiting for customer approval";
                feedback.Text = collection.Status == "paid" ? "Complete the sale to record the receipt and stock." : "The customer approves payment on their phone.";
                dialog.PrimaryButtonText = collection.Status == "paid" ? "Complete sale" : "Check payment";
                // Only an absolute https link to the expected host is shown, and only when it
                // differs from the link already displayed.
                if (collection.CheckoutUrl is { } link && Uri.TryCreate(link, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && uri.Host == "checkout.example" && displayedLink != link)
                {
                    displayedLink = link;
                    linkButton.Visibility = Visibility.Visible;
                    // The QR must be a base64 PNG data URI under 600,000 characters; image[22..]
                    // strips the 22-character "data:image/png;base64," prefix before decoding.
                    if (collection.QrDataUri is { } image && image.StartsWith("data:image/png;base64,", StringComparison.Ordinal) && image.Length < 600_000)
                    {
                        var qr = new BitmapImage();
                        await SetImageSourceAsync(Convert.FromBase64String(image[22..]), qr);
                        picture.Source = qr;
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                if (alive && window.SameConnection(owner)) { feedback.Text = Friendly(ex); status.Text = "Payment not yet confirmed"; }
            }
            finally { busy = false; if (alive) dialog.IsPrimaryButtonEnabled = window.SameConnection(owner); }
        }

        internal void CopyLink(object _, RoutedEventArgs __)
        {
            if (displayedLink is not null)
            {
                DataPackage data = new();
                data.SetText(displayedLink);
                Clipboard.SetContent(data);
            }
        }

        internal async void OnPrimaryClick(ContentDialog _, ContentDialogButtonClickEventArgs e)
        {
            // The dialog stays open on the primary button; it closes through FinishSale once the
            // sale is recorded.
            e.Cancel = true;
            ContentDialogButtonClickDeferral deferral = e.GetDeferral();
            try
            {
                if (busy || !window.SameConnection(owner))
                {
                    return;
                }
                // After a paid status, the button completes the sale; before that, it runs a check
                // with recovery turned on.
                if (current?.Status == "paid")
                {
                    busy = true;
                    dialog.IsPrimaryButtonEnabled = false;
                    try
                    {
                        RetailSaleReceipt sale = await window.Commands.CompleteRetailCollection(owner, pending, window.connectionLifetime.Token);
                        await FinishSale(sale);
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    {
                        // Payment has already been taken at this point, so the message says the
                        // sale itself still needs attention.
                        status.Text = "Payment received · sale needs attention";
                        feedback.Text = Friendly(ex);
                    }
                    finally
                    {
                        busy = false;
                        dialog.IsPrimaryButtonEnabled = window.SameConnection(owner);
                    }
                }
                else
                {
                    await CheckPayment(true);
                }
            }
            finally
            {
                deferral.Complete();
            }
        }

        internal void OnCloseClick(ContentDialog _, ContentDialogButtonClickEventArgs e)
        {
            if (busy)
            {
                e.Cancel = true;
            }
        }

        internal async void OnTimerTick(object _, object __)
        {
            await CheckPayment(false);
        }

        internal async void OnOpened(ContentDialog _, ContentDialogOpenedEventArgs __)
        {
            // The timer is started and a first check runs at once, so the dialog shows a status
            // without waiting for the first tick.
            timer.Start();
            await CheckPayment(false);
        }
    }
}
