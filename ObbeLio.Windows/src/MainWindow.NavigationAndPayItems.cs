/*
 * Builds the sidebar from the workspace catalogue and the user's permissions, renders the "+"
 * launcher and the per-module group pages, and runs the payroll pay-items list with its detail
 * dialog and the additional-payroll confirmation. The page builders fetch data, check the
 * cancellation token after each await, and only then append to ContentArea, so a render that has
 * been superseded stops before adding anything. The pay-items page keeps its month in the tab's
 * PayrollPeriod and its page number in tab.State, and calls ReloadWorkspace whenever either
 * changes. The detail dialog holds back any follow-up action until it has closed, and it drops
 * work if SessionOwner changed during an await.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using ObbeLio.Core;
using ObbeLio.Windows.Controls;
using ObbeLio.Windows.Infrastructure;
using Windows.Foundation;

namespace ObbeLio.Windows;

public sealed partial class MainWindow
{
    void BuildWorkspaceNavigation(WorkspaceCatalog? data = null, bool retry = false)
    {
        // A cached catalogue is reused only when it was loaded for the current session owner;
        // otherwise data stays null and the loading, retry or fallback entries are shown.
        if (data is null && catalogOwner == SessionOwner) data = workspaceCatalog;
        // Expansion state is read before Clear, which would discard it; every Entry call passes it
        // on so the rebuilt tree keeps the same groups open.
        var expanded = sidebar.ExpandedGroups();
        sidebar.Clear();
        Entry("Home", "home", Symbol.Home);
        if (Allowed("pos.read"))
        {
            var retail = Entry("Retail", "retail-overview", Symbol.Shop);
            Entry("Point of sale", "sell", Symbol.Shop, retail);
            Entry("Sales & receipts", "retail-sales", Symbol.Document, retail);
            if (Allowed("pos.shifts") || Allowed("pos.checkout")) Entry("My till", "retail-shift", Symbol.Calculator, retail);
            if (Allowed("pos.manage")) Entry("Retail settings", "retail-settings", Symbol.Setting, retail);
        }
        // Payroll, reviews, leave and Work ID nest under the "people" module entry when the
        // catalogue has one; with a null parent they appear at the top level.
        WorkspaceSidebar.Entry? people = null;
        if (data is not null)
            foreach (var module in data.Modules)
            {
                // Only three module keys get their own icon; every other module falls back to the
                // document symbol.
                var glyph = module.Key switch
                {
                    "people" => Symbol.People,
                    "projects" => Symbol.Folder,
                    "stock" => Symbol.Shop,
                    _ => Symbol.Document
                };
                // Routes are prefixed "module:" or "resource:" so the same key can name both a
                // module and a resource without clashing.
                var moduleItem = Entry(module.Title, "module:" + module.Key, glyph);
                foreach (var resource in data.Resources.Where(resource => resource.Module == module.Key))
                    Entry(resource.Title, "resource:" + resource.Key, Symbol.List, moduleItem);
                if (module.Key == "people") people = moduleItem;
            }
        else if (Allowed("workspace.read"))
            if (retry)
                Entry("Retry loading workspaces", "reload-navigation", Symbol.Refresh);
            else
                sidebar.AddNotice("Loading workspaces…");
        else
        {
            if (Allowed("employees.read"))
                Entry("Employees", "people", Symbol.People);
            if (Allowed("accounting.read"))
                Entry("Accounts", "accounts", Symbol.Document);
        }
        if (Allowed("payroll.read")) Entry("Payroll & loans", "payroll", Symbol.Calculator, people);
        if (Allowed("workspace.read") && Allowed("employees.read")) Entry("Employment reviews", "employment", Symbol.People, people);
        if (Allowed("workspace.read") && Allowed("dashboard.hr.read")) Entry("Leave", "leave-requests", Symbol.Calendar, people);
        if (Allowed("work-id.read")) Entry("Work ID", "work-id", Symbol.Contact, people);
        if (Allowed("money.read")) Entry("Dalnomex Pay", "dalnomex-pay", Symbol.Account, null, "\uE8D4");
        if (Allowed("reports.read") || Allowed("workspace.read")) Entry("Reports", "reports", Symbol.List);
        Entry("Settings", "settings", Symbol.Setting);
        // The current tab's route is reselected after the rebuild; a null route is passed through
        // when no workspace is open.
        sidebar.Select(selectedWorkspace?.Route);

        // This local helper captures the expansion state taken before the sidebar was cleared.
        WorkspaceSidebar.Entry Entry(string label, string route, Symbol icon, WorkspaceSidebar.Entry? parent = null, string? glyph = null)
            => Item(label, route, icon, expanded, parent, glyph);
    }

    /// <summary>
    /// The "+" tab: every catalogue module with its overview and resources, each opened in its own
    /// tab. Without workspace access there is no catalogue to launch from.
    /// </summary>
    async Task WorkspaceLauncher(CancellationToken ct)
    {
        if (!Allowed("workspace.read")) { Denied(); return; }
        var catalog = await GetWorkspaceCatalog(ct);
        // This stops rendering if the tab was left or reloaded while the catalogue was loading.
        ct.ThrowIfCancellationRequested();
        ContentArea.Children.Add(UI.Muted(catalog.ScopeLabel));
        var modules = new List<UIElement>();
        foreach (var module in catalog.Modules)
        {
            // Each module panel starts with an Overview row that opens the module itself, followed
            // by one row per resource in that module.
            var directory = UI.Stack(UI.SectionTitle(module.Title), WorkspaceDirectoryRow("Overview", () => OpenWorkspace("module:" + module.Key, module.Title)));
            foreach (var resource in catalog.Resources.Where(resource => resource.Module == module.Key))
                directory.Children.Add(WorkspaceDirectoryRow(resource.Title, () => OpenWorkspace("resource:" + resource.Key, resource.Title),
                    resource.Permissions.Create ? UI.Action("New " + resource.Singular.ToLowerInvariant(), () => NewRecord(resource)) : null));
            modules.Add(UI.Panel(directory));
        }
        // An empty module list gets a message instead of an empty column layout.
        if (modules.Count == 0) ContentArea.Children.Add(UI.Muted("No workspaces are available to your role."));
        else ContentArea.Children.Add(UI.AdaptiveColumns(300, modules.ToArray()));
    }

    async Task WorkspaceGroup(string group, CancellationToken ct)
    {
        var catalog = await GetWorkspaceCatalog(ct);
        // A group that is missing from the catalogue is treated as not permitted for this role.
        if (!catalog.Modules.Any(module => module.Key == group)) { Denied(); return; }
        var resources = catalog.Resources.Where(resource => resource.Module == group).ToArray();
        var overview = await api.WorkspaceOverviewAsync(group, ct);
        ct.ThrowIfCancellationRequested();
        var header = UI.Toolbar(); var scope = UI.Muted(catalog.ScopeLabel); scope.VerticalAlignment = VerticalAlignment.Center; header.Children.Add(scope);
        // Each known group maps to the resource offered by the header's New button; any other
        // group compares against an empty key, so it gets no primary resource unless a resource
        // has an empty key.
        var primaryResource = resources.FirstOrDefault(resource => resource.Key == group switch
        {
            "people" => "employees",
            "recruitment" => "jobs",
            "finance" => "invoices",
            "sales" => "quotations",
            "projects" => "projects",
            "stock" => "products",
            _ => ""
        });
        if (primaryResource?.Permissions is { Create: true }) header.Children.Add(UI.Action("New " + primaryResource.Singular.ToLowerInvariant(), () => NewRecord(primaryResource, null), primary: true));
        ContentArea.Children.Add(header);
        if (overview.Metrics.Count > 0)
        {
            var metrics = overview.Metrics.Select(metric =>
            {
                var panel = UI.MetricValue(metric.Label, metric.Value, metric.Detail);
                // A metric gets a View records link only if its resource belongs to this group;
                // otherwise the bare metric panel is returned.
                if (!resources.Any(resource => resource.Key == metric.Resource)) return panel;
                var view = new HyperlinkButton { Content = "View records", Padding = new(0) };
                AutomationProperties.SetName(view, "View " + metric.Label + " records");
                view.Click += (_, _) => OpenWorkspace("resource:" + metric.Resource);
                panel.Children.Add(view); return (UIElement)panel;
            }).ToArray();
            ContentArea.Children.Add(UI.MetricBand(metrics));
        }
        // The people group's directory also carries the payroll, leave and Work ID links added
        // below, each gated by its own permission.
        var directory = UI.Stack(UI.SectionTitle(group == "people" ? "Manage your workforce" : "Workspaces"));
        foreach (var resource in resources)
        {
            Action open = () => OpenWorkspace("resource:" + resource.Key, resource.Title);
            Button? create = resource.Permissions.Create ? UI.Action("New " + resource.Singular.ToLowerInvariant(), () => NewRecord(resource, null)) : null;
            directory.Children.Add(WorkspaceDirectoryRow(resource.Title, open, create));
        }
        if (group == "people")
        {
            if (Allowed("payroll.read")) directory.Children.Add(WorkspaceDirectoryRow("Payroll & loans", () => Navigate("payroll")));
            if (Allowed("dashboard.hr.read")) directory.Children.Add(WorkspaceDirectoryRow("Leave", () => Navigate("leave-requests")));
            if (Allowed("work-id.read")) directory.Children.Add(WorkspaceDirectoryRow("Work ID", () => Navigate("work-id")));
        }
        // The people group also opens its primary resource list, and this is awaited before the
        // chart and directory are added.
        if (group == "people" && primaryResource is not null) await OpenResourceList(primaryResource.Key, primaryResource.Title, ct);
        if (overview.Series.Count > 0)
        {
            var chart = UI.Stack(UI.SectionTitle(overview.ChartTitle));
            // The scale floor is 1, so a series whose values are all zero still gets a usable
            // ProgressBar maximum: values 0, 0 give maximum 1 and empty bars.
            var maximum = Math.Max(1, overview.Series.Max(point => point.Value));
            foreach (var point in overview.Series)
            {
                var bar = new ProgressBar { Maximum = maximum, Value = point.Value, Height = 6, VerticalAlignment = VerticalAlignment.Center };
                chart.Children.Add(UI.Columns((UI.Text(point.Label), 2), (bar, 3), (UI.Amount(point.Value.ToString()), 1)));
            }
            ContentArea.Children.Add(UI.AdaptiveColumns(340, UI.Panel(chart), UI.Panel(directory)));
        }
        else ContentArea.Children.Add(UI.Section(directory));
    }
    /// <summary>
    /// The row is a two-column grid: the title link fills the star column and the optional create
    /// button sits in the auto-sized column.
    /// </summary>
    static UIElement WorkspaceDirectoryRow(string title, Action open, Button? create = null)
    {
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var label = new HyperlinkButton { Content = title, Padding = new(0), HorizontalAlignment = HorizontalAlignment.Left };
        label.Click += (_, _) => open();
        grid.Children.Add(label);
        if (create is not null) { Grid.SetColumn(create, 1); grid.Children.Add(create); }
        return grid;
    }

    /// <summary>
    /// The stored period has the "yyyy-MM" shape; adding "-01" makes it the first day of that
    /// month, and ParseExact throws FormatException for any other shape.
    /// </summary>
    DateTime PayItemMonth => DateTime.ParseExact(payrollPeriod + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture);

    void OpenPayItems()
    {
        // The period is read before opening the tab, then stamped onto the new tab and reloaded so
        // the tab renders that month.
        var period = payrollPeriod;
        OpenWorkspace("pay-items", "Pay items");
        selectedWorkspace!.PayrollPeriod = period;
        ReloadWorkspace(selectedWorkspace);
    }

    async Task PayItemsWorkspace(CancellationToken ct)
    {
        var tab = CurrentWorkspace;
        var month = PayItemMonth.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        // tab.State holds the page number; a tab without an int state starts at page 1.
        var data = await api.PayItemsAsync(month, tab.State is int page ? page : 1, ct);
        ct.ThrowIfCancellationRequested();

        var date = new CalendarDatePicker
        {
            Header = "Payroll month",
            Date = new DateTimeOffset(PayItemMonth)
        };
        date.DateChanged += (_, _) =>
        {
            if (date.Date is not { } value) return;
            var selected = value.ToString("yyyy-MM", CultureInfo.InvariantCulture);
            // Picking a date in the month already shown does nothing; a new month resets to page 1
            // before reloading.
            if (selected == tab.PayrollPeriod) return;
            tab.PayrollPeriod = selected;
            tab.State = 1;
            ReloadWorkspace(tab);
        };
        var actions = new List<UIElement> { date };
        // Adding needs both server consent (CanPrepare) and the local permission; the editor offers
        // approval only with the review right.
        if (data.CanPrepare && Allowed("payroll.prepare"))
        {
            // The pay-item editor reads the row to edit from the button's Tag; Add has none.
            var add = UI.Button("Add pay item", primary: true);
            // The handler gets this button as sender, and this button has no Tag, which is how the
            // editor knows to create rather than edit.
            add.Click += AddPayItem_Click;
            actions.Add(add);
        }
        actions.Add(UI.Action("Payroll", () => Navigate("payroll")));
        actions.Add(UI.Action("Help", () => ProductHelp("pay-items")));
        // Buttons are aligned to the bottom so they line up with the date picker's input box
        // rather than its header.
        foreach (var button in actions.OfType<Button>()) button.VerticalAlignment = VerticalAlignment.Bottom;
        ContentArea.Children.Add(UI.AdaptiveColumns(176, actions.ToArray()));
        if (payrollMessage != "")
            ContentArea.Children.Add(UI.Alert("Pay items", payrollMessage));
        // A stored pending payroll change offers to check its outcome or stop it if unsent;
        // PayItemDetails hides all item actions while such a change exists.
        var pending = await store.ReadAsync<PayrollPending>(PayrollPendingKey);
        ct.ThrowIfCancellationRequested();
        if (pending is not null)
            ContentArea.Children.Add(UI.Panel(UI.Text("Check your last payroll change"),
                UI.Action("Check result", () => ResolvePayrollPending(pending, false)),
                UI.Action("Stop if unsent", () => ResolvePayrollPending(pending, true))));
        if (data.Items.Count == 0)
            ContentArea.Children.Add(UI.EmptyState("No pay items for this month", "Choose another payroll month to find earlier items."));
        else
        {
            // Each row is keyed by its id as an invariant-culture string and carries the
            // PayItemRow as its source for the open handler; underscores in codes become spaces.
            var table = new RecordTable(["Employee", "Pay item", "Amount", "Status", "Reference"],
                data.Items.Select(row => ((row.Id).ToString(CultureInfo.InvariantCulture), (IReadOnlyList<string>)[
                    row.Employee, row.Code.Replace('_', ' '),
                    ObbeLio.Core.Money.Format(row.AmountMinor / 100m), row.Status, row.Reference], (object)row)));
            // The detail dialog is started and not awaited, so the table handler returns at once.
            table.OpenRecord = record => { if (record.Source is PayItemRow row) _ = PayItemDetails(row); };
            ContentArea.Children.Add(UI.Panel(table));
        }
        // The pager is shown only when there are at least two pages; choosing a page stores it in
        // tab.State and reloads the tab.
        if (data.Pages > 1)
            ContentArea.Children.Add(UI.Pager(data.Page, data.Pages, selected => { tab.State = selected; ReloadWorkspace(tab); }));
    }

    /// <summary>
    /// One pay item with its evidence and history, and the actions its state allows: prepare the
    /// employee's additional payroll, approve, edit the draft, or cancel. An action opens once this
    /// dialog has closed, and only for the same session owner.
    /// </summary>
    async Task PayItemDetails(PayItemRow row)
    {
        var owner = SessionOwner;
        var data = await api.PayItemAsync(row.Id, connectionLifetime.Token);
        // If the session owner changed while the item was loading, the dialog is never shown.
        if (owner != SessionOwner) return;
        var panel = UI.Stack(UI.Text(ObbeLio.Core.Money.Format(row.AmountMinor / 100m), 28, true), UI.Text($"{row.Code.Replace('_', ' ')} · {row.Status}", 14), UI.Muted(row.Reference ?? ""));
        foreach (var item in OvertimePayPresentation.Rows(data)) panel.Children.Add(UI.Text($"{item.Key} · {item.Value}", 14));
        // History entries are listed in reverse of the server's order; GetProperty throws if an
        // entry lacks revision, action or created_at.
        foreach (var item in Enumerable.Reverse(data.History)) panel.Children.Add(UI.Muted($"Version {item.GetProperty("revision").GetInt32()} · {item.GetProperty("action").GetString()?.Replace('_', ' ')} · {item.GetProperty("created_at").GetString()}"));
        var dialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = row.Employee, Content = new ScrollViewer { Content = panel }, CloseButtonText = "Close" };
        Func<Task>? next = null;
        var feedback = UI.Muted("");
        // Then records the follow-up and hides this dialog; the follow-up runs after
        // ShowThemedAsync returns, so its own dialog never opens on top of this one.
        void Then(Func<Task> action) { next = action; dialog.Hide(); }
        // While a payroll change is unconfirmed, the item is shown without actions.
        if (await store.ReadAsync<PayrollPending>(PayrollPendingKey) is null)
        {
            // An approved item not yet on a payslip is prepared through the employee's additional
            // payroll for the item's month, reviewed first.
            if (row.Status == "approved" && !row.Claimed && Allowed("payroll.prepare")) panel.Children.Add(UI.Action("Review payroll", async () =>
            {
                try
                {
                    // Review errors, other than running out of memory, are shown in the dialog's
                    // feedback line, and the dialog stays open.
                    var review = await api.ReviewAdditionalPayrollAsync(row.EmployeeId, row.Period, connectionLifetime.Token);
                    if (owner == SessionOwner) Then(() => AdditionalPayrollConfirmation(review, row.Employee));
                }
                catch (Exception error) when (error is not OutOfMemoryException) { feedback.Text = Friendly(error); }
            }, true));
            // The item's revision is sent, so the approval applies only to the version shown.
            if (row.CanApprove && Allowed("payroll.review")) panel.Children.Add(UI.Action("Approve", () => Then(() => PayrollForm("Approve pay item", "Approve",
                [UI.Text(row.Employee + " · " + ObbeLio.Core.Money.Format(row.AmountMinor / 100m), 15, true), UI.Muted(row.Code.Replace('_', ' ') + " · " + row.Period)], "pay-items",
                () => new { action = "approve", event_id = row.Id, revision = row.Revision })), true));
            // The pay-item editor reads the draft to edit from the button's Tag.
            if (row.CanEdit && Allowed("payroll.prepare"))
            {
                var edit = UI.Button("Edit draft");
                edit.Tag = row;
                // The edit button is passed as sender so the editor finds the row in its Tag.
                edit.Click += (_, _) => Then(() => { AddPayItem_Click(edit, new RoutedEventArgs()); return Task.CompletedTask; });
                panel.Children.Add(edit);
            }
            if (row.CanCancel) panel.Children.Add(UI.Action("Cancel item", () => Then(() => PayrollForm("Cancel pay item", "Cancel item",
                [UI.Text(row.Employee + " · " + ObbeLio.Core.Money.Format(row.AmountMinor / 100m), 15, true), UI.Muted("The item is withdrawn from payroll; its history is kept.")], "pay-items",
                () => new { action = "cancel", event_id = row.Id, revision = row.Revision }))));
        }
        panel.Children.Add(feedback);
        await UI.ShowThemedAsync(dialog);
        // The deferred action runs only if the same session owner is still signed in when the
        // dialog closes.
        if (owner == SessionOwner && next is not null) await next();
    }

    /// <summary>
    /// Shows the reviewed payroll for confirmation; preparing the payslip sends the command built
    /// from this same review.
    /// </summary>
    Task AdditionalPayrollConfirmation(AdditionalPayrollReview review, string employee)
    {
        var lines = new List<UIElement>
        {
            UI.Text(employee, 22, true),
            UI.Text(review.Purpose == "final" ? "Final payroll" : review.Supplement ? "Additional payroll" : "Monthly payroll", 18, true),
            UI.Muted(review.Period)
        };
        // Earnings with a zero amount are skipped; an amount_minor of 250000 is formatted from
        // 2500.00.
        foreach (var pay in review.Result.GetProperty("earnings").EnumerateArray())
            if (pay.GetProperty("amount_minor").GetInt64() != 0)
                lines.Add(UI.Text(pay.GetProperty("code").GetString()?.Replace('_', ' ') + " · " +
                    ObbeLio.Core.Money.Format(pay.GetProperty("amount_minor").GetInt64() / 100m)));
        foreach (var total in AdditionalPayrollPresentation.Totals(review))
            lines.Add(UI.Text(total.Key + " · " + ObbeLio.Core.Money.Format(total.Value / 100m), total.Key == "Net pay" ? 22 : 15, total.Key == "Net pay"));
        lines.Add(UI.Action("Final-pay help", () => ProductHelp("final-pay")));
        return PayrollForm("Review payroll", "Prepare payslip", [.. lines], "prepare-additional",
            () => AdditionalPayrollPresentation.Command(review));
    }
}
