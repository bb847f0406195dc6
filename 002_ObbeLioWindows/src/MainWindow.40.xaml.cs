using ObbeLio.Core;
using ObbeLio.Windows.Infrastructure;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;

namespace ObbeLio.Windows;

public sealed partial class MainWindow : Window
{
    private async Task ConfirmCashDrawerAsync(NativeConnection owner, RetailShiftSummary shift, string action, WorkspacePage tab)
    {
        // Any action other than "close" is treated as a cash movement; the title tells "cash_in"
        // apart from removal.
        var close = action == "close";
        var amount = new TextBox { Header = close ? "Counted cash · ZMW" : "Amount · ZMW", MaxLength = 15 };
        var reason = new TextBox { Header = close ? "Closing note" : "Reason", MaxLength = close ? 1000 : 255, AcceptsReturn = true, MinHeight = 70 };
        var feedback = UI.Muted("");
        var busy = false;
        var panel = UI.Stack(UI.Text($"Expected cash · {Money.Format(shift.ExpectedCash)}", 21, true), amount, reason, UI.Action("Help", () => ProductHelp("pos-checkout")), feedback);
        var dialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = close ? "Close checkout shift" : action == "cash_in" ? "Add cash to till" : "Remove cash from till", Content = panel, PrimaryButtonText = close ? "Confirm close" : "Record cash movement", CloseButtonText = "Cancel" };
        // The close button is held while a till action is being sent.
        var guard = new RetailShiftDialog();
        dialog.CloseButtonClick += guard.GuardClose;
        dialog.CloseButtonClick += (_, _) => { if (!guard.Busy) { feedback.Text = ""; amount.Text = ""; reason.Text = ""; } };
        dialog.PrimaryButtonClick += async (_, e) =>
        {
            // The dialog is always kept open here so that it closes only through Hide after a
            // successful save; busy makes a second click do nothing while one is running.
            if (busy) { e.Cancel = true; return; }
            e.Cancel = true;
            busy = true;
            feedback.Text = close ? "Closing and submitting count…" : "Recording movement…";
            var deferral = e.GetDeferral(); guard.Busy = true;
            try
            {
                var values = new Dictionary<string, object?> { ["amount"] = Money.Parse(amount.Text.Trim()), ["reason"] = reason.Text.Trim() };
                await Commands.RetailTask(owner, new RetailTaskRequest(action, shift.Id, values), connectionLifetime.Token);
                feedback.Text = close ? "Closed. Count submitted for management review and audit retention." : "Cash movement recorded in the audit trail.";
                RetailChanged(); dialog.Hide(); ReloadWorkspace(tab);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { feedback.Text = Friendly(ex); }
            finally { busy = false; guard.Busy = false; deferral.Complete(); }
        };
        await UI.ShowThemedAsync(dialog);
        // Runs after the dialog closes in any way, so pending retail work is reloaded into view,
        // but only for the same connection.
        if (SameConnection(owner) && await Commands.PendingRetailTask(owner) is not null) ReloadWorkspace(tab);
    }

    private async Task<bool> ConfirmQuotationReviewAsync(NativeConnection owner, long? id, Dictionary<string, object?> values)
    {
        var api = owner.Open(); QuotationReview preview;
        // The API handle is disposed even when the preview fails; the exception still reaches the
        // caller.
        try { preview = await api.QuotationPreviewAsync(id, values, CancellationToken.None); } finally { api.Dispose(); }
        // If the connection changed during the preview, the review is dropped and the quotation is
        // not saved.
        if (!SameConnection(owner)) return false;
        // Close is the default button, so pressing Enter keeps editing instead of saving.
        var dialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = "Review quotation", Content = UI.Stack(UI.Columns((UI.Muted("Subtotal"), 1), (UI.Text(Money.Format(preview.Subtotal, preview.Currency)), 1)), UI.Columns((UI.Muted("Discount"), 1), (UI.Text(Money.Format(preview.Discount, preview.Currency)), 1)), UI.Columns((UI.Muted("Tax"), 1), (UI.Text(Money.Format(preview.Tax, preview.Currency)), 1)), UI.Text(Money.Format(preview.Total, preview.Currency), 28, true), UI.Muted("Saved as a draft. No payment is collected.")), PrimaryButtonText = "Save quotation", CloseButtonText = "Keep editing", DefaultButton = ContentDialogButton.Close };
        return await UI.ShowThemedAsync(dialog) == ContentDialogResult.Primary;
    }

    private async Task OpenEmployeeCardAsync(long employee, long card, WorkspacePage tab)
    {
        var owner = CaptureConnection(); var lifetime = connectionLifetime.Token;
        try
        {
            using var api = owner.Open(); var pdf = await api.WorkIdPdfAsync(employee, card, lifetime);
            // The bytes are read before the picker opens, and the result is dropped if the
            // connection changed or the tab closed while downloading.
            var bytes = pdf.ReadBytes(); if (!SameConnection(owner) || tab.Closed) return;
            var picker = new global::Windows.Storage.Pickers.FileSavePicker { SuggestedStartLocation = global::Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary, SuggestedFileName = Path.GetFileNameWithoutExtension(pdf.FileName) };
            picker.FileTypeChoices.Add("Work ID PDF", [".pdf"]); WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
            // Checked again because the user may switch connection or close the tab while the
            // picker is open.
            var file = await picker.PickSaveFileAsync(); if (file is null || !SameConnection(owner) || tab.Closed) return;
            await global::Windows.Storage.FileIO.WriteBytesAsync(file, bytes); SetNotice(tab, "Work ID PDF saved.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { if (SameConnection(owner) && !tab.Closed) SetNotice(tab, WorkIdError(ex)); }
    }

    private async Task ConfirmSalaryPaymentAsync(DalnomexWorkspace data)
    {
        if (data.Payslips.Count == 0)
        {
            await ShowNoticeAsync("No salaries ready", "Prepare and lock payslips in Payroll, then return here.");
            return;
        }
        var owner = CaptureConnection();
        // Every payslip starts selected, matching the checkboxes that start checked.
        var selected = data.Payslips.Select(p => p.Id).ToHashSet();
        var panel = new StackPanel { Spacing = 10 };
        var choices = new List<CheckBox>();
        var all = new CheckBox { Content = "All ready employees", IsChecked = true };
        panel.Children.Add(all);
        foreach (var s in data.Payslips)
        {
            var choice = new CheckBox { Content = $"{s.Name} · {Money.Format(s.Net)}", IsChecked = true };
            choice.Checked += (_, _) => selected.Add(s.Id); choice.Unchecked += (_, _) => selected.Remove(s.Id);
            choices.Add(choice); panel.Children.Add(choice);
        }
        // Toggling "all" sets each box, and each box's own handler then updates the selection.
        all.Checked += (_, _) => choices.ForEach(c => c.IsChecked = true);
        all.Unchecked += (_, _) => choices.ForEach(c => c.IsChecked = false);
        var error = UI.Muted(""); panel.Children.Add(error);
        var dialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = "Pay salaries", Content = new ScrollViewer { Content = panel, MaxHeight = 450 }, PrimaryButtonText = "Review payment", CloseButtonText = "Cancel" };
        dialog.PrimaryButtonClick += (_, e) =>
        {
            // The dialog is held open until at least one employee is selected.
            if (selected.Count == 0) { error.Text = "Choose at least one employee."; e.Cancel = true; }
        };
        if (await UI.ShowThemedAsync(dialog) != ContentDialogResult.Primary || !SameConnection(owner)) return;
        // Ids are sorted so the request is the same whatever order the boxes were clicked in;
        // approval needs both company admin and approve permission.
        await ReviewMoney(new DalnomexReviewRequest("salary", null, null, null, null, [.. selected.Order()], null), data.Permissions.CompanyAdmin && data.Permissions.Approve);
    }

    private async Task RefreshRetailWorkspaceAsync(CancellationToken ct)
    {
        var owner = RetailTab;
        // The generation is bumped before any await, so a refresh started later makes every
        // earlier one fail IsCurrent and drop its results instead of overwriting newer state.
        var store = owner.Page?.Store.Id; var revision = ++Workspaces.LoadGeneration; var cache = owner.RetailCatalogue;
        // The shift request starts before the local pending-sale and collection reads and is
        // awaited only after them, so the network call overlaps the local lookups.
        var shiftTask = Api.RetailShiftWorkspaceAsync(ct); RetailShiftWorkspace shifts;
        var pending = await Commands.PendingNativeSale(owner);
        var overdue = await Commands.PendingRetailCollections(owner);
        try { shifts = await shiftTask; }
        catch (Exception error) { if (!Workspaces.IsCurrent(owner, revision, ct)) return; owner.Page = null; owner.OfflinePending = false; owner.Retail = null; SetNotice(owner, LoadFailureMessage(error, "Records on this PC will be shown when the service is reachable again."), LocalSalesSummary(pending, overdue) ?? OperationalStateText.ServiceUnavailable, true); return; }
        if (!Workspaces.IsCurrent(owner, revision, ct)) return;
        var catalogue = shifts.CurrentShift is null ? null : owner.RetailCatalogue;
        // The cached catalogue is refetched only when it belongs to another store or is older than
        // RetailCatalogueMaximumAge; with no open shift there is no catalogue at all.
        if (catalogue is not null && (catalogue.StoreId != shifts.CurrentShift.StoreId || !catalogue.Covers(Workspaces.RetailCatalogueMaximumAge)))
        {
            // The fetched data is kept only if the shift's store still matches the workspace's
            // current store and this refresh is still current; otherwise the older catalogue is
            // used.
            try { var data = await Api.RetailCatalogueAsync(shifts.CurrentShift.StoreId, ct: ct); if (shifts.CurrentShift.StoreId == shifts.CurrentShiftStoreId && Workspaces.IsCurrent(owner, revision, ct)) catalogue = new RetailCatalogueState(shifts.CurrentShift.StoreId, data, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow); }
            catch (Exception error) { if (!Workspaces.IsCurrent(owner, revision, ct)) return; SetNotice(owner, LoadFailureMessage(error, "The shift summary is available; local and cached product searches are available when product data loads."), null, true); }
        }
        RetailPageState page;
        try
        {
            // Tax rules get at most 250 ms, or less if the caller cancels first. The same linked
            // token also bounds RetailDataLoader below.
            using var taxTimeout = new CancellationTokenSource(); using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct, taxTimeout.Token); taxTimeout.CancelAfter(TimeSpan.FromMilliseconds(250));
            var taxVersion = store.HasValue ? TaxRulesCache.CachedVersion(store.Value) : null;
            TaxRuleSet? tax = null;
            // With no store this throws at once, and that error is not network or retriable, so it
            // escapes to the outer catch and the page shows the load failure.
            try { tax = await TaxRulesCache.LoadAsync(Api, store ?? throw new InvalidOperationException(), taxVersion, cancellation.Token); }
            catch (Exception error) when (IsNetworkFailure(error) || IsRetriableFailure(error)) { tax = store.HasValue ? await TaxRulesCache.RecentAsync(store.Value) : null; if (IsRetriableFailure(error)) taxVersion = null; }
            page = await RetailDataLoader.LoadAsync(Api, shifts.CurrentShiftStoreId, cancellation.Token, catalogue, tax, taxVersion);
            // The section-1 error is shown only when the catalogue returns nothing for an empty
            // search, meaning the cache holds no listing.
            if ((catalogue?.Find("") is null ? catalogue?.Sections[1].Error : null) is { } cacheWarning) { page.Status = Workspaces.MissingListingWarningText ?? OperationalStateText.CachedNotice; page.Error = cacheWarning; }
            // A tax warning is added after any catalogue error rather than replacing it.
            if (tax?.Warning is { } taxWarning) { page.Status = Workspaces.MissingListingWarningText ?? OperationalStateText.CachedNotice; page.Error = string.IsNullOrWhiteSpace(page.Error) ? taxWarning : $"{page.Error} {taxWarning}"; }
        }
        catch (Exception error) { if (!Workspaces.IsCurrent(owner, revision, ct)) return; page = new RetailPageState { Status = LoadFailureMessage(error, "Records on this PC will be shown when the service is reachable again."), Error = "Checkout data could not be loaded.", DraftsError = "Checkout data could not be loaded." }; }
        page.OfflinePending = pending is not null; page.OfflineSale = pending?.View; page.Collections = overdue;
        // This is checked again because the awaits above may have let a newer refresh or a
        // cancellation happen.
        if (!Workspaces.IsCurrent(owner, revision, ct)) return;
        owner.PageRevision = revision; owner.Page = page = page.WithSummary(shifts.CurrentShift, LocalSalesSummary(pending, overdue)); owner.SetRetailPreserved = true; owner.Retail = page; owner.MissingStoreWarning = shifts.CurrentShift is null ? OperationalStateText.NoCheckoutStore : null;
        if (shifts.CurrentShift is null)
            SetNotice(owner, shifts.CanOpenShift ? NoCheckoutShiftMessage : OperationalStateText.NoCheckoutStore, shifts.CanOpenShift ? OperationalStateText.ShiftNeedsOpening : OperationalStateText.NoCheckoutStore, true);
        else if (shifts.CurrentShift.AttentionText is not null)
            SetNotice(owner, Workspaces.WithWarning(StateIconMapper.TextWithState(OperationalStateText.ShiftAttention, shifts.CurrentShift.State, shifts.CurrentShiftStoreName), Workspaces.MissingListingWarningText), StateIconMapper.TextWithState(OperationalStateText.ShiftAttention, shifts.CurrentShift.State, shifts.CurrentShiftStoreName), true);
        else if (overdue.Count > 0)
            SetNotice(owner, Workspaces.WithWarning(HasLiveConnectivityFailure(overdue) ? "Collections are on this PC and will upload to operations automatically when the service is reachable." : "Customer collections are being uploaded or reviewed.", Workspaces.MissingListingWarningText), LocalSalesSummary(pending, overdue) ?? OperationalStateText.ServiceUnavailable, true);
        else SetNotice(owner, Workspaces.WithWarning(shifts.CurrentShift.Name, Workspaces.MissingListingWarningText), null, Workspaces.MissingListingWarningText is not null);
    }
}
