/*
 * Builds the content of a workspace tab. LoadArea stages a new body, sends the tab's area string
 * to the matching page builder, and swaps that body into the tab's scroll viewer only if the load
 * is still current. Page builders such as Welcome, Home, People, Accounts and Settings add to
 * ContentArea, while renderingWorkspace and renderingBody point at the tab and staged body being
 * built. The per-tab cancellation source, a generation counter and the session owner captured at
 * the start decide whether a finished load may commit. Descendants walks staged trees so that
 * record table views carry over from the old body to the new one.
 */
using System.Diagnostics;

using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Automation;
using ObbeLio.Core;
using ObbeLio.Windows.Controls;
using ObbeLio.Windows.Infrastructure;

namespace ObbeLio.Windows;

public sealed partial class MainWindow
{
    /// <summary>
    /// With no argument the selected workspace is loaded. The Loading flag makes a second call for
    /// a tab that is already loading return at once; such calls rely on ReloadRequested, which the
    /// finally block checks, to run again.
    /// </summary>
    async Task LoadArea(WorkspacePage? requested = null)
    {
        var tab = requested ?? selectedWorkspace;
        if (tab is null || tab.Closed || tab.Loading) return;
        // The previous rendering context is saved so that every exit path, including nested loads,
        // puts it back in a finally block.
        var previous = renderingWorkspace.Value; var previousBody = renderingBody.Value;
        // wasWarm records whether the tab had loaded before, and loadStarted is the timestamp the
        // performance trace measures from.
        renderingWorkspace.Value = tab; tab.Loading = true; var loadStarted = Stopwatch.GetTimestamp(); var wasWarm = tab.Loaded;
        // Incrementing Generation lets an older load see that a newer one has started and skip its
        // commit. The old body and the scroll offset are kept so that table views and position can
        // be restored.
        var generation = ++tab.Generation; var oldBody = tab.Body; var offset = tab.Scroll.VerticalOffset;
        var staged = UI.WorkspaceBody(); renderingBody.Value = staged;
        // The owner and token are captured before any await so that later checks can tell whether
        // the session changed underneath this load.
        var owner = SessionOwner; var token = activeToken;
        // Cancelling the old source makes any load still running for this tab stop at its next
        // ThrowIfCancellationRequested; the catch filter below then swallows that quietly.
        tab.Cancellation.Cancel(); tab.Cancellation.Dispose(); tab.Cancellation = new CancellationTokenSource();
        var ct = tab.Cancellation.Token;
        // Settings, and the welcome page shown without a session, build synchronously with no
        // skeleton or catalogue fetch. Exceptions here pass to the caller because this path has no
        // catch.
        if (tab.Route == "settings" || session is null)
        {
            try
            {
                if (tab.Route == "settings") { staged.Children.Add(UI.PageTitle(tab.Title)); Settings(); }
                else Welcome();
                UI.ApplyInputTypography(staged);
                tab.Body = staged; tab.Scroll.Content = staged; tab.Loaded = true; tab.LoadedAt = DateTimeOffset.UtcNow; tab.Stale = false;
            }
            finally
            {
                tab.Loading = false; renderingWorkspace.Value = previous; renderingBody.Value = previousBody;
            }
            return;
        }
        // The sell route gets no page title.
        if (tab.Route != "sell") staged.Children.Add(UI.PageTitle(tab.Title));
                    var skeleton = new WorkspaceSkeleton();
        // On a first load the skeleton placeholder is shown at once; a tab that has loaded before
        // keeps its old body visible and shows a notice instead.
        if (!tab.Loaded) { staged.Children.Add(skeleton); tab.Scroll.Content = staged; }
        else { SetNotice(tab, "Updating…"); }
        try
        {
            // Online loads re-verify the session when the read lease is no longer valid; offline
            // mode skips this.
            if (!offlineMode && !ReadLeaseValid)
            {
                var priorScope = readScope;
                var freshSession = await VerifySession(ct, true);
                ct.ThrowIfCancellationRequested();
                if (owner != SessionOwner) return;
                session = freshSession; await RememberSession(freshSession, activeToken);
                                // If verification changed the read scope, the session is reapplied
                                // and a fresh load of the selected tab is queued. Returning here
                                // lets finally clear Loading before the queued load runs.
                                if (priorScope != readScope) { ApplySession(); _ = DispatcherQueue.TryEnqueue(async () => await LoadArea(selectedWorkspace)); return; }
            }
            // Areas that OfflinePolicy rejects raise an IOException, which the catch shows as a
            // load failure or as a refresh notice.
            if (offlineMode && !OfflinePolicy.CanUseArea(currentArea)) throw new IOException("Connect to open this workspace. Your saved work remains on this PC.");
            // The workspace catalogue is fetched first for the catalogue-backed areas, and only
            // when workspace.read is allowed.
            if (Allowed("workspace.read") && (currentArea.StartsWith("resource:", StringComparison.Ordinal)
                || currentArea.StartsWith("record:", StringComparison.Ordinal) || currentArea.StartsWith("module:", StringComparison.Ordinal) || currentArea == "workspace")) await GetWorkspaceCatalog(ct);
            // Each prefix is sliced off by its length; for example "retail-sale:42" gives "42" at
            // index 12, parsed with the invariant culture. A value that cannot be parsed throws
            // and is reported by the catch below.
            if (currentArea.StartsWith("module:", StringComparison.Ordinal)) await WorkspaceGroup(currentArea[7..], ct);
            else if (currentArea.StartsWith("resource:", StringComparison.Ordinal)) await LoadResourceAsync(currentArea[9..], ct);
            else if (currentArea.StartsWith("record:", StringComparison.Ordinal)) await RecordWorkspace(ct);
            else if (currentArea.StartsWith("report:", StringComparison.Ordinal)) await ReportWorkspace(currentArea[7..], ct);
            else if (currentArea.StartsWith("retail-sale:", StringComparison.Ordinal)) await RetailSaleWorkspace(long.Parse(currentArea[12..], CultureInfo.InvariantCulture), ct);
            else if (currentArea.StartsWith("employment-case:", StringComparison.Ordinal)) await EmploymentCaseWorkspace(
                long.Parse(currentArea[16..], CultureInfo.InvariantCulture), ct);
            else if (currentArea.StartsWith("leave-account:", StringComparison.Ordinal)) await LeaveAccountWorkspace(
                long.Parse(currentArea[14..], CultureInfo.InvariantCulture), ct);
            else if (currentArea.StartsWith("search:", StringComparison.Ordinal)) await WorkspaceSearch(currentArea[7..], ct);
            else switch (currentArea)
            {
                case "home": await Home(ct); break;
                case "workspace": await WorkspaceLauncher(ct); break;
                case "people": await People(ct); break;
                case "payroll": await PayrollHome(ct); break;
                case "leave-ledger": await LeaveAccountsWorkspace(ct); break;
                case "leave-requests": await LeaveRequestsWorkspace(ct); break;
                case "leave-plans": await LeavePlansWorkspace(ct); break;
                case "leave-blackouts": await LeaveBlackoutsWorkspace(ct); break;
                case "employment": await EmploymentWorkspace(ct); break;
                case "work-id": await WorkIdWorkspace(ct); break;
                case "pay-items": await PayItemsWorkspace(ct); break;
                case "compliance-calendar": await ComplianceCalendarWorkspace(ct); break;
                case "payroll-scenarios": await PayrollScenariosWorkspace(ct); break;
                case "payroll-audit": await PayrollAuditWorkspace(ct); break;
                case "payroll-health": await PayrollHealthWorkspace(ct); break;
                                case "sell": await ShowRetailTill(ct); break;
                                case "retail-overview": RetailOverview(); break;
                // The retail history receives the captured connection and the tab rather than the
                // cancellation token.
                case "retail-sales": await ShowRetailHistory(CaptureConnection(), tab); break;
                case "retail-shift": await RetailShiftWorkspace(ct); break;
                case "retail-settings": await RetailSettingsWorkspace(ct); break;
                case "accounts": await Accounts(ct); break;
                case "dalnomex-pay": await DalnomexPayWorkspace(ct); break;
                                                case "reports": await Reports(ct); break;
            }
            // After the builder finishes, the load commits only if it was not cancelled, the
            // session owner is unchanged, the tab is still open and no newer generation has
            // started.
            ct.ThrowIfCancellationRequested();
            if (owner != SessionOwner || tab.Closed || generation != tab.Generation) return;
            staged.Children.Remove(skeleton);
            UI.ApplyInputTypography(staged); var oldTables = Descendants<RecordTable>(oldBody).ToArray(); var newTables = Descendants<RecordTable>(staged).ToArray();
            // Tables are paired by position. If the old body had 2 tables and the new one has 3,
            // only the first two get their captured view back, and the third keeps its defaults.
            for (var i = 0; i < Math.Min(oldTables.Length, newTables.Length); i++) newTables[i].RestoreView(oldTables[i].CaptureView());
            tab.Body = staged;
            // The commit clears stale and notice state, trims read views, and records the trace
            // only after the next frame has rendered.
            tab.Scroll.Content = staged; tab.Loaded = true; tab.LoadedAt = DateTimeOffset.UtcNow; tab.Stale = false; SetNotice(tab, ""); TrimReadViews(tab); AfterFrame(() => PerformanceTrace.View(tab.Route, wasWarm, "frame_after_commit", loadStarted));
            // Scrolling back is queued so that it runs after the new content is in place; an
            // offset of 0 skips it.
            if (offset > 0) DispatcherQueue.TryEnqueue(() => tab.Scroll.ChangeView(null, offset, null, true));
            // The connection label is refreshed only when the loaded tab is the visible one.
            if (tab == selectedWorkspace) await UpdateConnectionLabel();
        }
        // Only this load's own token marks it as superseded; a read cancelled by a write elsewhere
        // is shown as a failed load below.
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A load that was superseded, closed or orphaned by a session change shows no error.
            if (ct.IsCancellationRequested || tab.Closed || owner != SessionOwner) return;
            // A 401 goes to ConfirmSessionRejection; when that returns true, it has dealt with the
            // rejection itself. The state is checked again afterwards because that call awaits.
            if (ex is ApiException { StatusCode: 401 } rejected && await ConfirmSessionRejection(rejected, token, ct)) return;
            if (ct.IsCancellationRequested || tab.Closed || owner != SessionOwner) return;
            // A tab that loaded before keeps its old content and only shows a notice, except on a
            // 403, which replaces the content with an access alert.
            if (tab.Loaded && ex is not ApiException { StatusCode: 403 }) { SetNotice(tab, "Couldn’t refresh. Your existing information is still shown."); return; }
            staged.Children.Remove(skeleton); tab.Body = staged; tab.Scroll.Content = staged;
            tab.Body.Children.Add(UI.Alert(ex is ApiException { StatusCode: 403 } ? "Workspace access" : "Could not load this workspace", Friendly(ex), InfoBarSeverity.Warning));
            // Try again reopens the workspace by route, title and key, then calls LoadArea with no
            // argument, which falls back to the selected workspace.
            tab.Body.Children.Add(UI.Action("Try again", () => { OpenWorkspace(tab.Route, tab.Title, tab.Key); _ = LoadArea(); }));
            // Clearing Loaded makes the next attempt show the skeleton instead of a refresh
            // notice.
            tab.Loaded = false;
        }
        finally
        {
            // Removing the skeleton here also covers the early returns, such as a changed owner or
            // a failed commit check.
            staged.Children.Remove(skeleton);
            tab.Loading = false; renderingWorkspace.Value = previous; renderingBody.Value = previousBody;
                        // A reload requested during this load is queued only after Loading is
                        // cleared, so the guard at the top does not reject it.
                        if (tab.ReloadRequested && !tab.Closed && owner == SessionOwner) { tab.ReloadRequested = false; DispatcherQueue.TryEnqueue(async () => await LoadArea(tab)); }
        }
    }
    /// <summary>
    /// The connect action reuses the toolbar's click handler with new event args; the account
    /// action opens the signup page in the default browser through the shell.
    /// </summary>
    void Welcome()
    {
        ContentArea.Children.Add(UI.Muted("OBBELIO FOR WINDOWS")); ContentArea.Children.Add(UI.PageTitle("Welcome to ObbeLio"));
        ContentArea.Children.Add(UI.Panel(UI.SectionTitle("Open your company workspace"), UI.Text("Connect through your browser to sign in securely."), UI.Actions(UI.Action("Connect to ObbeLio", () => Connect_Click(this, new RoutedEventArgs()), true), UI.Action("Create a company account", () => Process.Start(new ProcessStartInfo("https://portal.example/signup") { UseShellExecute = true }), false))));
        ContentArea.Children.Add(UI.Section(UI.AdaptiveColumns(200, UI.Stack(UI.SectionTitle("Sales & finance"), UI.Muted("Customers, invoices and receipts")), UI.Stack(UI.SectionTitle("People & HR"), UI.Muted("Employees, leave and payroll")), UI.Stack(UI.SectionTitle("Dalnomex Pay"), UI.Muted("Salary funding, payments and withdrawals")))));
    }

    /// <summary>
    /// Offline, a local panel offers saved products and a reconnect; online, the command home
    /// builds the page.
    /// </summary>
    async Task Home(CancellationToken ct)
    {
        if (offlineMode)
        {
            ContentArea.Children.Add(UI.Panel(UI.Text("Keep preparing your next basket", 22, true), UI.Muted("Saved catalogue prices and stock may have changed. Final sales and payments require an internet connection."),
                UI.Action("Open saved products", () => Navigate("sell"), true), UI.Action("Reconnect", () => BackgroundSync(false))));
            return;
        }
        await CommandHome(ct);
    }
    /// <summary>
    /// An action with no capability, or one the session lacks, does nothing. Leave opens a browser
    /// page, payroll uses native navigation, and every other action goes to its NativeArea.
    /// </summary>
    void RunDashboardAction(DashboardQuickAction action)
    {
        if (action.Capability is null || !Allowed(action.Capability)) return;
        if (action.Key == "leave") { Process.Start(new ProcessStartInfo("https://portal.example/account/leaves") { UseShellExecute = true }); return; }
        if (action.Key == "payroll") { Navigate("payroll"); return; }
        Navigate(action.NativeArea);
    }
    /// <summary>
    /// The section toggle appears only when both employee and payroll reads are allowed; each
    /// button sets peopleSection and reloads.
    /// </summary>
    async Task People(CancellationToken ct)
    {
        if (Allowed("employees.read") && Allowed("payroll.read"))
            ContentArea.Children.Add(UI.Columns((UI.Action("Employee directory", () => { peopleSection = "directory"; _ = LoadArea(); }, peopleSection == "directory"), 1),
                (UI.Action("Payroll & loans", () => { peopleSection = "payroll"; _ = LoadArea(); }, peopleSection == "payroll"), 1)));
        // Payroll is shown when it is the only permission or when the user chose it; with
        // workspace.read the employee list uses the generic resource view.
        if (Allowed("payroll.read") && (!Allowed("employees.read") || peopleSection == "payroll")) { await PayrollHome(ct); return; }
        if (Allowed("employees.read") && Allowed("workspace.read")) { await LoadResourceAsync("employees", ct); return; }
        if (session?.AdditionalConsentAvailable == true) ContentArea.Children.Add(UI.Alert("New features need device approval", "Sign out and back in to approve your current company’s new desktop access.", InfoBarSeverity.Informational));
        // This direct employee listing runs only without workspace.read. The search box stores the
        // trimmed query in pageSearch and reloads the tab, which filters the next API call.
        if (Allowed("employees.read")) { var employees = await api.EmployeesAsync(pageSearch, ct); ct.ThrowIfCancellationRequested(); ContentArea.Children.Add(Search("Search employees", q => { pageSearch = q; _ = LoadArea(); })); ContentArea.Children.Add(UI.Panel(UI.Text($"Employees ({employees.Total})", 18, true), UI.Table(new[] { "Employee", "Code", "Department", "Branch", "Employment", "Payroll" }, employees.Data.Select(x => new[] { x.Name, x.Code, x.Department, x.Branch, x.Status, x.PayrollStatus })))); }
        if (!Allowed("employees.read") && !Allowed("payroll.read")) Denied();
    }
    async Task Accounts(CancellationToken ct)
    {
        // Bank and journal panels are added only when their own read capabilities are granted as
        // well.
        if (!Allowed("accounting.read")) { Denied(); return; }
        var documents = await api.DocumentsAsync(ct); ct.ThrowIfCancellationRequested();
        // Invoice amounts use N2 in the current culture with the currency code in front, unlike
        // the bank and journal panels, which use Money.Format.
        ContentArea.Children.Add(UI.Panel(UI.Text("Sales invoices", 18, true), UI.Table(new[] { "Reference", "Date", "Amount", "Status" }, documents.Data.Select(x => new[] { x.Reference, x.Date, x.Currency + " " + x.Amount.ToString("N2"), x.Status })), UI.Muted($"Showing {documents.Data.Count} of {documents.Total} permitted invoices."), UI.Action("Open accounts in browser", () => Process.Start(new ProcessStartInfo("https://portal.example/account/invoices") { UseShellExecute = true }))));
        if (Allowed("bank.read")) { var bank = await api.BankAsync(ct); ct.ThrowIfCancellationRequested(); ContentArea.Children.Add(UI.Panel(UI.Text("Bank reconciliation", 18, true), UI.Table(new[] { "Date", "Description", "Reference", "Amount", "Match state" }, bank.Data.Select(x => new[] { x.Date, x.Description, x.Reference, Money.Format(x.Amount), x.Status })))); }
        if (Allowed("journals.read")) { var journals = await api.JournalsAsync(ct); ct.ThrowIfCancellationRequested(); ContentArea.Children.Add(UI.Panel(UI.Text("General ledger journals", 18, true), UI.Table(new[] { "Reference", "Description", "Date", "Debit", "Credit", "State" }, journals.Data.Select(x => new[] { x.Reference, x.Description, x.Date, Money.Format(x.Debit), Money.Format(x.Credit), x.Status })), UI.Muted("Posted journals cannot be edited. Corrections require an authorized reversal."))); }
    }
    void Settings()
    {
        // The order of this list sets the selector order. Appearance and Updates are always
        // present; Account and Sync appear only with a session.
        var sections = new List<(string Title, UIElement Body)> { ("Appearance", AppearanceSettings()) };
        if (session is not null)
        {
            // The button is disabled while a sign-out is already running.
            var signOut = UI.Button("Sign out"); signOut.IsEnabled = !signingOut;
            signOut.Click += async (_, _) => await SignOutAsync(signOut);
            sections.Add(("Account", UI.Stack(UI.Panel(UI.SectionTitle("Your account"), UI.Text(session.Name), UI.Muted(workspaceCatalog?.ScopeLabel ?? "Company workspace"), signOut), UI.Section(UI.Stack(UI.SectionTitle("Company"), UI.Text(session.Company.Name), UI.Muted($"Company ID {session.Company.Id} · {session.Company.Currency}"), 
                UI.Muted("Branches: " + string.Join(", ", session.Company.Branches)))))));
            sections.Add(("Sync & drafts", UI.Stack(UI.Section(UI.Stack(UI.SectionTitle("Record recovery"), UI.Action("Check unfinished saves", () => _ = ShowRecordRecovery()))), outbox is null ? UI.Muted("Draft synchronization is unavailable for this session.") : UI.Section(UI.Stack(UI.SectionTitle("Offline work"), UI.Muted("Unfinished baskets are saved on this PC. Drafts upload while the app is open and signed in."), UI.Muted("Connect at least every eight hours to keep working offline."), UI.Action("Review draft queue", () => _ = ShowDraftQueue()))))));
        }
        // These fields are rebuilt each time so that RefreshUpdateStatus updates the controls on
        // the current page.
        updateStatusText = UI.Muted(updateStatus); updateSettingsButton = UI.Action("View update", () => _ = OfferUpdate(), true); RefreshUpdateStatus();
        sections.Add(("Updates & terms", UI.Panel(UI.SectionTitle("ObbeLio for Windows"), UI.Muted("Version " + AppVersion), updateStatusText, updateSettingsButton, UI.Action("Check for updates", () => CheckUpdates(true)), UI.Action("Terms & conditions", () => _ = OpenTerms()))));
        var workspace = CurrentWorkspace; var selector = new SelectorBar(); AutomationProperties.SetName(selector, "Settings sections");
        foreach (var (title, _) in sections) selector.Items.Add(new SelectorBarItem { Text = title });
        // The saved section title comes from the workspace state. FindIndex gives -1 when the
        // title is missing, for example "Account" after signing out, and Math.Max turns that into
        // 0, Appearance.
        var selected = workspace?.State is string saved ? Math.Max(0, sections.FindIndex(section => section.Title == saved)) : 0;
        selector.SelectedItem = selector.Items[selected];
        var content = new ContentControl { Content = sections[selected].Body, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        // A section body that was not displayed when the page loaded has its typography applied on
        // first selection. The chosen title is saved so that a reload reopens it.
        selector.SelectionChanged += (sender, _) =>
        {
            if (sender.SelectedItem is not { } item) return;
            var section = sections[sender.Items.IndexOf(item)];
            UI.ApplyInputTypography(section.Body);
            content.Content = section.Body;
            if (workspace is not null) workspace.State = section.Title;
        };
        ContentArea.Children.Add(selector); ContentArea.Children.Add(content);
    }
    /// <summary>
    /// Walks the built content as ApplyInputTypography does (panels, borders, scroll viewers and
    /// content controls), so bodies that are not in the visual tree yet are searched too.
    /// </summary>
    static IEnumerable<T> Descendants<T>(object? node) where T : class
    {
        // The walk is depth-first with each node before its children, so a panel holding a table
        // and then a border holding another yields them in that order. Leaf types end the
        // recursion.
        if (node is T match) yield return match;
        IEnumerable<object?> children = node switch
        {
            Panel panel => panel.Children,
            Border border => [border.Child],
            ScrollViewer viewer => [viewer.Content],
            ContentControl content => [content.Content],
            _ => []
        };
        foreach (var child in children)
            foreach (var found in Descendants<T>(child)) yield return found;
    }
    void Denied() => ContentArea.Children.Add(UI.Alert("Access not granted", "Your company has not granted access to this area. Contact your administrator.", InfoBarSeverity.Warning));
    /// <summary>
    /// API errors keep the server message and add the correlation ID when there is one; other
    /// errors map to fixed guidance text.
    /// </summary>
    static string Friendly(Exception ex) => ex switch { ApiException api => api.Message + (api.CorrelationId is null ? "" : " Support reference: " + api.CorrelationId), HttpRequestException => "Cannot reach ObbeLio. Check your internet connection. No financial action was retried.", TaskCanceledException => "The server did not respond in time. Do not repeat an uncertain payment; check its status first.", _ => "The operation could not be completed. " + ex.Message };
    static AutoSuggestBox Search(string placeholder, Action<string> action)
    {
        // Queries are trimmed before the callback runs; the box offers no suggestions.
        var box = new AutoSuggestBox { PlaceholderText = placeholder, QueryIcon = new SymbolIcon(Symbol.Find) };
        box.QuerySubmitted += (_, args) => action(args.QueryText.Trim());
        return box;
    }
    /// <summary>
    /// Storage keys combine the company ID and the user ID, so each user in each company gets
    /// separate entries. Both require a session.
    /// </summary>
    string BasketKey => $"basket-{session!.Company.Id}-{session.UserId}";
    string CatalogueKey => $"catalogue-{session!.Company.Id}-{session.UserId}";
}
