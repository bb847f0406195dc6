/*
 * Runs four groups of window actions: clearing the retail basket draft, checking for and
 * installing software updates, opening the bundled terms, and the Work ID workspace with its
 * issue, replace and revoke forms. The update methods share the checkingUpdates, offeringUpdate
 * and downloadingUpdate flags, so only one check, offer or download runs at a time, and all of
 * them stop once updateLifetime is cancelled. Each update step writes updateStatus and then calls
 * RefreshUpdateStatus to show it. WorkIdWorkspace draws into ContentArea from the tab's WorkIdPage
 * state, and its buttons reopen or reload that tab. The forms pass save callbacks to
 * ShowWorkspaceFormAsync, and those callbacks throw ArgumentException when input is invalid.
 */
using System.Diagnostics;
using ObbeLio.Core;
using ObbeLio.Windows.Controls;
using ObbeLio.Windows.Infrastructure;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ObbeLio.Windows;

public sealed partial class MainWindow
{
    /// <summary>
    /// The guards are checked again after every await, because the basket can change while the
    /// dialog is open or while the method waits for the lock. The operation id is captured first so
    /// that a basket replaced in the meantime cancels this clear.
    /// </summary>
    private async Task StartNewRetailBasket(AutoSuggestBox search)
    {
        if (!CanSwitchBasket || basket.Count == 0) return;
        var operation = basketOperation;
        if (!await ConfirmAsync("Clear the current basket?", "This removes the items from the current draft.", "Clear basket")) return;
        // The user may have taken seconds to answer, so the state is checked again before anything
        // changes.
        if (!CanSwitchBasket || operation != basketOperation) return;
        // The flag stays set for the whole clear, and the outer finally resets it and redraws even
        // when the save fails.
        changingRetailBasket = true;
        try
        {
            // The connection is captured before the waits, and the work stops if SameConnection no
            // longer matches after them.
            var owner = CaptureConnection();
            // Saves of the basket are serialised through this lock, and the finally below always
            // releases it.
            await basketSaveLock.WaitAsync();
            try
            {
                // A checkout, an uncertain sale or a pending collection that started while waiting
                // for the lock blocks the clear.
                if (!SameConnection(owner) || checkoutBusy || uncertainSale || retailCollectionPending || operation != basketOperation) return;
                var next = Guid.NewGuid();
                // The empty draft is saved before the in-memory basket is cleared, so a failed
                // save leaves the items on screen and shows a notice. The scanner cursor and held
                // baskets carry over unchanged.
                await store.SaveAsync(BasketKey, new SavedBasket(next, Array.Empty<BasketLine>(), false, default, false, retailScannerCursor, heldRetailBaskets));
                if (!SameConnection(owner)) return;
                // A new operation id makes any earlier captured id stale, so concurrent basket
                // actions that compare against it stop.
                basket.Clear(); basketOperation = next;
            }
            finally { basketSaveLock.Release(); }
            // The UI is reset only after the lock is released and the save has succeeded.
            DrawBasket(); search.Text = ""; search.Focus(FocusState.Programmatic);
        }
        catch (Exception error) when (error is not OutOfMemoryException) { await ShowNoticeAsync("Draft could not be saved", Friendly(error)); }
        finally { changingRetailBasket = false; DrawBasket(); }
    }
    static string AppVersion => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.1.0";
    /// <summary>
    /// With showResult false, only the status text and the bottom info bar change. With showResult
    /// true, the outcome is also shown in a dialog or an offer.
    /// </summary>
    private async Task CheckUpdates(bool showResult)
    {
        if (checkingUpdates || downloadingUpdate || offeringUpdate || updateLifetime.IsCancellationRequested) return;
        checkingUpdates = true; updateStatus = "Checking for updates…"; RefreshUpdateStatus();
        try
        {
            var release = await updates.CheckAsync(updateLifetime.Token);
            var version = SoftwareUpdates.ParseVersion(release.Version);
            // The highest version already accepted is stored, which blocks rollback: if 1.5.0 is
            // stored and the catalogue reports 1.4.9, the check fails. An equal version passes.
            var highest = await store.ReadAsync<HighestRelease>("highest-release");
            if (highest is not null && version < SoftwareUpdates.ParseVersion(highest.Version))
                throw new InvalidDataException("The update catalogue is older than a release already verified on this PC.");
            // The stored highest version is overwritten after each check that passes the guard.
            await store.SaveAsync("highest-release", new HighestRelease(release.Version));
            // An update is offered only when it is strictly newer than the running AppVersion.
            availableUpdate = version > SoftwareUpdates.ParseVersion(AppVersion) ? release : null;
            // When the window is closing, the UI is left alone, but the finally still resets
            // checkingUpdates.
            if (updateLifetime.IsCancellationRequested) return;
            updateStatus = availableUpdate is null ? "You have the latest version (" + AppVersion + ")" : "Version " + release.Version + " is available";
            // The previous notice is removed, so at most one update bar is ever shown.
            if (updateNotice is not null) { Root.Children.Remove(updateNotice); updateNotice = null; }
            RefreshUpdateStatus();
            if (availableUpdate is not null)
            {
                updateNotice = new InfoBar
                {
                    IsOpen = true, IsClosable = true, Title = "ObbeLio " + release.Version + " is ready",
                    Message = "Install when you are ready.", Severity = InfoBarSeverity.Informational,
                    VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Stretch,
                    Margin = new Thickness(20, 0, 20, 10), ActionButton = UI.Action("View update", () => OfferUpdate())
                };
                Grid.SetRow(updateNotice, 1); Root.Children.Add(updateNotice);
                // A manual check goes straight to the install dialog, while an automatic check
                // leaves only the bar.
                if (showResult) await OfferUpdate();
            }
            else if (showResult) await ShowNoticeAsync("ObbeLio is up to date", updateStatus);
        }
        catch (OperationCanceledException) { updateStatus = "Update check paused. Check again when connected."; }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            updateStatus = "Could not check for updates. Try again when connected.";
            // An InvalidDataException, such as the rollback refusal above, shows its own message;
            // other errors show the generic status.
            if (showResult) await ShowNoticeAsync("Update check unavailable", ex is InvalidDataException ? ex.Message : updateStatus);
        }
        finally { checkingUpdates = false; RefreshUpdateStatus(); }
    }
    /// <summary>
    /// Either control can be null before the settings view exists, so each one is updated only when
    /// present.
    /// </summary>
    void RefreshUpdateStatus()
    {
        if (updateStatusText is not null) updateStatusText.Text = updateStatus;
        if (updateSettingsButton is not null) updateSettingsButton.Visibility = availableUpdate is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private async Task OfferUpdate()
    {
        // One offer or download at a time, and none once the window is closing. Only the release
        // the last check verified is offered.
        if (availableUpdate is not { } release || offeringUpdate || downloadingUpdate || updateLifetime.IsCancellationRequested) return;
        // The flag is set before the dialog opens, so pressing "View update" again while the
        // dialog is open does nothing.
        offeringUpdate = true;
        try
        {
            var dialog = new ContentDialog
            {
                XamlRoot = Root.XamlRoot, Title = "ObbeLio " + release.Version, PrimaryButtonText = "Download and install", CloseButtonText = "Later",
                Content = UI.Stack(UI.Text(release.Notes.Length > 0 ? release.Notes : "A new version of ObbeLio for Windows is ready.", 14, false),
                    UI.Muted("The installer runs only if it matches the signed release. Save your work first: the installer may close ObbeLio."))
            };
            // Any result other than the primary button, including Later or closing the dialog,
            // returns here, and the finally clears both flags.
            if (await UI.ShowThemedAsync(dialog) != ContentDialogResult.Primary) return;
            downloadingUpdate = true; updateStatus = "Downloading ObbeLio " + release.Version + "…"; RefreshUpdateStatus();
            var folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObbeLio", "Windows", "Updates");
            // DownloadAsync returns the installer path and stops on updateLifetime cancellation.
            // The status changes to "started" only after the download succeeds.
            var installer = await updates.DownloadAsync(release, folder, updateLifetime.Token);
            updateStatus = "The ObbeLio " + release.Version + " installer has started";
            // UseShellExecute starts the installer through the Windows shell rather than as a
            // direct child process.
            Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
        }
        catch (OperationCanceledException) { updateStatus = "Update download paused. Check again when connected."; }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            updateStatus = "The update could not be installed. Try again when connected.";
            // A refused download (wrong origin or digest) shows its own text; other failures show
            // the generic status.
            if (!updateLifetime.IsCancellationRequested) await ShowNoticeAsync("Update not installed", ex is InvalidDataException ? ex.Message : updateStatus);
        }
        finally { downloadingUpdate = false; offeringUpdate = false; RefreshUpdateStatus(); }
    }

    /// <summary>
    /// Opens the terms text file shipped beside the app with the shell's default program. If it
    /// fails, for example because the file is missing, a notice is shown instead.
    /// </summary>
    private async Task OpenTerms()
    {
        var path = System.IO.Path.Combine(AppContext.BaseDirectory, "Notices", "ObbeLio-Terms.txt");
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { await ShowNoticeAsync("Terms unavailable", "Read the terms at obbelio.com or use Contact for assistance."); }
    }
    /// <summary>
    /// Each employee gets its own workspace key, so employee 42 opens "work-id:42" at page 1.
    /// </summary>
    void OpenEmployeeWorkId(long employee, string name) => OpenWorkspace("work-id", name + " · Work ID", "work-id:" + employee, new WorkIdPage(employee, 1));

    /// <summary>
    /// A state with Employee 0 shows the searchable employee directory, and any other value shows
    /// that employee's current card and card history.
    /// </summary>
    private async Task WorkIdWorkspace(CancellationToken ct)
    {
        if (!Allowed("work-id.read")) { Denied(); return; }
        // A tab without WorkIdPage state starts at page 1 of the directory.
        var tab = CurrentWorkspace; var state = tab.State as WorkIdPage ?? new WorkIdPage(0, 1);
        if (state.Employee == 0)
        {
            var page = await api.WorkIdDirectoryAsync(pageSearch, state.Page, ct);
            // Cancellation is checked before any control is added, so a render that has been
            // superseded leaves ContentArea untouched.
            ct.ThrowIfCancellationRequested();
            // A new search stores the query on the tab, resets the page to 1 and reloads; `with`
            // makes a new page record rather than changing the old one.
            var box = Search("Search employee name or number", query => { tab.Search = query; tab.State = state with { Page = 1 }; ReloadWorkspace(tab); });
            box.Text = tab.Search; ContentArea.Children.Add(box);
            if (page.Items.Count == 0) ContentArea.Children.Add(UI.EmptyState("No employees found", "Search by employee name or number."));
            else
            {
                // Each row is keyed by the employee id and carries the employee object as its
                // Source, which OpenRecord reads back.
                var table = new RecordTable(["Employee", "Employee number", "Position"], page.Items.Select(employee => (employee.Id.ToString(), (IReadOnlyList<string>)new[]
                { employee.Name, employee.StaffNumber ?? "—", employee.Position ?? "—" }, (object)employee)), null, false, "Open Work ID") { ShowFilter = false };
                table.OpenRecord = record => { if (record.Source is WorkIdEmployee item) OpenEmployeeWorkId(item.Id, item.Name); };
                ContentArea.Children.Add(UI.Panel(table));
            }
            WorkIdPager(tab, state, page.Page, page.Pages); return;
        }
        var data = await api.EmployeeWorkIdsAsync(state.Employee, state.Page, ct); ct.ThrowIfCancellationRequested();
        var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        tools.Children.Add(UI.Action("All employees", () => Navigate("work-id")));
        tools.Children.Add(UI.Action("Refresh", () => ReloadWorkspace(tab)));
        ContentArea.Children.Add(tools);

        var current = data.Current;
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // Issue and Replace appear only when the server reports CanIssue; the label depends on
        // whether a current card exists.
        if (data.CanIssue) actions.Children.Add(UI.Action(current is null ? "Issue Work ID" : "Replace Work ID", () => IssueWorkId(tab, data), true));
        if (current is not null)
        {
            // The card task is discarded with `_ =`, so the click handler does not wait for the
            // PDF.
            actions.Children.Add(UI.Action("Save PDF", () => _ = OpenEmployeeCardAsync(state.Employee, current.Id, tab)));
            if (data.CanRevoke) actions.Children.Add(UI.Action("Revoke", () => RevokeWorkId(tab, data.Employee, current)));
        }
        if (current is null)
            ContentArea.Children.Add(UI.Panel(UI.Text("No current Work ID", 20, true), actions));
        else
        {
            // Labels follow VerificationFields order, not the order of PublicFields, and "None" is
            // shown when no field is public.
            var visible = string.Join(", ", VerificationFields.Where(field => current.PublicFields.Contains(field.Key)).Select(field => field.Label).DefaultIfEmpty("None"));
            ContentArea.Children.Add(UI.Panel(UI.Text("Current Work ID", 20, true), UI.Text(WorkIdDates(current), 14),
                UI.Muted(current.TemplateName), UI.Muted("QR verification fields · " + visible), actions));
        }

        ContentArea.Children.Add(UI.Text("Card history", 19, true));
        if (data.History.Count == 0) ContentArea.Children.Add(UI.Muted("No cards issued yet."));
        foreach (var card in data.History)
        {
            var details = UI.Stack(UI.Text(WorkIdDates(card), 15, true), UI.Muted(card.TemplateName));
            // A revocation reason is shown only when it has non-blank text.
            if (!string.IsNullOrWhiteSpace(card.RevocationReason)) details.Children.Add(UI.Muted(card.RevocationReason));
            // The details take three parts of the row width and the Save PDF button takes one.
            ContentArea.Children.Add(UI.Panel(UI.Columns((details, 3), (UI.Action("Save PDF", () => _ = OpenEmployeeCardAsync(state.Employee, card.Id, tab)), 1))));
        }
        WorkIdPager(tab, state, data.Page, data.Pages);
    }
    /// <summary>
    /// Nothing is drawn for 0 or 1 pages. On page 1 of 3, for example, only the label and Next
    /// appear; on page 3 of 3, only Previous and the label appear.
    /// </summary>
    void WorkIdPager(WorkspacePage tab, WorkIdPage state, int page, int pages)
    {
        if (pages <= 1) return;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // The tab is a class, so paging stores the new page on it and reloads it.
        var (previous, next) = WorkIdPaging(tab, state, page);
        if (page > 1) row.Children.Add(UI.Action("Previous", previous));
        row.Children.Add(UI.Muted($"Page {page} of {pages}"));
        if (page < pages) row.Children.Add(UI.Action("Next", next));
        ContentArea.Children.Add(row);
    }
    /// <summary>
    /// The status is title-cased (a status in all capitals stays unchanged). Dates in yyyy-MM-dd
    /// become "dd MMM yyyy" with the current culture's month name, and a date that does not parse
    /// is shown as it came.
    /// </summary>
    static string WorkIdDates(WorkIdCard card)
    {
        static string Format(string iso) => DateOnly.TryParseExact(iso, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date) ? date.ToString("dd MMM yyyy") : iso;
        return System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(card.Status) + " · Issued " + Format(card.IssueDate) + " · " + (card.ExpiryDate is null ? "No expiry" : "Expires " + Format(card.ExpiryDate));
    }
    private Task IssueWorkId(WorkspacePage tab, EmployeeWorkIds data)
    {
        var current = data.Current;
        // The issue date defaults to the server's today. ParseExact throws if data.Today is not in
        // yyyy-MM-dd.
        var issueDate = new CalendarDatePicker { Header = "Issue date", Date = DateTimeOffset.ParseExact(data.Today, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal) };
        var expiryDate = new CalendarDatePicker { Header = "Expiry date (optional)" };
        // A replacement starts from the fields public on the current card; a first card starts
        // from four default keys.
        var defaultFields = current?.PublicFields ?? new[] { "full_name", "job_title", "company_name", "employee_id" };
        // Photo always starts unchecked, even if the current card showed it, so publishing a photo
        // needs permission to be given again each time.
        var fields = VerificationFields.Select(field => new CheckBox { Content = field.Label, Tag = field.Key, IsChecked = field.Key != "photo" && defaultFields.Contains(field.Key) }).ToArray();
        var allowPhoto = new CheckBox { Content = "I have permission to show this photo publicly", IsEnabled = false };
        // Single throws unless VerificationFields contains exactly one "photo" key.
        var photo = fields.Single(field => (string?)field.Tag == "photo");
        photo.Checked += (_, _) => allowPhoto.IsEnabled = true;
        photo.Unchecked += (_, _) => { allowPhoto.IsChecked = false; allowPhoto.IsEnabled = false; };
        var form = UI.Stack(UI.Text(data.Employee.Name, 18, true), issueDate, expiryDate, UI.Text("Show when someone scans the QR code", 15, true));
        foreach (var field in fields) form.Children.Add(field);
        form.Children.Add(allowPhoto);
        var confirm = new CheckBox { Content = UI.Text(current is null ? "I confirm this Work ID can be issued." : "I confirm this will replace the current card and disable its QR code.", 14) };
        form.Children.Add(confirm);
        // The operation id is created once per form, so every retry of the save sends the same id.
        var operation = Guid.NewGuid(); WorkIdIssue? submitted = null;
        return ShowWorkspaceFormAsync(tab: tab, title: current is null ? "Issue Work ID" : "Replace Work ID", action: current is null ? "Issue card" : "Replace card", fields: form, save: async (client, ct) =>
        {
            if (issueDate.Date is not { } issue) throw new ArgumentException("Choose an issue date.");
            // Only the calendar dates are compared, so an expiry on the issue day is accepted.
            if (expiryDate.Date is { } expiry && expiry.Date < issue.Date) throw new ArgumentException("Expiry must be on or after the issue date.");
            if (photo.IsChecked == true && allowPhoto.IsChecked != true) throw new ArgumentException("Confirm permission to publish the photo or clear Photo.");
            if (confirm.IsChecked != true) throw new ArgumentException("Confirm this change to continue.");
            var publicFields = fields.Where(field => field.IsChecked == true).Select(field => (string)field.Tag!).ToArray();
            var request = new WorkIdIssue(issue.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), expiryDate.Date is { } picked ? picked.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : null, current?.Id, publicFields, allowPhoto.IsChecked == true, current is not null, true);
            // Once a request has been sent under this operation id, a retry must carry identical
            // inputs; changed inputs are refused rather than sent under the same id.
            if (submitted is not null && !WorkIdInputsMatch(submitted, request)) throw new ArgumentException("Retry with the submitted details, or close this form and refresh before editing.");
            submitted = request;
            try { await client.IssueWorkIdAsync(data.Employee.Id, request, operation, ct); }
            catch (ApiException rejected) when (rejected.StatusCode == 422) { submitted = null; throw; }
        });
    }
    /// <summary>
    /// Record equality would compare the arrays by reference, so the second request is copied with
    /// the first's array before the records are compared. The array contents are then compared in
    /// order, so the same fields in a different order do not match.
    /// </summary>
    static bool WorkIdInputsMatch(WorkIdIssue first, WorkIdIssue second) => first == second with { PublicFields = first.PublicFields } && first.PublicFields.SequenceEqual(second.PublicFields);
    private Task RevokeWorkId(WorkspacePage tab, WorkIdEmployee employee, WorkIdCard card)
    {
        var reason = new TextBox { Header = "Reason for revoking", MaxLength = 255 };
        var form = UI.Stack(UI.Text(employee.Name, 18, true), UI.Muted("The QR code will stop verifying this card."), reason);
        return ShowWorkspaceFormAsync(tab: tab, title: "Revoke Work ID", action: "Revoke card", fields: form, save: async (client, ct) =>
        {
            // The reason is trimmed, so whitespace alone is refused; MaxLength caps the typed text
            // at 255 characters.
            var value = reason.Text.Trim();
            if (value.Length == 0) throw new ArgumentException("Enter a reason.");
            await client.RevokeWorkIdAsync(employee.Id, card.Id, value, ct);
        });
    }
    /// <summary>
    /// After a network failure or cancellation the outcome is unknown, so the message advises a
    /// refresh. Validation messages are shown as written, and any other error goes through
    /// Friendly.
    /// </summary>
    static string WorkIdError(Exception error) => error switch { HttpRequestException or OperationCanceledException => "Couldn’t reach ObbeLio. Refresh the employee to check the card status.", ArgumentException => error.Message, _ => Friendly(error) };
    /// <summary>
    /// The workspace being rendered takes precedence over the selected one.
    /// </summary>
    private MainWindow.WorkspacePage CurrentWorkspace => renderingWorkspace.Value ?? selectedWorkspace;
    /// <summary>
    /// The target is the body being rendered, then the current workspace's body, then the initial
    /// content area.
    /// </summary>
    private StackPanel ContentArea => renderingBody.Value ?? CurrentWorkspace?.Body ?? InitialContentArea;
    /// <summary>
    /// Reads "home" when there is no workspace, and a value set then is dropped.
    /// </summary>
    private string currentArea { get => CurrentWorkspace?.Route ?? "home"; set { var tab = CurrentWorkspace; if (tab is not null) tab.Route = value; } }
}
