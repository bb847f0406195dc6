/*
 * Renders the saved payroll comparisons and payroll configuration health workspaces, builds the
 * pension policy rows and opens policy terms, and keeps the read cache and session checks that
 * retained workspace tabs rely on. InitializeReadPerformance gives the API a ScopedReadCache.
 * ConfigureReadScope resets that cache and the workspace catalog whenever the digest of origin,
 * token and session changes. VerifySession shares one in-flight session request between callers.
 * Revisit uses it to refresh a retained tab after the next rendered frame, and a rejected session
 * leads to ExpireReadSession, which drops the signed-in state, clears the cache and reloads.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using Uri = System.Uri;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using ObbeLio.Windows.Infrastructure;
using ObbeLio.Core;
using Windows.Graphics;

namespace ObbeLio.Windows;

public sealed partial class MainWindow
{
    /// <summary>
    /// Builds the saved comparisons list from the workspace's ScenarioFilter and the shared
    /// payrollPeriod, and re-renders through LoadArea whenever the month, filter or page changes.
    /// </summary>
    async Task PayrollScenariosWorkspace(CancellationToken ct)
    {
        // Workspace state that is not a ScenarioFilter, or no workspace, gives a fresh filter with
        // no employee and the first page.
        var filter = CurrentWorkspace?.State as ScenarioFilter ?? new(null, 1);
        var data = await api.PayrollScenariosAsync(payrollPeriod, filter.Page, filter.Employee, ct);
        // A load cancelled while the request was in flight stops here, before anything is added to
        // ContentArea.
        ct.ThrowIfCancellationRequested();
        ContentArea.Children.Add(UI.Text("Saved comparisons", 22, true));
        // The period comes back as yyyy-MM, so appending "-01" gives the first day of that month;
        // any other shape makes ParseExact throw.
        var month = new CalendarDatePicker { Header = "Payroll month", Date = new DateTimeOffset(DateTime.ParseExact(data.Period + "-01", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)) };
        month.DateChanged += (_, _) =>
        {
            // Picking another day in the same month formats to the same period and does nothing,
            // so only a real month change reloads.
            if (month.Date is { } picked && picked.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture) != payrollPeriod)
            {
                payrollPeriod = picked.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
                // The month change returns to the first page but keeps the employee filter through
                // the record copy.
                if (CurrentWorkspace is not null) CurrentWorkspace.State = filter with { Page = 1 };
                LoadArea();
            }
        };
        ContentArea.Children.Add(month);
        ContentArea.Children.Add(UI.Action("Choose an employee to compare", () =>
        {
            Navigate("payroll");
            payrollTab = "salaries";
            LoadArea();
        }));
        // The "All employees" action is only offered while the list is narrowed to one employee.
        if (filter.Employee is not null) ContentArea.Children.Add(UI.Action("All employees", () => OpenPayrollScenarios(null)));
        foreach (var item in data.Items)
        {
            ContentArea.Children.Add(UI.Panel(
                UI.Text(item.Employee, 18, true),
                UI.Muted(item.CreatedAt),
                UI.Action("Open comparison", () => OpenPayrollScenarioAsync(item.Id))));
        }
        if (data.Items.Count == 0) ContentArea.Children.Add(UI.Muted("No saved comparisons in this payroll scope and month."));
        var pager = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        // The page number is captured from this response, so on page 2 of 5 Previous stores page 1
        // and Next stores page 3 before reloading.
        if (data.Page > 1) pager.Children.Add(UI.Action("Previous", () => { CurrentWorkspace.State = filter with { Page = data.Page - 1 }; LoadArea(); }));
        pager.Children.Add(UI.Muted($"Page {data.Page} of {data.Pages}"));
        if (data.Page < data.Pages) pager.Children.Add(UI.Action("Next", () => { CurrentWorkspace.State = filter with { Page = data.Page + 1 }; LoadArea(); }));
        ContentArea.Children.Add(pager);
        ContentArea.Children.Add(UI.Action("Comparison help", () => ProductHelp("payroll-comparisons")));
    }

    PolicyInput PolicyPensions(JsonElement value, PolicyTermLookups lookups, bool membership)
    {
        // Each saved enrolment or scheme becomes one row; removed rows are not read back.
        var rows = new PensionTermRows { membership = membership, lookups = lookups, list = new StackPanel { Spacing = 12 } };
        // Any value that is not a JSON array, such as null, starts with no rows.
        if (value.ValueKind == JsonValueKind.Array)
            foreach (var item in value.EnumerateArray()) rows.AddRow(item);
        // The returned input reads its value through rows.ReadAll, and the add action appends a
        // blank row to the same list.
        return new PolicyInput(UI.Stack(rows.list, UI.Action(membership ? "Add enrolment" : "Add scheme", rows.AddEmptyRow)), rows.ReadAll);
    }

    /// <summary>
    /// The lease holds only with a session and an unexpired token, and only within five minutes of
    /// verification. Requiring verifiedAt to be no later than now rejects a verification time that
    /// lies in the future, for example after the clock moves back.
    /// </summary>
    bool ReadLeaseValid => session is not null && activeToken is not null && activeToken.ExpiresAt > DateTimeOffset.UtcNow && verifiedAt <= DateTimeOffset.UtcNow && DateTimeOffset.UtcNow - verifiedAt < TimeSpan.FromMinutes(5);

    void InitializeReadPerformance()
    {
        // The cache keeps its snapshots in the window's store and is handed to the API so reads
        // can go through it.
        reads = new ScopedReadCache(new WindowsReadSnapshots(store), null);
        api.ReadCache = reads;
        reads.Changed += ReadChanged;
    }

    /// <summary>
    /// The cache raises Changed from its background fetches, so the change is handled on the UI
    /// thread.
    /// </summary>
    void ReadChanged(ReadCacheEvent change) =>
        DispatcherQueue.TryEnqueue(() => new ReadCacheChange { change = change, window = this }.Handle());

    void ConfigureReadScope(CurrentSession value, SavedToken token, DateTimeOffset at)
    {
        verifiedAt = at;
        // The scope digest covers the API origin, a digest of the token and the serialized
        // session. When the session has no AccessRevision, the verification ticks are added, so
        // every such verification gives a new scope.
        var scope = ScopedReadCache.Digest(api.Origin.AbsoluteUri + OfflinePolicy.Digest(token.Token) + JsonSerializer.Serialize(value, ApiJson.Options) + (value.AccessRevision is null ? at.UtcTicks.ToString() : ""));
        // An unchanged scope keeps the cached reads and the workspace catalog.
        if (scope == readScope) return;
        readScope = scope;
        reads.SetScope(scope);
        // The catalog and its owner are cleared so they are fetched again under the new scope.
        workspaceCatalog = null;
        catalogOwner = "";
    }

    /// <summary>
    /// Returns the current session without a request while it was verified less than 30 seconds
    /// ago, online, under a valid lease, unless force is set. Otherwise it joins or starts the
    /// shared verification.
    /// </summary>
    Task<CurrentSession> VerifySession(CancellationToken ct, bool force = false)
    {
        lock (verificationGate)
        {
            if (!force && ReadLeaseValid && !offlineMode && DateTimeOffset.UtcNow - verifiedAt < TimeSpan.FromSeconds(30))
                return Task.FromResult(session);
            // Only one verification runs at a time. It runs on connectionLifetime rather than the
            // caller's token, so one caller cancelling does not end the request for the others.
            if (verification is null || verification.IsCompleted)
                verification = api.SessionAsync(connectionLifetime.Token);
            // WaitAsync lets each caller stop waiting on its own token while the shared request
            // continues.
            return verification.WaitAsync(ct);
        }
    }

    /// <summary>
    /// Maps a tab route to the cache keys it shows. Routes match exactly, so "payroll" claims every
    /// "payroll/" key, audit and health included. A route "resource:x" matches keys starting
    /// "workspaces/x?", and "module:x" matches only "workspaces/modules/x/overview".
    /// </summary>
    static bool ReadBelongsTo(WorkspacePage tab, string key) => tab.Route switch
    {
        "home" => key.StartsWith("command-center/", StringComparison.Ordinal),
        "people" => key.StartsWith("employees?", StringComparison.Ordinal),
        "reports" => key.StartsWith("reports", StringComparison.Ordinal),
        "payroll-audit" => key.StartsWith("payroll/audit", StringComparison.Ordinal),
        "payroll-scenarios" => key.StartsWith("payroll/scenarios", StringComparison.Ordinal),
        "payroll-health" => key.StartsWith("payroll/health", StringComparison.Ordinal),
        "compliance-calendar" => key.StartsWith("payroll/calendar", StringComparison.Ordinal),
        "accounts" => key.StartsWith("accounting/", StringComparison.Ordinal),
        "payroll" => key.StartsWith("payroll/", StringComparison.Ordinal),
        var route when route.StartsWith("resource:", StringComparison.Ordinal) => key.StartsWith("workspaces/" + route["resource:".Length..] + "?", StringComparison.Ordinal),
        var route when route.StartsWith("module:", StringComparison.Ordinal) => key == "workspaces/modules/" + route["module:".Length..] + "/overview",
        _ => false
    };

    /// <summary>
    /// True while a text, rich text or password box in the window has keyboard focus.
    /// </summary>
    bool FocusedInput() => FocusManager.GetFocusedElement(Root.XamlRoot) is TextBox or RichEditBox or PasswordBox;

    void TrimReadViews(WorkspacePage keep)
    {
        // Keeps the seven most recently loaded refreshable tabs apart from keep. With ten such
        // tabs, the three loaded longest ago have their content dropped and are marked stale, so
        // Revisit loads them again.
        foreach (var tab in workspaces.Where(t => !ReferenceEquals(t, keep) && t.Loaded && !t.Loading && CanRefresh(t)).OrderByDescending(t => t.LoadedAt).Skip(7))
        {
            tab.Body.Children.Clear();
            tab.Loaded = false;
            tab.Stale = true;
        }
    }

    /// <summary>
    /// Tabs with unsaved edits, record and report tabs, and settings are never trimmed or refreshed
    /// in the background.
    /// </summary>
    static bool CanRefresh(WorkspacePage tab) =>
        !tab.Dirty && !tab.Route.StartsWith("record:", StringComparison.Ordinal) && !tab.Route.StartsWith("report:", StringComparison.Ordinal) && tab.Route != "settings";

    void SetNotice(WorkspacePage tab, string message)
    {
        tab.Notice.Text = message;
        // An empty message hides the notice instead of showing a blank bar.
        tab.Notice.Visibility = message.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    void AfterFrame(Action action)
    {
        // The handler is declared first so the lambda can remove itself and run only once.
        EventHandler<object>? render = null;
        render = (_, _) =>
        {
            CompositionTarget.Rendering -= render;
            // Queuing at low priority after the first Rendering callback runs the action once the
            // frame showing the retained content has been drawn.
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => action());
        };
        CompositionTarget.Rendering += render;
    }

    void Revisit(WorkspacePage tab)
    {
        // A tab whose content was trimmed or never loaded is loaded in full instead of refreshed.
        if (!tab.Loaded)
        {
            LoadArea(tab);
            return;
        }
        if (!CanRefresh(tab)) return;
        // The start timestamp lets the trace measure how long the retained view took to reach its
        // first frame.
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        AfterFrame(async () =>
        {
            PerformanceTrace.View(tab.Route, true, "retained_frame", started);
            // The refresh is skipped if the tab closed, another tab was selected in the meantime,
            // or nobody is signed in.
            if (tab.Closed || !ReferenceEquals(tab, selectedWorkspace) || activeToken is not { } token) return;
            try
            {
                var prior = readScope;
                var current = await VerifySession(tab.Cancellation.Token);
                // A sign-out or token change during verification abandons the refresh so the new
                // session's state is not overwritten.
                if (tab.Closed || !ReferenceEquals(activeToken, token)) return;
                session = current;
                await RememberSession(current, token);
                // If readScope changed while the session was being remembered, cached reads belong
                // to another scope, so the whole window applies the session and reloads.
                if (prior != readScope)
                {
                    ApplySession();
                    await LoadArea();
                    return;
                }
                // Otherwise the tab reloads only when it is marked stale or was loaded more than
                // 20 seconds ago.
                if (tab.Stale || DateTimeOffset.UtcNow - tab.LoadedAt > TimeSpan.FromSeconds(20))
                    await LoadArea(tab);
            }
            catch (OperationCanceledException)
            {
            }
            catch (ApiException e) when (DeviceSessionPolicy.IsSessionRejection(e))
            {
                // A response that rejects the device session signs the window out of reads with
                // the server's message.
                await ExpireReadSession(token, e.Message);
            }
            catch
            {
                // Any other failure keeps the retained content and shows a notice on the tab.
                SetNotice(tab, "Couldn’t refresh. Showing saved information.");
            }
        });
    }

    /// <summary>
    /// Returns true only when a forced verification confirms the rejection and the read session was
    /// expired. It returns false for a token that is no longer active, during sign-out, or when the
    /// caller has cancelled.
    /// </summary>
    async Task<bool> ConfirmSessionRejection(ApiException error, SavedToken token, CancellationToken ct)
    {
        if (token is null || !ReferenceEquals(token, activeToken) || signingOut || ct.IsCancellationRequested) return false;
        try
        {
            var rejection = await DeviceSessionPolicy.ConfirmRejectionAsync(error, c => VerifySession(c, true), ct);
            if (rejection is null) return false;
            await ExpireReadSession(token, rejection.Message);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return false;
        }
    }

    async Task ExpireReadSession(SavedToken token, string reason)
    {
        // A token that has already been replaced, or a sign-out in progress, leaves the current
        // state alone.
        if (!ReferenceEquals(token, activeToken) || signingOut) return;
        // Cancelling the connection lifetime ends the shared verification and other requests
        // started with its token.
        connectionLifetime.Cancel();
        basket.Clear();
        products = Array.Empty<ProductRow>();
        catalogueCache = null;
        loadedOwner = null;
        outbox = null;
        activeToken = null;
        api.SetAccessToken(null);
        session = null;
        offlineMode = false;
        draftSyncPaused = false;
        readScope = "";
        verifiedAt = default;
        // Both saved session entries are removed from the store.
        store.Remove("session");
        store.Remove("verified-session");
        ApplySession();
        // The session button stays disabled while the cache clears and the area reloads, and the
        // finally block enables it again even if that fails.
        SessionButton.IsEnabled = false;
        try
        {
            await reads.ClearAsync();
            await LoadArea();
            ConnectionLabel.Text = reason;
        }
        finally
        {
            SessionButton.IsEnabled = true;
        }
    }

    void OpenPayrollChecks()
    {
        // The period is read before the workspace opens and then stored on the newly selected tab,
        // so the checks reload for that month.
        var period = payrollPeriod;
        OpenWorkspace("payroll-health", null, null, null);
        selectedWorkspace.PayrollPeriod = period;
        ReloadWorkspace(selectedWorkspace);
    }

    async Task PayrollHealthWorkspace(CancellationToken ct)
    {
        // The workspace state is the page number, and any other state starts at page 1.
        var page = CurrentWorkspace?.State is int current ? current : 1;
        var data = await api.PayrollHealthAsync(payrollPeriod, page, pageSearch, ct);
        ct.ThrowIfCancellationRequested();
        // The checked and needs-review metrics count only the employees on the current page.
        ContentArea.Children.Add(UI.Columns([
            (UI.Metric("Employees checked", $"{data.Checked} / {data.Total}", "on this page"), 1),
            (UI.Metric("Need review", data.EmployeesNeedingReview.ToString(), "on this page"), 1),
            (UI.Metric("Calculation profile", data.Profile.Mode == "policy" ? "Policy" : "Existing", data.Period), 1)]));
        var month = new CalendarDatePicker { Header = "Payroll month", Date = new DateTimeOffset(DateTime.ParseExact(data.Period + "-01", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)) };
        month.DateChanged += (_, _) =>
        {
            // As in the comparisons view, only a change of month reloads, and it goes back to page
            // 1.
            if (month.Date is { } picked && picked.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture) != payrollPeriod)
            {
                payrollPeriod = picked.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
                if (CurrentWorkspace is not null) CurrentWorkspace.State = 1;
                LoadArea();
            }
        };
        ContentArea.Children.Add(month);
        // A new search is stored in pageSearch and also returns to the first page.
        ContentArea.Children.Add(Search("Find an employee", query =>
        {
            pageSearch = query;
            if (CurrentWorkspace is not null) CurrentWorkspace.State = 1;
            LoadArea();
        }));
        ContentArea.Children.Add(UI.Muted(data.Scope));
        foreach (var issue in data.CompanyChecks)
        {
            ContentArea.Children.Add(UI.Panel(
                UI.Text(issue.Message, 15, true),
                UI.Action(issue.Action == "company_setup" ? "Company details" : "Payroll settings", () =>
                {
                    if (issue.Action == "company_setup")
                    {
                        // Company setup opens at the section that matches the check:
                        // employer_identifier_required opens statutory, currency_mismatch opens
                        // currency, and any other code opens organisation.
                        _ = CompanySetup(issue.Code == "employer_identifier_required" ? "statutory" : issue.Code == "currency_mismatch" ? "currency" : "organisation");
                        return;
                    }
                    Navigate("payroll");
                    payrollTab = "settings";
                    LoadArea();
                })));
        }
        foreach (var employee in data.Employees)
        {
            var body = UI.Stack(UI.Text(employee.Name, 18, true));
            if (employee.Issues.Count == 0) body.Children.Add(UI.Muted("No issues found in these checks."));
            foreach (var issue in employee.Issues)
            {
                var entry = UI.Stack(UI.Text(issue.Message, 14, false));
                // A coverage issue links to coverage only when the profile names a pack; without
                // one it falls through to the generic payroll action. The category defaults to
                // statutory.
                if (issue.Action == "coverage" && data.Profile.PackVersionId is { } pack)
                    entry.Children.Add(UI.Action("Review coverage", () => Coverage(pack, data.EffectiveDate, issue.Category ?? "statutory", issue.CoverageEmployeeId)));
                else if (issue.Action == "employee")
                    entry.Children.Add(UI.Action("Open employee", () => OpenRecord("employees", employee.Id, employee.Name)));
                else
                    entry.Children.Add(UI.Action("Open payroll", () => Navigate("payroll")));
                body.Children.Add(entry);
            }
            ContentArea.Children.Add(UI.Panel(body));
        }
        if (data.Employees.Count == 0) ContentArea.Children.Add(UI.Muted("No matching employees in your current payroll scope."));
        var pager = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        // Paging stores the neighbouring page from this response, so page 3 of 3 shows Previous
        // but no Next.
        if (data.Page > 1) pager.Children.Add(UI.Action("Previous", () => { if (CurrentWorkspace is not null) CurrentWorkspace.State = data.Page - 1; LoadArea(); }));
        pager.Children.Add(UI.Muted($"Page {data.Page} of {data.Pages}"));
        if (data.Page < data.Pages) pager.Children.Add(UI.Action("Next", () => { if (CurrentWorkspace is not null) CurrentWorkspace.State = data.Page + 1; LoadArea(); }));
        ContentArea.Children.Add(pager);
        ContentArea.Children.Add(UI.Action("Configuration health help", () => ProductHelp("payroll-health")));
    }

    /// <summary>
    /// Chooses the compliance pack, category and date of the policy terms to open, for the
    /// company or, with an employee, for that employee.
    /// </summary>
    async Task PolicyTermsChoose(PayrollProfileSettings settings, long? employee)
    {
        // With no packs the dialog is never shown.
        if (settings.Packs.Count == 0) { await ShowNoticeAsync("Payroll & HR policies", "No published compliance packs are available yet."); return; }
        // The session owner is captured so that a sign-out or account change during the dialog or
        // request drops the result.
        var owner = SessionOwner;
        // The last pack in the list is selected by default.
        var pack = new ComboBox { Header = "Compliance pack", ItemsSource = settings.Packs.Select(p => p.Name + " · " + p.Version).ToArray(), SelectedIndex = settings.Packs.Count - 1, HorizontalAlignment = HorizontalAlignment.Stretch };
        var category = new ComboBox { Header = "Policy area", ItemsSource = PolicyCategories, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        var date = new CalendarDatePicker { Header = "Effective on", Date = DateTimeOffset.Now };
        var dialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = employee is null ? "Payroll & HR policies" : "Employee policy terms", Content = UI.Stack(pack, category, date), PrimaryButtonText = "Open terms", CloseButtonText = "Cancel" };
        // Cancelling, an owner change, or no pack or category selection ends the flow without a
        // request.
        if (await UI.ShowThemedAsync(dialog) != ContentDialogResult.Primary || owner != SessionOwner || pack.SelectedIndex < 0 || category.SelectedItem is not PolicyCategory chosen) return;
        PolicyTermForm model;
        // A cleared date falls back to now, and the date is sent as yyyy-MM-dd in the invariant
        // culture.
        try { model = await api.PolicyTermsAsync(settings.Packs[pack.SelectedIndex].Id, (date.Date ?? DateTimeOffset.Now).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), chosen.Key, employee, connectionLifetime.Token); }
        catch (Exception error) when (error is not OutOfMemoryException) { await ShowNoticeAsync("Payroll & HR policies", Friendly(error)); return; }
        if (owner == SessionOwner) await ShowPolicyTermFormAsync(model);
    }

    /// <summary>
    /// Loads the payroll profiles and opens the policy terms chooser for one employee. A failure
    /// while loading profiles is shown as a notice.
    /// </summary>
    async Task EmployeePolicyTerms(long employee)
    {
        try
        {
            var settings = await api.PayrollProfilesAsync(connectionLifetime.Token);
            await PolicyTermsChoose(settings, employee);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            await ShowNoticeAsync("Employee policies", Friendly(error));
        }
    }
}
