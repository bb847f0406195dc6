/*
 * Keeps the window's tabbed workspace pages and the signed-in session in step. Pages live in
 * `workspaces` and are found by key, so opening a key that is already open selects its tab instead
 * of adding another. `SessionOwner` sums up who is signed in, and `ApplySession` rebuilds the tabs
 * and drops the workspace catalogue whenever that value changes. `StartWorkspace` runs once on
 * load: it loads the appearance, queues an update check, restores any saved session and then
 * starts the sync and scanner timers. Sign-in by device code, sign-out and restore all end in
 * `ApplySession` followed by `LoadArea`.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Printing;
using Windows.System;
using Windows.UI;
using ObbeLio.Core;
using ObbeLio.Windows.Appearance;
using ObbeLio.Windows.Controls;
using ObbeLio.Windows.Infrastructure;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;

namespace ObbeLio.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Proxies the current tab's search text; with no tab open the getter yields an empty string
    /// and the setter does nothing.
    /// </summary>
    string pageSearch { get => CurrentWorkspace?.Search ?? ""; set { var page = CurrentWorkspace; if (page != null) page.Search = value; } }
    string peopleSection { get => CurrentWorkspace?.PeopleSection ?? "directory"; set { var page = CurrentWorkspace; if (page != null) page.PeopleSection = value; } }
    /// <summary>
    /// With no current tab the getter returns the window-wide `connectionLifetime`, so cancelling
    /// `pageCancellation` then cancels the whole connection lifetime, as the Closed handler does.
    /// </summary>
    CancellationTokenSource pageCancellation { get => CurrentWorkspace?.Cancellation ?? connectionLifetime; set { var page = CurrentWorkspace; if (page != null) page.Cancellation = value; } }
    /// <summary>
    /// Empty when signed out; otherwise it joins company, user, round-trip expiry, access revision
    /// and a digest of the token. Any change, such as a new token for the same user, gives a
    /// different owner and resets the tabs.
    /// </summary>
    string SessionOwner => session == null ? "" : $"{session.Company.Id}:{session.UserId}:{session.ExpiresAt:O}:{session.AccessRevision}:{(activeToken == null ? "" : OfflinePolicy.Digest(activeToken.Token))}";

    /// <summary>
    /// Routes not listed here, for example search or resource routes given no title, are shown as
    /// their own route text.
    /// </summary>
    static string WorkspaceTitle(string route) => route switch
    {
        "home" => "Home",
        "workspace" => "Your workspaces",
        "sell" => "Point of sale",
        "retail-overview" => "Retail",
        "people" => "Employees",
        "payroll" => "Payroll",
        "leave-ledger" => "Leave balances",
        "leave-requests" => "Leave",
        "leave-plans" => "Leave planner",
        "leave-blackouts" => "Blackout periods",
        "employment" => "Employment reviews",
        "work-id" => "Work ID",
        "pay-items" => "Pay items",
        "payroll-health" => "Payroll checks",
        "payroll-audit" => "Payroll audit",
        "payroll-scenarios" => "Pay comparisons",
        "compliance-calendar" => "Compliance calendar",
        "accounts" => "Finance",
        "sales" => "Sales & CRM",
        "projects" => "Projects & work",
        "stock" => "Products & stock",
        "recruitment" => "Recruitment",
        "support" => "Support",
        "retail-sales" => "Sales & receipts",
        "retail-shift" => "My till",
        "retail-settings" => "Retail settings",
        "dalnomex-pay" => "Dalnomex Pay",
        "reports" => "Reports",
        "settings" => "Settings",
        _ => route
    };

    /// <summary>
    /// Leaves exactly one tab, Home, so the tab view is never empty after a reset.
    /// </summary>
    void InitializeWorkspaces()
    {
        workspaces.Clear();
        WorkspaceTabs.TabItems.Clear();
        selectedWorkspace = null;
        OpenWorkspace("home");
    }

    void ResetWorkspacesForSession()
    {
        // Applying the same session again keeps the open tabs and their state.
        if (workspaceOwner == SessionOwner) return;
        workspaceOwner = SessionOwner;
        // Marks each old page closed and cancels its token so loads still running for the previous
        // session stop; the sources are disposed because the pages are discarded.
        foreach (var page in workspaces) { page.Closed = true; page.Cancellation.Cancel(); page.Cancellation.Dispose(); }
        // The flag stops the selection raised by reopening Home from calling `Revisit`; `finally`
        // clears it even if setup throws.
        changingNavigation = true;
        try { InitializeWorkspaces(); }
        finally { changingNavigation = false; }
    }

    void OpenWorkspace(string route, string? title = null, string? key = null, object? state = null)
    {
        // A command rather than a page: it only refreshes the navigation and opens no tab.
        if (route == "reload-navigation") { RefreshWorkspaceNavigation(); return; }
        // Users with the workspace.read capability see Finance as the finance module page instead
        // of the accounts route.
        if (Allowed("workspace.read") && route == "accounts") { route = "module:finance"; title = "Finance"; }
        // The other catalogue keys have no page of their own and open their module.
        if (route is "sales" or "projects" or "stock" or "recruitment" or "support") { title ??= WorkspaceTitle(route); route = "module:" + route; }
        // `Substring(7)` removes "module:", so "module:finance" looks up catalogue key "finance";
        // a missing catalogue or key gives the title "Workspace".
        if (title == null && route.StartsWith("module:", StringComparison.Ordinal)) title = workspaceCatalog?.Modules.FirstOrDefault(m => m.Key == route.Substring(7))?.Title ?? "Workspace";
        // 9 is the length of "resource:"; an unknown resource is titled "Records".
        if (title == null && route.StartsWith("resource:", StringComparison.Ordinal)) title = workspaceCatalog?.Resources.FirstOrDefault(r => r.Key == route.Substring(9))?.Title ?? "Records";
        // Defaulting the key to the route makes each route a single tab; callers pass their own
        // key to open several tabs of one route.
        key ??= route;
        // A tab that already exists keeps its original title and state; the arguments passed here
        // are then ignored.
        var page = workspaces.FirstOrDefault(x => x.Key == key);
        if (page == null)
        {
            page = new WorkspacePage(key, route, title ?? WorkspaceTitle(route)) { State = state };
            page.Item.Tag = page;
            page.Item.HeaderTemplate = (DataTemplate)WorkspaceTabs.Resources["WorkspaceTabHeader"];
            page.Scroll.Content = page.Body;
            // Row 0 holds the notice strip at its natural height, and row 1 gives the scrolling
            // body the remaining space.
            var frame = new Grid();
            frame.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            frame.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            page.Notice.Visibility = Visibility.Collapsed;
            page.Notice.Margin = new Thickness(26, 8, 26, 0);
            frame.Children.Add(page.Notice);
            Grid.SetRow(page.Scroll, 1);
            frame.Children.Add(page.Scroll);
            page.Item.Content = frame;
            workspaces.Add(page);
            WorkspaceTabs.TabItems.Add(page.Item);
        }
        // Changing the selection raises `Workspace_Selected`, which sets `selectedWorkspace` and
        // calls `Revisit`, so returning here avoids doing both twice.
        if (WorkspaceTabs.SelectedItem != page.Item) { WorkspaceTabs.SelectedItem = page.Item; return; }
        // Reached only when the tab was already selected, for example when Home is opened again;
        // the page is then revisited in place.
        selectedWorkspace = page;
        if (!startup && !changingNavigation) Revisit(page);
    }

    void Workspace_Selected(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selections that are not workspace tabs, including the empty selection while the
        // tabs are cleared.
        if (WorkspaceTabs.SelectedItem is not TabViewItem { Tag: WorkspacePage page }) return;
        // The flag is read once, before the calls below, so the `Revisit` decision uses its value
        // at the moment of selection.
        var changing = changingNavigation;
        selectedWorkspace = page;
        GlobalSearch.Text = page.Search;
        // Leaving the point-of-sale tab turns retail focus off.
        if (page.Route != "sell" && retailFocused) SetRetailFocus(false);
        sidebar.Select(page.Route);
        if (!startup && !changing) Revisit(page);
    }

    async void Workspace_Close(TabView sender, TabViewTabCloseRequestedEventArgs e)
    {
        if (e.Tab.Tag is WorkspacePage page) await CloseTab(page);
    }

    /// <summary>
    /// The add button always lands on the single "workspace" tab, because that route is its own
    /// key.
    /// </summary>
    void Workspace_Add(TabView sender, object args) => OpenWorkspace("workspace");

    void Navigate(string route) => OpenWorkspace(route);

    /// <summary>
    /// `catalogOwner` records the session owner the catalogue was loaded for; `ApplySession` drops
    /// the catalogue when they differ.
    /// </summary>
    AppearancePreference appearance = AppearancePreference.Default;ObbeLio.Core.CommandFilter commandFilters = new("30d",null,null,null,null,null,null);string commandFilterOwner="";string catalogOwner="";
    string readScope="";readonly object verificationGate=new();readonly AsyncLocal<StackPanel?> renderingBody=new();
    IReadOnlyList<HeldRetailBasket> heldRetailBaskets = Array.Empty<HeldRetailBasket>();
    /// <summary>
    /// The scanner is polled every three seconds once `StartWorkspace` has started this timer.
    /// </summary>
    readonly DispatcherTimer retailScanTimer=new(){Interval=TimeSpan.FromSeconds(3)};
    readonly SoftwareUpdates updates = new(new Uri("https://obbelio.example/"), UpdateTrust.PublicKey, null);
    readonly CancellationTokenSource updateLifetime = new();
    string updateStatus = "Check for the latest version";
    readonly List<WorkspacePage> workspaces = new();readonly AsyncLocal<WorkspacePage?> renderingWorkspace=new();
    string workspaceOwner="";
    readonly ObbeLioApi api = new(new Uri("https://obbelio.example/"), null, ObbeLioApi.ClientId);
    readonly SecureStore store = new();
    readonly List<BasketLine> basket = new();
    IReadOnlyList<ProductRow> products = [];
    Guid basketOperation = Guid.NewGuid();
    /// <summary>
    /// While true, opening and selecting tabs skips `Revisit`; `RestoreSession` clears it first.
    /// </summary>
    bool startup = true;
	    CancellationTokenSource connectionLifetime = new();
	    readonly DispatcherTimer syncTimer = new() { Interval = TimeSpan.FromSeconds(30) };
	    /// <summary>
	    /// One slot, so only one holder at a time.
	    /// </summary>
	    readonly SemaphoreSlim basketSaveLock = new(1, 1);

    public MainWindow()
    {
        InitializeComponent();
        // Sidebar clicks go through `Navigate`, which is `OpenWorkspace` with defaults.
        sidebar = new WorkspaceSidebar(SidebarColumn, SidebarRail, SidebarItems, SidebarToggle, Navigate);InitializeReadPerformance();PerformanceTrace.Initialize();
        BuildWorkspaceNavigation();
        // Home is opened before any session exists; `startup` keeps it from loading yet.
        InitializeWorkspaces();
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "ObbeLio.ico"));
        ResizeInitialWindow();
        DeviceLabel.Text = $"This device: {Environment.MachineName}   |   v{AppVersion}";
        // Ctrl+K focuses the global search; hidden placement shows no accelerator tooltip.
        var search = new Microsoft.UI.Xaml.Input.KeyboardAccelerator { Key = global::Windows.System.VirtualKey.K, Modifiers = global::Windows.System.VirtualKeyModifiers.Control };
        search.Invoked += (_, e) => { GlobalSearch.Focus(FocusState.Programmatic); e.Handled = true; };
        GlobalSearch.KeyboardAccelerators.Add(search);
        GlobalSearch.KeyboardAcceleratorPlacementMode = Microsoft.UI.Xaml.Input.KeyboardAcceleratorPlacementMode.Hidden;
        Root.Loaded += StartWorkspace;
	        // Stops both timers and cancels all lifetimes before disposing the shared clients, so
	        // a timer tick cannot reach a disposed client.
	        Closed += (_, _) => { syncTimer.Stop();retailScanTimer.Stop(); connectionLifetime.Cancel(); pageCancellation.Cancel(); signInCancellation?.Cancel();updateLifetime.Cancel(); reads.Dispose();api.Dispose();updates.Dispose();PerformanceTrace.Flush(); };
    }

    async void StartWorkspace(object sender, RoutedEventArgs args)
    {
        // Unsubscribing makes the start-up run only once even if Root loads again.
        Root.Loaded -= StartWorkspace;
        await LoadAppearanceAsync();
        // The update check runs later at low priority and is not awaited, so start-up does not
        // wait for it.
        DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () => { CheckUpdates(false); });
        await RestoreSession();
        // Timers start only after restore, so the first sync and scan see the restored session.
        syncTimer.Tick += async (_, _) => await BackgroundSync();
        syncTimer.Start();
        retailScanTimer.Tick += async (_, _) => await PollRetailScanner();
        retailScanTimer.Start();
    }

	    async Task RestoreSession()
	    {
	        // Cleared first, so the tab selections made while the session is applied trigger
	        // `Revisit`.
	        startup = false;
	        // Any failure except running out of memory leaves the window signed out with a
	        // reconnect prompt; `LoadArea` runs in both outcomes.
	        try
	        {
	            // An expired or missing saved token skips the restore, and the window opens signed
	            // out.
	            var saved = await store.ReadAsync<SavedToken>("session");if(saved!=null&&saved.ExpiresAt>DateTimeOffset.UtcNow){activeToken=saved;api.SetAccessToken(saved.Token);
            // A stored lease skips the server call only if it has an access revision, matches the
            // token's digest, and was verified no later than now and less than five minutes ago.
            // For example, a lease verified three minutes ago is used, while one verified six
            // minutes ago makes the session be fetched and remembered again. If a connection
            // failure interrupts the fetch, `OfflinePolicy.CanOpen` may open the lease in offline
            // mode; otherwise the error is rethrown.
            try{var lease=await store.ReadAsync<OfflineLease>("verified-session");if(lease!=null&&lease.Session.AccessRevision!=null&&lease.TokenDigest==OfflinePolicy.Digest(saved.Token)&&lease.VerifiedAt<=DateTimeOffset.UtcNow&&DateTimeOffset.UtcNow-lease.VerifiedAt<TimeSpan.FromMinutes(5)){session=lease.Session;ConfigureReadScope(session,saved,lease.VerifiedAt);}else{session=await api.SessionAsync(connectionLifetime.Token);await RememberSession(session,saved);}}
            catch(Exception unreachable)when(OfflinePolicy.IsConnectionFailure(unreachable)){var lease=await store.ReadAsync<OfflineLease>("verified-session");if(!OfflinePolicy.CanOpen(lease,saved.Token,saved.ExpiresAt,DateTimeOffset.UtcNow))throw;session=lease.Session;offlineMode=true;}
            // Drafts are initialised before `ApplySession`, so the rebuilt tabs start with them.
            await InitializeDrafts();
            ApplySession();}
        }
        catch (Exception sessionFailure) when (sessionFailure is not OutOfMemoryException) { api.SetAccessToken(null); activeToken = null; session = null; ApplySession(); ConnectionLabel.Text = "Sign in to reconnect securely"; }
        await LoadArea(null);
    }

	    void ApplySession()
	    {
        // Resetting the tabs runs before the navigation is rebuilt, so the navigation reflects the
        // new owner.
        ResetWorkspacesForSession();
        // Clearing `catalogOwner` too keeps the two apart until a catalogue is loaded for the new
        // owner.
        if (catalogOwner != SessionOwner) { workspaceCatalog = null; catalogOwner = ""; }
        BuildWorkspaceNavigation();
        CompanyButton.Content = session?.Company.Name ?? "ObbeLio workspace";
        SessionButton.Visibility = session == null ? Visibility.Visible : Visibility.Collapsed;
        GlobalSearch.IsEnabled = session != null;
	        ConnectionLabel.Text = session == null ? "Not signed in" : $"Connected to ObbeLio  |  {session.Name}";
	        // `AfterFrame` defers the catalogue refresh until after the current frame.
	        if (Allowed("workspace.read")) AfterFrame(() => RefreshWorkspaceNavigation());
	    }

	    async Task SignOutAsync(Button button)
	    {
        // Ignored when signed out or already signing out; the button stays disabled until
        // `finally`.
        if (session == null || signingOut) return;signingOut=true;button.IsEnabled=false;
        try
        {
	        // Cancelling first stops in-flight calls. The logout request uses
	        // `CancellationToken.None`, so this cancellation does not abort it.
	        connectionLifetime.Cancel();
	        // If the server cannot confirm sign-out, the user is told and the local sign-out still
	        // goes ahead.
	        try { await api.LogoutAsync(CancellationToken.None); }catch(Exception sessionFailure)when(sessionFailure is not OutOfMemoryException){ await ShowNoticeAsync("Sign-out could not be confirmed", sessionFailure.Message + " Your local token will be removed. Revoke the device from your account if necessary."); }
            // Cached reads, both stored session entries and all session-bound memory are cleared.
            // `ApplySession` then sees an empty owner and resets the tabs.
            await reads.ClearAsync();readScope="";
            store.Remove("session");
            store.Remove("verified-session");
            activeToken = null;api.SetAccessToken(null);session=null;basket.Clear();products=[];catalogueCache=null;loadedOwner=null;outbox=null;offlineMode=false;draftSyncPaused=false;ApplySession();await LoadArea(null);
        }
        finally { signingOut=false;button.IsEnabled=true; }
    }

    /// <summary>
    /// Device-code sign-in: the browser opens the server's verification address, the dialog shows
    /// the code to enter there, and the token is polled for until it arrives, the code expires or
    /// the user cancels. The token is saved as "session" and opened as RestoreSession opens it.
    /// </summary>
    async void Connect_Click(object sender, RoutedEventArgs args)
    {
        // The session button stays disabled while a sign-in runs, so only one code is polled.
        if (session != null || signInCancellation != null || !SessionButton.IsEnabled) return;
        SessionButton.IsEnabled = false;
        // The field marks a sign-in in progress; the local copy lets `finally` dispose it after
        // the field is cleared.
        var cancel = signInCancellation = new CancellationTokenSource();
        ContentDialog? dialog = null;
        global::Windows.Foundation.IAsyncOperation<ContentDialogResult>? shown = null;
        try
        {
            var device = await api.StartSignInAsync(Environment.MachineName, cancel.Token);
            // The verification address is checked before it is handed to the shell to open.
            api.ValidateVerificationUri(device.VerificationUri);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(device.VerificationUri) { UseShellExecute = true });
            dialog = new ContentDialog
            {
                XamlRoot = Root.XamlRoot, Title = "Sign in to ObbeLio", CloseButtonText = "Cancel",
                Content = UI.Stack(UI.Text("Enter this code in the browser window that opened:", 14), UI.Text(device.UserCode, 28, true), UI.Muted(device.VerificationUri))
            };
            dialog.CloseButtonClick += CancelSignIn;
            shown = UI.ShowThemedAsync(dialog);
            // The code expires `ExpiresIn` seconds from now, so a value of 600 allows ten minutes.
            var expires = DateTimeOffset.UtcNow.AddSeconds(device.ExpiresIn);
            TokenResponse? token = null;
            while (token == null)
            {
                // Polls at least once a second even if the server sends an interval of 0.
                // Cancelling during the delay throws and ends the loop.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, device.Interval)), cancel.Token);
                // Expiry is checked after each wait and before the next poll.
                if (DateTimeOffset.UtcNow >= expires) throw new ApiException(400, "expired_token", "This sign-in code has expired. Start the sign-in again.");
                // "authorization_pending" only means the user has not finished yet; any other
                // error ends the sign-in.
                try { token = await api.PollSignInAsync(device.DeviceCode, cancel.Token); }
                catch (ApiException pending) when (pending.Code == "authorization_pending") { }
            }
            // The dialog is closed and its task awaited before the session is opened.
            dialog.Hide(); await shown;
            var saved = new SavedToken(token.AccessToken, token.ExpiresAt);
            await store.SaveAsync("session", saved);
            // A sign-out or expiry cancelled the connection lifetime; the new session gets its own.
            if (connectionLifetime.IsCancellationRequested) connectionLifetime = new();
            activeToken = saved; api.SetAccessToken(saved.Token);
            session = await api.SessionAsync(connectionLifetime.Token);
            await RememberSession(session, saved);
            await InitializeDrafts();
            ApplySession();
            await LoadArea(null);
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            // The dialog is closed only if it was already shown; a failure before that point has
            // no dialog to hide.
            if (dialog != null && shown != null) { dialog.Hide(); await shown; }
            // As in RestoreSession, a session that could not be opened leaves the window signed out.
            api.SetAccessToken(null); activeToken = null; session = null; ApplySession();
            // No notice appears when the user cancelled.
            if (!cancel.IsCancellationRequested) await ShowNoticeAsync("Sign-in did not complete", failure.Message);
        }
        finally { signInCancellation = null; cancel.Dispose(); SessionButton.IsEnabled = true; }
    }

    void GlobalSearch_Submitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args)
    {
        if (session == null || string.IsNullOrWhiteSpace(args.QueryText)) return;
        // The trimmed query is part of the tab key, so repeating a search reuses its tab and a
        // different query opens a new one.
        var query=args.QueryText.Trim();OpenWorkspace("search:"+query,"Search · "+query);
    }

    /// <summary>
    /// False when signed out, because a null result does not equal true.
    /// </summary>
    bool Allowed(string capability) => session?.Capabilities.Contains(capability) == true;
}
