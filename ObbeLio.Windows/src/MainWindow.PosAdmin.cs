/*
 * Builds the retail administration screens: a settings workspace for stock and receipt options, a
 * table of tills, a paged table of product barcodes, and the dialogs that add tills, link barcodes
 * and remove them. The changes made here are sent through Commands.RetailAdmin on a connection
 * captured when the screen or dialog was built. Before reloading, each result path checks
 * SameConnection, so a reply that arrives after the user switched connection never redraws the
 * current tab. The settings controls and their handlers are held by a RetailAdminPanel, which also
 * carries the window, connection, tab and view state for later clicks. RecoverRetailAdmin asks the
 * command layer whether an earlier pending admin change was confirmed, and can ask for it to be
 * cancelled.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using ObbeLio.Core;
using ObbeLio.Windows.Controls;
using ObbeLio.Windows.Infrastructure;

namespace ObbeLio.Windows;

public sealed partial class MainWindow {
    /// <summary>
    /// Shows a till form when kind is "terminal" and a barcode-link form for any other kind.
    /// Reloads the tab only while the captured connection is still the current one.
    /// </summary>
    private async Task AddRetailTerminalOrBarcode(NativeConnection owner, string kind, WorkspacePage tab) {
        // The controls for both forms are built on every call, but only the set chosen by kind is
        // placed in the panel.
        var name = new TextBox { Header = "Till name", MaxLength = 100 };
        var code = new TextBox { Header = "Till code", MaxLength = 30 };
        // The product lookup loads its options through ProductOptionsAsync on the captured
        // connection, passing on the lookup's query and cancellation token.
        var product = new RecordLookup("Product", false, [], [], (q, ct) => ProductOptionsAsync(owner, q, ct));
        var barcode = new TextBox { Header = "Barcode", MaxLength = 64 };
        // Index 4 preselects code_128, which is also the value the save handler falls back to when
        // nothing is selected.
        var type = new ComboBox { Header = "Barcode type", ItemsSource = new[] { "ean_13", "ean_8", "upc_a", "upc_e", "code_128" }, SelectedIndex = 4 };
        var primary = new ToggleSwitch { Header = "Primary barcode", IsOn = true };
        // Starts empty and receives the friendly error text when a save fails.
        var feedback = UI.Muted("");
        // Only the exact string "terminal" gets the till form, and any other kind gets the barcode
        // form.
        var panel = kind == "terminal" ? UI.Stack(name, code, feedback) : UI.Stack(product, barcode, type, primary, feedback);
        var busy = false;
        var dialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = kind == "terminal" ? "Add till" : "Link product barcode", Content = panel, PrimaryButtonText = "Save", CloseButtonText = "Cancel" };
        // Setting busy on Cancel makes a Save click that lands after Cancel do nothing.
        dialog.CloseButtonClick += (_, _) => busy = true;
        // The busy flag stops a second Save from sending a duplicate create while the first await
        // is still running.
        dialog.PrimaryButtonClick += async (_, e) => {
            if (busy) return;
            busy = true;
            // The deferral keeps the dialog open while the request is awaited, and the finally
            // block completes it.
            var deferral = e.GetDeferral();
            // Any failure, including the ArgumentException for a missing product, sets e.Cancel so
            // the dialog stays open with the message shown under the form.
            try {
                // A till create sends 0 as its id, while a barcode link sends the product id. That
                // id is parsed with NumberStyles.None, so an empty, signed or non-string lookup
                // value fails and gives "Select a product."
                if (kind == "terminal") await Commands.RetailAdmin(owner, new RetailAdminRequest("create-terminal", 0, new() { ["name"] = name.Text.Trim(), ["code"] = code.Text.Trim() }), connectionLifetime.Token);
                else if (!long.TryParse(product.Value as string, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var id)) throw new ArgumentException("Select a product.");
                else await Commands.RetailAdmin(owner, new RetailAdminRequest("link-barcode", id, new() { ["barcode"] = barcode.Text.Trim(), ["symbology"] = type.SelectedItem?.ToString() ?? "code_128", ["primary"] = primary.IsOn }), connectionLifetime.Token);
                if (SameConnection(owner)) ReloadWorkspace(tab);
            } catch (Exception ex) when (ex is not OutOfMemoryException) { e.Cancel = true; feedback.Text = Friendly(ex); }
            finally { busy = false; deferral.Complete(); }
        };
        // Returns after a successful Save, a Cancel, or any other dismissal of the dialog.
        await dialog.ShowThemedAsync();
        // After the dialog closes, the tab also reloads when pending admin work exists, even if
        // nothing was saved here.
        if (SameConnection(owner) && await Commands.PendingRetailAdmin(owner) is not null) ReloadWorkspace(tab);
    }

    /// <summary>
    /// Retail settings: stock and receipt settings (kept as a draft on the tab until saved), the
    /// tills and the product barcodes, each change sent through RetailAdmin.
    /// </summary>
    private async Task RetailSettingsWorkspace(CancellationToken ct) {
        // Without the pos.manage permission, the denial screen is shown and no data is fetched.
        if (!Allowed("pos.manage")) { Denied(); return; }
        var tab = CurrentWorkspace;
        // The state stays on the tab, so the search text, the page and an unsaved draft survive a
        // reload. A new state is stored on the first visit.
        var state = tab.State as RetailAdminViewState ?? new RetailAdminViewState(); tab.State = state;
        // Captured before the first await, so every handler below compares against the connection
        // that loaded this data.
        var owner = CaptureConnection();
        // Fetches the settings, the tills and one page of barcodes for the stored search and page.
        var data = await api.RetailAdministrationAsync(state.Search, state.Page, ct);
        // Stops before anything is added to ContentArea if the workspace was cancelled during the
        // fetch.
        ct.ThrowIfCancellationRequested();
        var setting = data.Settings; var draft = state.Draft;
        // Each field shows the draft value when a draft exists and otherwise the server value. The
        // threshold uses invariant "0.###", so 10 shows as "10" and 5.25 as "5.25".
        var admin = new RetailAdminPanel { window = this, owner = owner, tab = tab, state = state, setting = setting,
            threshold = new TextBox { Header = "Default low-stock threshold", MaxLength = 12, Text = draft?.Threshold ?? setting.DefaultLowStockThreshold.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) },
            negative = new ToggleSwitch { Header = "Allow sales below zero stock", IsOn = draft?.Negative ?? setting.AllowNegativeStock },
            fiscal = new ToggleSwitch { Header = "Submit receipts to ZRA automatically", IsOn = draft?.Fiscal ?? setting.ZraAutoSubmit },
            footer = new TextBox { Header = "Receipt footer", MaxLength = 500, AcceptsReturn = true, MinHeight = 70, Text = draft?.Footer ?? setting.ReceiptFooter },
            search = new TextBox { Header = "Search barcodes", PlaceholderText = "Product or barcode", Text = state.Search, Width = 320 } };
        admin.draftTextChanged = admin.DraftTextChanged; admin.draftToggled = admin.DraftToggled;
        // Edits to either text field and either toggle all go to the panel's two draft handlers.
        admin.threshold.TextChanged += admin.draftTextChanged; admin.footer.TextChanged += admin.draftTextChanged;
        admin.negative.Toggled += admin.draftToggled; admin.fiscal.Toggled += admin.draftToggled;
        admin.search.KeyDown += admin.SearchKeyDown;
        // An earlier admin change whose outcome is still pending shows a panel with Check result
        // and Cancel actions above the form.
        if (await Commands.PendingRetailAdmin(owner) is not null)
            ContentArea.Children.Add(UI.Panel(UI.Text("Check the previous settings change", 18, true),
                UI.Action("Check result", admin.Recover, false), UI.Action("Cancel if not saved", admin.RecoverRetry, false)));
        // A draft made against an older revision is shown with a warning; saving it is refused by
        // the server until it is discarded.
        if (draft is not null && draft.Revision != setting.Revision)
            ContentArea.Children.Add(UI.Alert("Settings changed", "Someone saved these settings after your edit began. Discard your draft to see the current values.", InfoBarSeverity.Warning));
        var feedback = UI.Muted("");
        var save = UI.Action("Save settings", async () => {
            try {
                // The revision sent is the draft's when a draft exists, so an edit carries the
                // revision it began from. The threshold is sent as trimmed text and is not parsed
                // here.
                var values = new Dictionary<string, object> { ["revision"] = draft?.Revision ?? setting.Revision, ["default_low_stock_threshold"] = admin.threshold.Text.Trim(),
                    ["allow_negative_stock"] = admin.negative.IsOn, ["zra_auto_submit"] = admin.fiscal.IsOn, ["receipt_footer"] = admin.footer.Text.Trim() };
                var receipt = await Commands.RetailAdmin(owner, new RetailAdminRequest("settings", 0, values), connectionLifetime.Token);
                if (!SameConnection(owner)) return;
                // Clearing the draft and the Dirty flag before the reload makes the rebuilt form
                // show the saved server values.
                state.Draft = null; tab.Dirty = false; feedback.Text = receipt.Message; ReloadWorkspace(tab);
            } catch (Exception error) when (error is not OutOfMemoryException) { feedback.Text = Friendly(error); }
        }, true);
        ContentArea.Children.Add(UI.Panel(UI.Text("Stock and receipts", 18, true), admin.threshold, admin.negative, admin.fiscal, admin.footer,
            UI.Columns((save, 1), (UI.Action("Discard changes", admin.DiscardDraft, false), 1)), feedback));
        ContentArea.Children.Add(UI.Panel(UI.Text("Tills", 18, true),
            UI.Table(["Till", "Code", "Status"], data.Terminals.Select(till => new[] { till.Name, till.Code, till.Active ? "Active" : "Inactive" })),
            UI.Action("Add till", admin.OpenTerminalDialog, false)));
        // Each row is keyed by its invariant id text and carries the RetailBarcode as its source,
        // which the "Remove barcode" open action reads back to start the removal.
        var barcodes = new RecordTable(["Product", "Barcode", "Type", "Primary"], data.Barcodes.Data.Select(code => (code.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
            (IReadOnlyList<string>)[code.Product, code.Barcode, code.Symbology, code.Primary ? "Yes" : ""], (object?)code)), multipleSelection: false, openLabel: "Remove barcode")
            { OpenRecord = record => { if (record.Source is RetailBarcode code) new RetailBarcodeRemoval { barcode = code, admin = admin }.Remove(); } };
        // Enabled only past the first page.
        var previous = UI.Action("Previous", admin.PreviousPage, false); previous.IsEnabled = state.Page > 1;
        // Enabled only while barcodes remain beyond this page. With 25 per page and 60 in total,
        // page 2 gives 50 < 60, so Next is on, and page 3 gives 75, so it is off.
        var next = UI.Action("Next", admin.NextPage, false); next.IsEnabled = state.Page * data.Barcodes.PerPage < data.Barcodes.Total;
        ContentArea.Children.Add(UI.Panel(UI.Text("Product barcodes", 18, true), UI.Columns((admin.search, 3), (UI.Action("Search", admin.Search, false), 1)),
            barcodes, UI.Columns((previous, 1), (UI.Muted($"Page {state.Page} · {data.Barcodes.Total:N0} barcodes"), 1), (next, 1)),
            UI.Action("Link product barcode", admin.OpenBarcodeDialog, false)));
    }

    /// <summary>
    /// Reloads the tab when the checked change is confirmed. Otherwise it tells the manager the
    /// result is still being checked. The cancel flag is passed through to CheckRetailAdmin.
    /// </summary>
    private async Task RecoverRetailAdmin(NativeConnection owner, WorkspacePage tab, bool cancel) {
        try {
            var result = await Commands.CheckRetailAdmin(owner, cancel, connectionLifetime.Token);
            // A result that arrives after the connection changed is dropped without any notice.
            if (!SameConnection(owner)) return;
            if (result.Confirmed) ReloadWorkspace(tab);
            else await ShowNoticeAsync("Retail settings", "The result is still being checked. Keep the original change.");
        } catch (Exception e) when (e is not OutOfMemoryException) { await ShowNoticeAsync("Retail settings", Friendly(e)); }
    }

    private sealed partial class RetailBarcodeRemoval {
        /// <summary>Unlinks this barcode from its product after the manager confirms.</summary>
        public async void Remove() {
            // Removal works through the window, connection and tab held by the admin panel it was
            // created with.
            var window = admin.window;
            // A null barcode or a declined confirmation returns without sending anything.
            if (barcode is null || !await window.ConfirmAsync("Remove barcode?", barcode.Barcode + " will no longer find " + barcode.Product + ".", "Remove")) return;
            try {
                // The removal is identified by the barcode's own id alone and carries no extra
                // values.
                await window.Commands.RetailAdmin(admin.owner, new RetailAdminRequest("remove-barcode", barcode.Id, []), window.connectionLifetime.Token);
                if (window.SameConnection(admin.owner)) window.ReloadWorkspace(admin.tab);
            } catch (Exception e) when (e is not OutOfMemoryException) { await window.ShowNoticeAsync("Retail settings", Friendly(e)); }
        }
    }
}
