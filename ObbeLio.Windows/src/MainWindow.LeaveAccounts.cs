/*
 * Builds the main window's leave screens: the searchable list of leave accounts, one account's
 * balance and ledger history, and the blackout-period list, along with the dialogs that submit
 * leave operations. Each workspace method awaits an API call, checks cancellation and then appends
 * controls to ContentArea. Search text and page numbers are stored on the current workspace tab
 * (Search and State) and applied by reloading the area. A pending operation stored under
 * LeavePendingKey blocks new changes and shows a recovery panel until RecoverLeave gets a
 * confirmation. Each form passes LeaveForm a closure that reads the controls' values only when it
 * is invoked.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ObbeLio.Core;
using ObbeLio.Windows.Controls;

namespace ObbeLio.Windows;

public sealed partial class MainWindow
{
    private async Task LeaveAccountsWorkspace(CancellationToken ct)
    {
        var tab = CurrentWorkspace;
        // State holds the page number here; anything that is not a boxed int, such as null on
        // first open, falls back to page 1.
        var data = await api.LeaveAccountsAsync(tab.Search, tab.State as int? ?? 1, ct);
        var pending = await store.ReadAsync<PendingLeave>(LeavePendingKey);
        // Both awaits can finish after the load was cancelled; throwing here stops before any
        // control is added to ContentArea.
        ct.ThrowIfCancellationRequested();
        var actions = UI.Toolbar();
        actions.Children.Add(UI.Action("Help", () => ProductHelp("leave-policy")));
        if (data.CanManage)
        {
            var create = UI.Action("New opening", () => LeaveOpening(data), true);
            // New openings are blocked while an earlier change is unresolved, and also when there
            // is no compliance pack to choose in LeaveOpening.
            create.IsEnabled = pending is null && data.Packs.Count > 0;
            actions.Children.Add(create);
        }
        ContentArea.Children.Add(actions);
        // "Check result" only queries the pending operation, while the second button asks the
        // server to stop it if it has not completed (stop = true in RecoverLeave).
        if (pending is not null)
            ContentArea.Children.Add(UI.Panel(
                UI.Text("Check the previous leave change", 14),
                UI.Action("Check result", () => RecoverLeave(pending, false)),
                UI.Action("Stop if not completed", () => RecoverLeave(pending, true))));
        // A new query resets the page to 1, so a search made while on page 3 of older results does
        // not ask for a page the new results may not have.
        var box = Search("Find an employee", query =>
        {
            tab.Search = query;
            tab.State = 1;
            ReloadWorkspace(tab);
        });
        // The whole area is rebuilt on reload, so the box is refilled from the tab to keep the
        // query visible.
        box.Text = tab.Search;
        ContentArea.Children.Add(box);
        if (data.Accounts.Count == 0)
            ContentArea.Children.Add(UI.EmptyState("No leave accounts found",
                data.CanManage ? "Check the employee name or add an opening balance." : "Check the employee name."));
        else
        {
            // Person ids must be unique, because ToDictionary throws on a duplicate key.
            var names = data.People.ToDictionary(person => person.Id, person => person.Name);
            var table = new RecordTable(
                ["Employee", "Leave type", "Status"],
                data.Accounts.Select(account =>
                {
                    // An account whose employee is not in People is labelled with the generic
                    // "Employee" rather than failing.
                    var employee = names.GetValueOrDefault(account.EmployeeId, "Employee");
                    // An error code takes precedence, so an active account with an error still
                    // shows "Needs attention".
                    var status = account.ErrorCode is not null
                        ? "Needs attention"
                        : account.Active ? "Active" : "Opening review";
                    // The row key is the id in invariant culture, and the source object carries
                    // the resolved name so OpenRecord can title the tab without another lookup.
                    return (account.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), (IReadOnlyList<string>)[
                        employee, account.Type, status], (object)new LeaveAccountItem(account, employee));
                }), null, false, "Open record")
            { ShowFilter = false };
            table.OpenRecord = record =>
            {
                // The workspace key is built from the account id, for example "leave-account:42",
                // and the title is the name followed by " · leave".
                if (record.Source is LeaveAccountItem item)
                    OpenWorkspace($"leave-account:{item.Account.Id}", item.Employee + " · leave");
            };
            ContentArea.Children.Add(UI.Panel(table));
        }
        // The pager is only shown when there is more than one page; choosing a page stores it in
        // State and reloads.
        if (data.Pages > 1)
            ContentArea.Children.Add(UI.Pager(data.Page, data.Pages, selected =>
            {
                tab.State = selected;
                ReloadWorkspace(tab);
            }));
    }

    private async Task LeaveAccountWorkspace(long id, CancellationToken ct)
    {
        // The balance is requested for today, formatted as yyyy-MM-dd in invariant culture, and
        // State gives the history page, defaulting to 1.
        var detail = await api.LeaveAccountAsync(id,
            DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            ct, CurrentWorkspace?.State as int? ?? 1);
        ct.ThrowIfCancellationRequested();
        // Balances arrive as thousandths of a day: 12500 / 1000m = 12.5, and "0.###" prints
        // "12.5", while 3000 prints "3".
        ContentArea.Children.Add(UI.MetricBand(UI.MetricValue("Balance today",
                (detail.Balance.BalanceUnitsMilli / 1000m).ToString("0.###"), "Days"),
            UI.MetricValue("After scheduled leave",
                (detail.Balance.ScheduledBalanceUnitsMilli / 1000m).ToString("0.###"), "Days")));
        var pending = await store.ReadAsync<PendingLeave>(LeavePendingKey);
        ct.ThrowIfCancellationRequested();
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        actions.Children.Add(UI.Action("Help", () => ProductHelp("leave-policy")));
        // Every change action is hidden while a pending operation exists, so only one leave change
        // can be in flight from this window.
        if (detail.CanManage && pending is null)
        {
            actions.Children.Add(UI.Action("Adjust", () => LeaveAdjustment(detail)));
            // LeaveActivate dereferences Reconciliation with "!", so this check is its
            // precondition.
            if (!detail.Active && detail.Reconciliation is not null)
                actions.Children.Add(UI.Action("Activate ledger",
                    () => LeaveActivate(detail), true));
            if (detail.Active)
            {
                actions.Children.Add(UI.Action("Check accrual", () => LeaveAccrue(detail)));
                actions.Children.Add(UI.Action("Close leave year", () => CloseLeaveYearAsync(detail)));
                actions.Children.Add(UI.Action("Use my account for accrual", () => LeaveTakeAutomation(detail)));
            }
        }
        ContentArea.Children.Add(actions);
        if (pending is not null)
            ContentArea.Children.Add(UI.Panel(
                UI.Text("Check the previous leave change", 14),
                UI.Action("Check result", () => RecoverLeave(pending, false)),
                UI.Action("Stop if not completed", () => RecoverLeave(pending, true))));
        if (detail.Error is not null)
            ContentArea.Children.Add(UI.Alert("Accrual needs attention", detail.Error, InfoBarSeverity.Informational));
        if (detail.AccruedUntil is not null)
            ContentArea.Children.Add(UI.Muted("Accrual checked before " + detail.AccruedUntil));
        // Postings are shown in the reverse of the order received, underscores in the kind become
        // spaces, and an empty reason falls back to the posting's source.
        ContentArea.Children.Add(UI.Section(UI.Stack(UI.SectionTitle("Ledger history"), UI.Table(
        ["Date", "Entry", "Days", "Reference"],
        detail.History.Reverse().Select(p => new[]
        {
            p.Date, p.Kind.Replace('_', ' '),
            (p.UnitsMilli / 1000m).ToString("0.###"), p.Reason.Length > 0 ? p.Reason : p.Source
        })))));
        var pager = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // "Newer" lowers the history page by one and "Older" raises it, and each stores the new
        // page in State before reloading.
        if (detail.HistoryPage > 1)
            pager.Children.Add(UI.Action("Newer", () =>
            {
                var tab = CurrentWorkspace;
                if (tab is not null) tab.State = detail.HistoryPage - 1;
                // The reload task is discarded, so any failure inside LoadArea is not observed by
                // this handler.
                _ = LoadArea();
            }));
        // The page label is shown even when there is only one page.
        pager.Children.Add(UI.Muted("History " + detail.HistoryPage + " of " + detail.HistoryPages));
        if (detail.HistoryPage < detail.HistoryPages)
            pager.Children.Add(UI.Action("Older", () =>
            {
                var tab = CurrentWorkspace;
                if (tab is not null) tab.State = detail.HistoryPage + 1;
                _ = LoadArea();
            }));
        ContentArea.Children.Add(pager);
        // These buttons are appended to the actions row that is already on screen, after the other
        // actions. They are only added for reversible postings on the current history page, under
        // the same pending check as above.
        if (detail.CanManage && pending is null)
            foreach (var entry in detail.History.Where(p => p.CanReverse))
                actions.Children.Add(UI.Action("Reverse " + entry.Date + " adjustment", () => LeaveReverse(detail, entry)));
    }

    private async Task RecoverLeave(PendingLeave pending, bool stop)
    {
        try
        {
            // connectionLifetime is assumed non-null here; the call both reports the operation's
            // state and, when stop is true, asks for it to be stopped.
            var result = await api.LeaveOperationAsync(pending.Operation, stop, connectionLifetime!.Token);
            // The pending record is removed only after confirmation, so an unconfirmed result
            // keeps the recovery panel and keeps new changes blocked.
            if (result.Confirmed) store.Remove(LeavePendingKey);
            await ShowNoticeAsync("Leave change", result.Message ?? "Not confirmed yet.");
            // Reloading removes the recovery panel and restores the change actions once the record
            // is gone.
            await LoadArea();
        }
        catch (Exception error) when (error is not OutOfMemoryException) { await ShowNoticeAsync("Leave change", Friendly(error)); }
    }

    private Task LeaveAdjustment(LeaveAccountDetail data)
    {
        var amount = new TextBox { Header = "Adjustment in days (use minus to reduce)" };
        var date = new CalendarDatePicker { Header = "Effective date", Date = DateTimeOffset.Now };
        var reason = new TextBox { Header = "Reason / reference", MaxLength = 4000 };
        // The payload carries the revision the detail was loaded with. An empty date sends a null
        // effectiveDate, and the amount text goes through PolicyTermValues.Number with 3 as its
        // second argument.
        return LeaveForm("Adjust leave", [amount, date, reason], () => new
        {
            operation = "adjust", accountId = data.Id, revision = data.Revision,
            effectiveDate = date.Date?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            unitsMilli = PolicyTermValues.Number(amount.Text, 3), reason = reason.Text.Trim()
        }, false);
    }

    private Task LeaveActivate(LeaveAccountDetail data)
    {
        // IsChecked is a nullable bool, so only an explicit tick sends confirmedSelectedAbsences =
        // true.
        var confirmed = new CheckBox { Content = "The opening balance is before these scheduled absences." };
        var reason = new TextBox { Header = "Reconciliation reference", MaxLength = 4000 };
        // Without reconciliation data the form reports 0 absences.
        var count = data.Reconciliation?.ApprovedAbsences.Count ?? 0;
        return LeaveForm("Activate leave ledger", [
            UI.Text(count + " approved absences will be linked."), confirmed, reason
        ], () => new
        {
            operation = "activate", accountId = data.Id, revision = data.Revision,
            expectedSourceRevision = data.Reconciliation!.SourceRevision,
            confirmedSelectedAbsences = confirmed.IsChecked == true, reason = reason.Text.Trim()
        }, false);
    }

    private Task LeaveAccrue(LeaveAccountDetail data)
    {
        // The start defaults to the date accrual was last checked up to, or today when that is
        // missing or fails to parse.
        var from = new CalendarDatePicker { Header = "From", Date = DateTimeOffset.TryParse(data.AccruedUntil, out var start) ? start : new DateTimeOffset(DateTime.Today) };
        // Because the end date is exclusive, defaulting it to tomorrow includes today in the
        // check.
        var until = new CalendarDatePicker { Header = "Until (exclusive)", Date = DateTimeOffset.Now.AddDays(1) };
        return LeaveForm("Check leave accrual", [from, until], () => new
        {
            operation = "accrue", accountId = data.Id, revision = data.Revision,
            from = from.Date?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            until = until.Date?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
        }, false);
    }

    private Task LeaveTakeAutomation(LeaveAccountDetail data)
    {
        var reason = new TextBox { Header = "Reason", MaxLength = 4000 };
        // The request changes the accrual owner for this account and only sends the reason,
        // account id and revision.
        return LeaveForm("Accrual owner", [
            UI.Text("Use your current HR permissions for this account."), reason
        ], () => new { operation = "take_automation", accountId = data.Id, revision = data.Revision,
            reason = reason.Text.Trim() }, false);
    }

    private Task LeaveReverse(LeaveAccountDetail data, LeavePosting entry)
    {
        var reason = new TextBox { Header = "Reason", MaxLength = 4000 };
        // The amount is printed with the current culture and no format string, unlike the "0.###"
        // used in the ledger table.
        return LeaveForm("Reverse manual entry", [UI.Text(entry.Date + " · " + (entry.UnitsMilli / 1000m).ToString() + " days"), reason], () => new
        {
            operation = "reverse", accountId = data.Id, revision = data.Revision, entryId = entry.Id,
            effectiveDate = DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            reason = reason.Text.Trim()
        }, false);
    }

    private Task LeaveOpening(LeaveAccountIndex data)
    {
        var employee = new ComboBox { Header = "Employee", ItemsSource = data.People };
        var type = new ComboBox { Header = "Leave type", ItemsSource = data.LeaveTypes };
        var pack = new ComboBox { Header = "Compliance pack", ItemsSource = data.Packs };
        // The policy list starts empty and is filled only when the load button below is pressed.
        var policy = new ComboBox { Header = "Leave policy" };
        var on = new CalendarDatePicker { Header = "Opening date", Date = DateTimeOffset.Now };
        var amount = new TextBox { Header = "Opening days before scheduled absences", Text = "0" };
        var reason = new TextBox { Header = "Reconciliation reference", MaxLength = 4000 };
        var feedback = UI.Muted("");
        // Loading the policies for the chosen pack and date, and building the request, live in
        // LeaveOpeningForm; a missing employee, type, pack or policy is reported in the form.
        var form = new LeaveOpeningForm { window = this, owner = SessionOwner, employee = employee, type = type, pack = pack, policy = policy, on = on, amount = amount, reason = reason, feedback = feedback };
        var loadPolicies = UI.Action("Load leave policies", form.LoadPolicies, false);
        // The load button sits between the opening date and the policy list, because it uses the
        // pack and date chosen above it.
        return LeaveForm("New leave opening", [employee, type, pack, on, loadPolicies, policy, amount, reason, feedback], form.Payload, false);
    }

    private async Task LeaveBlackoutsWorkspace(CancellationToken ct)
    {
        // State gives the blackout page, defaulting to 1, passed as the third argument.
        var data = await api.LeavePlansAsync(1, ct, CurrentWorkspace?.State as int? ?? 1);
        ct.ThrowIfCancellationRequested();
        ContentArea.Children.Add(UI.Text("Blackout periods", 24, true));
        // The add button needs both permission and lookup data, and the pattern match passes the
        // non-null lookups on to the form.
        if (data.CanManageBlackouts && data.Lookups is { } choices)
            ContentArea.Children.Add(UI.Action("Add blackout",
                () => LeaveBlackoutForm(choices), true));
        // A null blackout list is treated as empty.
        foreach (var block in data.Blackouts ?? [])
        {
            var text = UI.Stack(UI.Text(block.From + " to " + block.Until + " · " + block.Status, 17, true),
                UI.Muted("End date is exclusive"), UI.Text(block.Reason));
            // Archiving needs list-level and item-level permission and is offered only for
            // blackouts whose status is exactly "active".
            if (data.CanManageBlackouts && block.CanManage && block.Status == "active")
                text.Children.Add(UI.Action("Archive", () => LeaveForm("Archive blackout",
                    [UI.Text(block.From + " to " + block.Until), UI.Muted(block.Reason)],
                    () => new
                    { operation = "archive_blackout", blackoutId = block.Id, revision = block.Revision }, false, true)));
            ContentArea.Children.Add(UI.Panel(text));
        }
        // The empty message uses the overall total, so an empty page of a non-empty list does not
        // show it.
        if (data.BlackoutsTotal == 0)
            ContentArea.Children.Add(UI.Muted("No blackout periods."));
        var pager = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        // Previous and Next store the adjacent page in State before reloading; the page label
        // always shows.
        if (data.BlackoutsPage > 1)
            pager.Children.Add(UI.Action("Previous", () =>
            {
                var tab = CurrentWorkspace;
                if (tab is not null) tab.State = data.BlackoutsPage - 1;
                _ = LoadArea();
            }));
        pager.Children.Add(UI.Muted("Page " + data.BlackoutsPage + " of " + data.BlackoutsPages));
        if (data.BlackoutsPage < data.BlackoutsPages)
            pager.Children.Add(UI.Action("Next", () =>
            {
                var tab = CurrentWorkspace;
                if (tab is not null) tab.State = data.BlackoutsPage + 1;
                _ = LoadArea();
            }));
        ContentArea.Children.Add(pager);
    }

    private Task LeaveBlackoutForm(LeavePlanningLookups choices)
    {
        var from = new CalendarDatePicker { Header = "From", Date = DateTimeOffset.Now };
        var until = new CalendarDatePicker { Header = "Until (exclusive)",
            Date = DateTimeOffset.Now.AddDays(1) };
        var department = new ComboBox
        {
            Header = "Department",
            PlaceholderText = "All departments",
            ItemsSource = choices.Departments
        };
        var branch = new ComboBox
        {
            Header = "Branch",
            PlaceholderText = "All branches",
            ItemsSource = choices.Branches
        };
        // A single branch is preselected; otherwise nothing is selected and the "All branches"
        // placeholder shows.
        branch.SelectedIndex = choices.Branches.Count == 1 ? 0 : -1;
        var reason = new TextBox
        {
            Header = "Reason",
            MaxLength = 4000,
            AcceptsReturn = true
        };
        // A department or branch that is not selected is sent as a null id, and a date left empty
        // is sent as null.
        return LeaveForm("Planning blackout", [from, until, department, branch, reason], () => new
        {
            kind = "blackout",
            from = from.Date?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            until = until.Date?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            departmentId = department.SelectedItem is LeavePlanningLookupChoice selectedDepartment ? selectedDepartment.Id : (long?)null,
            branchId = branch.SelectedItem is LeavePlanningLookupChoice selectedBranch ? selectedBranch.Id : (long?)null,
            reason = reason.Text.Trim()
        }, false, true);
    }
}
