/*
 * Runs the main window's dialog flows: a retail sale charged to a customer's account, leave plans
 * and leave requests, decisions on initiated leave requests, mobile money employee payments, the
 * money workspace, picking payslips, and a record preview panel. Most flows note the session or
 * connection that opened them and, after each awaited call, check it with SessionOwner or
 * SameConnection, dropping the result if it changed. Dialogs check input in their primary button
 * handlers and keep themselves open on error. The built request is kept in a local and handed on
 * (LeaveForm, ReviewMoney) only after the dialog closes. The canManageLeave field, set when the
 * leave dialog opens, decides between recording a plan and requesting leave.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ObbeLio.Core;
using ObbeLio.Windows.Controls;
using ObbeLio.Windows.Infrastructure;
using System.Globalization;

namespace ObbeLio.Windows;

public sealed partial class MainWindow
{
    /// <summary>
    /// Records the basket as a sale on a customer's account (customer credit), under the basket's
    /// operation id, so a retried sale is not charged twice. A quote with status manager_required
    /// needs an explicit second confirmation; choosing Back records nothing.
    /// </summary>
    private async Task RecordRetailSaleWithCustomer(
        long? customerId,
        NativeConnection owner,
        RetailQuote quote,
        IReadOnlyList<RetailLine> lines,
        RetailWorkspace retail,
        string? saleNote)
    {
        // The customer is checked before any dialog opens or command is sent, so a sale without a
        // customer records nothing.
        if (customerId is null) throw new ArgumentException("Select a customer before completing the sale.");
        // Only this exact status asks for confirmation; any other status goes straight to the sale
        // command.
        if (quote.Status == "manager_required")
        {
            // Back is the default button, so pressing Enter in this dialog records nothing.
            var decision = await new ContentDialog
            {
                XamlRoot = Root.XamlRoot,
                Title = "Manager approval required",
                Content = quote.Message,
                PrimaryButtonText = "Record anyway",
                CloseButtonText = "Back",
                DefaultButton = ContentDialogButton.Close,
            }.ShowAsync();
            // Back and a dismissed dialog (None) both return here; only the primary button goes on
            // to the sale.
            if (decision != ContentDialogResult.Primary)
            {
                return;
            }
        }

        // The sale is recorded against the quote the cashier saw.
        var receipt = await Commands.Sell(owner, basketOperation,
            new RetailCheckoutRequest(quote.Quote, lines, "customer_credit", quote.Total, saleNote ?? "", customerId), connectionLifetime.Token);
        // The sale has been sent by now, but if the connection changed while it ran, the local
        // finish and the notice are skipped for the old connection.
        if (!SameConnection(owner))
        {
            return;
        }
        await FinishLocalSale(owner, receipt);
        RetailChanged();
        // The name comes from the workspace's loaded customer list; if that list is null or lacks
        // the id, the text reads "the customer".
        var name = retail.Customers?.FirstOrDefault(item => item.Id == customerId)?.Name ?? "the customer";
        // The customer record is fetched after the sale so the balance shown includes this charge.
        var customer = await api.RecordAsync("customers", customerId.Value, connectionLifetime.Token);
        if (!SameConnection(owner))
        {
            return;
        }
        // The balance is rounded with Rules.RoundCash before display, so a balance that rounds to
        // exactly zero is reported as cleared.
        decimal total = Rules.RoundCash(Money.Amount(customer.Record.Values, "account_balance"));
        // With a culture that groups with commas and uses a point for decimals, a balance of
        // 1234.5 shows as "Balance 1,234.50 kwacha"; a negative balance keeps its minus sign.
        var balance = total == 0 ? "Balance cleared." : $"Balance {total:#,##0.00} kwacha";
        await ShowNoticeAsync("Sale recorded", $"{receipt.Reference} · {Money.Format(receipt.Total)} on the account of {name}.\n{balance}");
    }

    // Employee choices show the employee code under the name; other choices show their name.
    private static DataTemplate PeopleTemplate => (DataTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load("<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><StackPanel><TextBlock Text='{Binding Name}'/><TextBlock Text='{Binding Code}' Opacity='0.7'/></StackPanel></DataTemplate>");
    /// <summary>
    /// Both templates are expression-bodied properties, so each read parses the XAML again and
    /// returns a new template.
    /// </summary>
    private static DataTemplate ChoiceTemplate => (DataTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load("<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><TextBlock Text='{Binding Name}'/></DataTemplate>");
    // Set from the leave ledger each time the leave plan dialog opens: a user who manages leave
    // records an approved plan, anyone else requests leave.
    private bool canManageLeave;

    /// <summary>
    /// Builds the leave form, reviews the input on the server from the primary button, and after
    /// the dialog closes passes the reviewed input to LeaveForm for confirmation. saved supplies
    /// the id and revision only in the manager (plan) path.
    /// </summary>
    private async Task ShowLeavePlanDialog(LeavePlanRow? saved, long? initialEmployeeId)
    {
        // Captured once; every later await compares it with SessionOwner so replies for a session
        // that has since changed are dropped.
        var owner = SessionOwner;
        var scroll = new ScrollViewer { Style = (Style)Application.Current.Resources["BodyScrollViewerStyle"] };
        // Employee and type stay disabled until a list has been loaded into them.
        var employee = new ComboBox { Header = "Employee", ItemTemplate = PeopleTemplate, MinWidth = 260, IsEnabled = false };
        var type = new ComboBox { Header = "Leave type", ItemTemplate = ChoiceTemplate, MinWidth = 220, IsEnabled = false };
        var from = new CalendarDatePicker { Header = "From", MinWidth = 170 };
        var until = new CalendarDatePicker { Header = "Until", MinWidth = 170 };
        var duration = new ComboBox { Header = "Duration", MinWidth = 170 };
        // The order of these labels must match the SelectedIndex mapping used when the input is
        // built.
        UI.Pick(duration, ["Full day", "First half", "Second half"]);
        var reason = new TextBox { Header = "Reason", AcceptsReturn = true, MinHeight = 92, MaxLength = 500 };
        var feedback = UI.Feedback();
        // Each search replaces the employee list with the first page of matches and clears the
        // selection; a failed search only shows a message in the feedback text.
        var search = Search("Employee search",
            async query =>
            {
                try
                {
                    var data = await api.LeaveAccountsAsync(query, 1, connectionLifetime.Token);
                    if (owner == SessionOwner)
                    {
                        employee.ItemsSource = data.People;
                        employee.IsEnabled = true;
                        // Clearing the selection fires SelectionChanged, but that handler returns
                        // at once when no LeavePerson is selected.
                        employee.SelectedIndex = -1;
                    }
                }
                catch (Exception ex)
                {
                    feedback.Text = Friendly(ex);
                }
            });
        // The first load uses an empty query and page 1 and supplies both the manage flag and the
        // full leave type list. It is not wrapped in a try, so a failure here ends the method
        // before the dialog is shown.
        var sources = await api.LeaveAccountsAsync("", 1, connectionLifetime.Token);
        // Set before the form panel and the dialog texts are built, because both read it.
        canManageLeave = sources.CanManage;
        type.ItemsSource = sources.LeaveTypes;
        // Selected before the handler below is attached, so this first choice does not reload the
        // types.
        duration.SelectedIndex = 0;
        duration.SelectionChanged += async (_, _) =>
        {
            // Changing the duration reloads the leave types and clears the chosen type, so the
            // type is chosen again for the new duration.
            type.ItemsSource = sources.LeaveTypes;
            type.SelectedIndex = -1;
            try
            {
                // The type list is narrowed again only when an employee and a start date are both
                // chosen; otherwise the full list stays, with no type selected.
                if (employee.SelectedItem is LeavePerson person && from.Date is not null)
                {
                    await RefreshLeaveEmployee(owner, employee, type, from.Date.Value.Date);
                }
            }
            catch (Exception ex)
            {
                feedback.Text = Friendly(ex);
            }
        };
        from.DateChanged += async (_, _) =>
        {
            // Moving the start date also moves the end date to it, so each new start begins as a
            // one-day range that the user then extends.
            until.Date = from.Date;
            try
            {
                if (employee.SelectedItem is LeavePerson person && from.Date is not null)
                {
                    await RefreshLeaveEmployee(owner, employee, type, from.Date.Value.Date);
                }
            }
            catch (Exception ex)
            {
                feedback.Text = Friendly(ex);
            }
        };
        employee.SelectionChanged += async (_, _) =>
        {
            // A cleared selection (index -1) is ignored, leaving the type list as it is.
            if (employee.SelectedItem is not LeavePerson person)
            {
                return;
            }
            try
            {
                // When no start date is chosen, null is passed and accounts are not filtered by
                // their opening date.
                await RefreshLeaveEmployee(owner, employee, type, from.Date?.Date);
            }
            catch (Exception ex)
            {
                feedback.Text = Friendly(ex);
            }
        };

        scroll.Content = UI.FormPanel(
            new TextBlock { Text = "Add leave plan", Style = (Style)Application.Current.Resources["PageTitleStyle"] },
            search,
            Fields(employee, type),
            Fields(from, until),
            duration,
            reason,
            canManageLeave ? new TextBlock { Text = "This leave plan is recorded and approved immediately.", Style = (Style)Application.Current.Resources["MutedStyle"] } : null,
            UI.NetworkNotice(),
            feedback);
        // The height cap makes the form scroll inside the dialog rather than grow past it.
        scroll.MaxHeight = 560;
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = canManageLeave ? "Add leave plan" : "Request leave",
            Content = scroll,
            PrimaryButtonText = canManageLeave ? "Record leave" : "Review request",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Setting the selection in LoadLeaveEmployees fires the SelectionChanged handler attached
        // above, which then loads this employee's leave types.
        if (initialEmployeeId is not null)
        {
            await LoadLeaveEmployees(owner, employee, type, null, initialEmployeeId.Value);
        }

        // These are filled only by a successful review in the click handler, and they decide after
        // the dialog closes which confirmation, if any, follows.
        LeavePlanInput? planInput = null;
        LeavePlanReview? planReview = null;
        LeaveRequestInput? requestInput = null;
        LeaveRequestReview? requestReview = null;

        // The dialog is kept open by default and closed with Hide only after a review succeeds.
        // The deferral holds the click event until the awaited review has finished.
        async void onPrimaryClicked(ContentDialog _, ContentDialogButtonClickEventArgs args)
        {
            args.Cancel = true;
            var deferral = args.GetDeferral();
            // Disabled during the review so a second click cannot start another one.
            dialog.IsPrimaryButtonEnabled = false;
            try
            {
                if (owner != SessionOwner)
                {
                    throw new InvalidOperationException("Your company changed. Reopen this form.");
                }
                // A missing employee or type throws an ArgumentException whose message is shown to
                // the user as written.
                long employeeId = (employee.SelectedItem as LeavePerson ?? throw new ArgumentException("Choose an employee.")).Id;
                long leaveTypeId = (type.SelectedItem as LeaveChoice ?? throw new ArgumentException("Choose a leave type.")).Id;
                // Dates are sent as yyyy-MM-dd in the invariant culture; a missing date is sent as
                // an empty string for the server review to reject or accept.
                string fromText = from.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
                string untilText = until.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
                // Index 0 maps to full_day and 1 to first_half; any other index, including -1,
                // maps to second_half.
                string durationText = duration.SelectedIndex switch { 0 => "full_day", 1 => "first_half", _ => "second_half" };
                if (canManageLeave)
                {
                    // For a new plan, saved is null, so the plan id and revision are null; the
                    // review revision is filled in later by LeaveForm's factory.
                    planInput = new LeavePlanInput(employeeId, leaveTypeId, fromText, untilText, durationText,
                        reason.Text.Trim(), null, saved?.Id, saved?.Revision, "save");
                    planReview = await api.ReviewLeavePlanAsync(planInput, connectionLifetime.Token);
                }
                else
                {
                    requestInput = new LeaveRequestInput(employeeId, leaveTypeId, fromText, untilText, durationText,
                        reason.Text.Trim(), null, "request");
                    requestReview = await api.ReviewLeaveRequestAsync(requestInput, connectionLifetime.Token);
                }
                // If the session changed during the review, the dialog is left open and the review
                // result is not used, because the method returns after the dialog closes.
                if (owner == SessionOwner)
                {
                    dialog.Hide();
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Argument and invalid-operation messages are written for the user and shown as
                // they are; other errors go through Friendly. OutOfMemoryException is not caught.
                feedback.Text = ex is ArgumentException or InvalidOperationException ? ex.Message : Friendly(ex);
            }
            finally
            {
                // Re-enabled on success too, since the button must work again if the dialog stays
                // open.
                dialog.IsPrimaryButtonEnabled = true;
                deferral.Complete();
            }
        }

        dialog.PrimaryButtonClick += onPrimaryClicked;
        await UI.ShowThemedAsync(dialog);
        // Removed after the dialog closes, so the local handler does not stay attached to the
        // dialog.
        dialog.PrimaryButtonClick -= onPrimaryClicked;
        if (owner != SessionOwner)
        {
            return;
        }
        // The plan review gives the confirmation's title and impact text; the factory copies the
        // input with the review's revision so the confirmed save names the revision that was
        // reviewed.
        if (planInput is not null && planReview is not null)
        {
            await LeaveForm(planReview.Title, [UI.Text(planReview.Impact)],
                () => planInput with { ReviewRevision = planReview.Revision },
                false, true);
        }
        else if (requestInput is not null && requestReview is not null)
        {
            // The request review lists the affected dates joined by commas, and the confirmed
            // request carries the review's revision.
            await LeaveForm("Confirm leave request", [UI.Text(string.Join(", ", requestReview.Dates))],
                () => requestInput with { Revision = requestReview.Revision },
                true);
        }
    }

    /// <summary>
    /// Fills the leave form's employee list from the leave ledger (everyone, or those matching the
    /// search), opens it for choice and selects the given employee; the list's selection handler
    /// then loads that employee's leave types.
    /// </summary>
    private async Task LoadLeaveEmployees(string owner, ComboBox employee, ComboBox type, string? search, long employeeId)
    {
        // A null search is sent as an empty query, which loads the first page of the whole ledger.
        var data = await api.LeaveAccountsAsync(search ?? "", 1, connectionLifetime.Token);
        if (owner != SessionOwner)
        {
            return;
        }
        employee.ItemsSource = data.People;
        employee.IsEnabled = true;
        // If the employee is not on the first page, nothing is selected and the type list stays
        // disabled.
        employee.SelectedItem = data.People.FirstOrDefault(person => person.Id == employeeId);
    }

    /// <summary>
    /// Offers the leave types of the active ledger accounts that the chosen employee holds (opened
    /// on or before the given day, when one is chosen) and opens the type list; the chosen type is
    /// kept while it is still offered.
    /// </summary>
    private async Task RefreshLeaveEmployee(string owner, ComboBox employee, ComboBox type, DateTime? on)
    {
        if (employee.SelectedItem is not LeavePerson person)
        {
            return;
        }
        // The ledger is searched by the employee's name, and the accounts are then filtered by id
        // below so that people sharing a name are not mixed.
        var data = await api.LeaveAccountsAsync(person.Name, 1, connectionLifetime.Token);
        // A reply for an earlier session, or for an employee no longer chosen, is dropped.
        if (owner != SessionOwner || employee.SelectedItem != person)
        {
            return;
        }
        var day = on?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Opening dates are compared as text, which orders correctly because both sides are
        // zero-padded yyyy-MM-dd. An account opened on the chosen day itself counts, and the set
        // holds type names, matched to leave types by Name.
        var held = data.Accounts.Where(account => account.EmployeeId == person.Id && account.Active && (day is null || string.CompareOrdinal(account.OpenedOn, day) <= 0)).Select(account => account.Type).ToHashSet();
        var chosen = type.SelectedItem as LeaveChoice;
        var offered = data.LeaveTypes.Where(choice => held.Contains(choice.Name)).ToList();
        type.ItemsSource = offered;
        // The earlier choice stays selected only if an offered item equals it under ==; otherwise
        // the type selection is cleared.
        type.SelectedItem = offered.FirstOrDefault(choice => choice == chosen);
        type.IsEnabled = true;
    }

    /// <summary>
    /// Shows a leave request with Approve, Reject and Back actions; a chosen decision and the typed
    /// reason go on to LeaveForm for confirmation.
    /// </summary>
    private async Task HandleLeaveRequestInitiatedAsync(LeaveRequestRow row, NativeConnection owner)
    {
        string decision = "cancel";
        var reason = new TextBox { Header = "Reason", AcceptsReturn = true, MinHeight = 72, MaxLength = 500 };
        // Assigned as null first so decide can refer to the dialog; decide runs only from the
        // buttons, after the dialog below has been assigned.
        ContentDialog dialog = null!;
        void decide(string choice)
        {
            decision = choice;
            dialog.Hide();
        }
        dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = "Leave request",
            Content = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    UI.Text($"{row.Employee} · {row.Type}"),
                    reason,
                    UI.Action("Approve", () => decide("approve"), true),
                    UI.Action("Reject", () => decide("reject"), false),
                    UI.Action("Back", () => decide("cancel"), false),
                },
            },
        };
        await UI.ShowThemedAsync(dialog);
        // Back, or closing the dialog any other way, keeps "cancel", so nothing is sent; a changed
        // connection also stops here.
        if (decision == "cancel" || !SameConnection(owner))
        {
            return;
        }

        string action = decision;
        if (!SameConnection(owner))
        {
            return;
        }
        // The decision is confirmed and sent through the leave request commands, as the leave
        // request review does.
        await LeaveForm(action == "approve" ? "Approve leave" : "Decline leave", [UI.Text($"{row.Employee} · {row.Type}"), UI.Muted(reason.Text.Trim())],
            () => new { action, requestId = row.Id, revision = row.Revision, reason = reason.Text.Trim() },
            true);
    }

    /// <summary>
    /// Builds a mobile money payment for an employee and passes it to ReviewMoney once the dialog
    /// closes with a valid request.
    /// </summary>
    private async Task OpenManualTransfer(string action, NativeConnection owner)
    {
        var amount = new TextBox { Header = "Amount (K)", MinWidth = 180 };
        var network = new ComboBox { Header = "Network", MinWidth = 150 };
        // The order of these names must match the network codes indexed by SelectedIndex when the
        // request is built.
        UI.Pick(network, ["Airtel", "MTN", "Zamtel"]);
        var phone = new TextBox { Header = "Mobile number (097, 096, 095 or 077)", MinWidth = 220 };
        var name = new TextBox { Header = "Mobile account name (optional)", MinWidth = 220 };
        var error = new InfoBar { Severity = InfoBarSeverity.Error };
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = "Prepare employee payment",
            Content = UI.FormPanel(UI.Text("Pay an employee by mobile money. This does not reduce the company treasury balance."), amount, network, phone, name, error),
            PrimaryButtonText = "Review payment",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Set only when the primary click builds a request without throwing.
        DalnomexReviewRequest? request = null;
        // Any exception from parsing the amount, looking up the network or building the request is
        // shown in the InfoBar, and args.Cancel keeps the dialog open for correction.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            try
            {
                if (!SameConnection(owner))
                {
                    // A changed connection is reported through the same error path, so the dialog
                    // stays open instead of building a request.
                    throw new OperationCanceledException();
                }
                request = new DalnomexReviewRequest(action, Money.Parse(amount.Text),
                    new[] { "airtel", "mtn", "zamtel" }[network.SelectedIndex],
                    phone.Text.Trim(), name.Text.Trim(), null, null);
            }
            catch (Exception ex)
            {
                args.Cancel = true;
                error.Title = "Check the details";
                error.Message = ex.Message;
                error.IsOpen = true;
            }
        };
        // The payment goes on only if the primary button closed the dialog, a request was built,
        // and the connection is still the one that opened the form.
        if (await UI.ShowThemedAsync(dialog) != ContentDialogResult.Primary || request is null || !SameConnection(owner))
        {
            return;
        }
        await ReviewMoney(request, false);
    }

    private async Task OpenMoneyWorkspace(NativeConnection owner)
    {
        var data = await api.DalnomexWorkspaceAsync(connectionLifetime.Token);
        if (!SameConnection(owner))
        {
            return;
        }
        // A pending payment disables every money action below and adds continue and cancel choices
        // for it.
        var pending = await Commands.PendingMoney(owner);
        var actions = new List<UIElement>();
        // Actions the user is not permitted are left out entirely; the first action added becomes
        // the primary-styled button.
        void addAction(bool permitted, bool ready, string label, Action action)
        {
            if (!permitted)
            {
                return;
            }
            var button = UI.Action(label, action, actions.Count == 0);
            button.IsEnabled = ready && pending is null;
            actions.Add(button);
        }
        // Each call passes ready as true, so whether these buttons are enabled depends only on the
        // pending payment.
        addAction(data.Permissions.Fund, true, "Add funds", () => MoveMoneyAsync("fund", data));
        addAction(data.Permissions.Prepare, true, "Pay wages", () => ConfirmSalaryPaymentAsync(data));
        addAction(data.Permissions.Withdraw, true, "Withdraw funds", () => MoveMoneyAsync("withdraw", data));
        // Refresh is always added, never primary and never disabled by a pending payment.
        actions.Add(UI.Action("Refresh", () => ReloadWorkspace(CurrentWorkspace), false));

        var page = UI.Padded(UI.Page("Money", actions.ToArray()));
        if (pending is not null)
        {
            // Both choices go through RecoverMoney; only the flag differs, with true for
            // cancelling a payment that was not sent.
            page.Children.Add(Fields(
                UI.Action("Continue pending payment", () => RecoverMoney(owner, false), true),
                UI.Action("Cancel if not sent", () => RecoverMoney(owner, true), false)));
        }
        var withdrawals = UI.Stack(UI.SectionTitle("Withdrawals awaiting approval"));
        // Each withdrawal awaiting approval gets an approve button whose review request carries
        // only that withdrawal's id.
        foreach (var w in data.Withdrawals)
        {
            withdrawals.Children.Add(Fields(
                UI.Text($"#{w.Id}"),
                UI.Action("Approve", () => ReviewMoney(new DalnomexReviewRequest("withdraw_approve", null, null, null, null, null, w.Id), false), false)));
        }
        page.Children.Add(withdrawals);
        // Batch rows use the batch id as key, show reference and creation time, and keep the batch
        // summary as the row source for opening it.
        page.Children.Add(new RecordTable(new[] { "Reference", "Created" }, data.Batches.Select(b => (b.Id.ToString(), (IReadOnlyList<string>)new[] { b.Reference, b.CreatedAt }, (object?)b)), null, true)
        {
            OpenRecord = row =>
            {
                if (row.Source is DalnomexBatchSummary batch)
                {
                    // The batch view is started without being awaited.
                    _ = OpenMoneyBatch(batch.Id);
                }
            }
        });
        ContentArea.Children.Add(page);
    }

    /// <summary>
    /// Returns the ids of the ticked slips, or null when the dialog is cancelled. Each checkbox
    /// shows the slip object itself as its content.
    /// </summary>
    private async Task<IReadOnlyList<long>?> ChooseSlipsAsync(IEnumerable<DalnomexSlip> slips)
    {
        // A set, so ticking a slip again or unticking it keeps each id at most once.
        var selected = new HashSet<long>();
        var choices = new List<CheckBox>();
        var error = new TextBlock { Style = (Style)Application.Current.Resources["MutedStyle"] };
        var list = new StackPanel { Spacing = 6 };
        foreach (var s in slips)
        {
            var choice = new CheckBox { Content = s };
            choice.Checked += (_, _) => selected.Add(s.Id);
            choice.Unchecked += (_, _) => selected.Remove(s.Id);
            choices.Add(choice);
            list.Children.Add(choice);
        }
        var selectAll = new Button { Content = "Select all" };
        // Setting IsChecked fires the Checked and Unchecked handlers, so the selected set follows
        // these buttons.
        selectAll.Click += (_, _) => choices.ForEach(choice => choice.IsChecked = true);
        var clear = new Button { Content = "Clear" };
        clear.Click += (_, _) => choices.ForEach(choice => choice.IsChecked = false);
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = "Choose employees",
            Content = UI.DetailsScroll(UI.FormPanel(Fields(selectAll, clear), list, error)),
            PrimaryButtonText = "Continue",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        dialog.PrimaryButtonClick += (_, args) =>
        {
            // With nothing ticked the dialog stays open with a message, so Continue never returns
            // an empty list.
            if (selected.Count == 0)
            {
                args.Cancel = true;
                error.Text = "Choose at least one employee.";
            }
        };
        // Ids come out in the set's order, which need not follow the order of the slips.
        return await UI.ShowThemedAsync(dialog) == ContentDialogResult.Primary ? selected.ToArray() : null;
    }

    /// <summary>
    /// The first page of a resource as a preview panel (the people module's workforce preview),
    /// with a link to the full resource list.
    /// </summary>
    private async Task OpenResourceList(string key, string title, CancellationToken ct)
    {
        // Loads page 1 of the resource with an empty search.
        var records = await api.ResourceAsync(key, "", 1, ct);
        // Checked after the load so a cancelled request adds no panel.
        ct.ThrowIfCancellationRequested();
        var definition = records.Definition;
        // The definition's columns give both the headers and, in the same order, each row's cells.
        var fields = definition.Columns.ToArray();
        var page = UI.Panel(UI.SectionTitle(title),
            new RecordTable(fields.Select(column => column.Label).ToArray(),
                records.Data.Select(item =>
                    (item.Id.ToString(),
                        (IReadOnlyList<string>)fields.Select(column => RecordValues.Text(item, column.Key)).ToArray(),
                        (object?)item)).ToList(), fields, true)
            {
                OpenRecord = row =>
                {
                    if (row.Source is BusinessRecord record)
                    {
                        // A row opens its record under the resource's definition key.
                        OpenRecord(definition.Key, record.Id, record.Title);
                    }
                }
            },
            UI.Action("Open all records", () => OpenWorkspace($"resource:{definition.Key}", definition.Title, null, null), false));
        // The preview is appended to the content area.
        ContentArea.Children.Add(page);
    }
}
