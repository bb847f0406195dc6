/*
 * Builds and runs the add or edit dialog for a pay-item draft. It fetches the options for the pay
 * month and service dates, then fills the controls from the saved row and its stored input.
 * Selection events let the pay-item code, type, separation and dates decide which inputs show; for
 * the training code they also select customer receipts and propose an amount. The primary button
 * sends the inputs for review, and once the dialog closes the same dictionary becomes a save
 * request handed to PayItemConfirmation. The session owner is captured first and rechecked after
 * awaits, so a reply that arrives after the session changed is dropped.
 */
namespace ObbeLio.Windows;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ObbeLio.Core;
using static ObbeLio.Windows.PayItemMath;

public sealed partial class MainWindow
{
    /// <summary>
    /// The initial parameter is the stored input of a saved draft and saved is its row; both are
    /// null for a new item. canApprove is sent as for_approval with the review and is passed on to
    /// the confirmation.
    /// </summary>
    async Task PayItem(JsonElement? initial, PayItemRow? saved, bool canApprove)
    {
        // Every later comparison with SessionOwner uses this snapshot; a mismatch means the
        // session changed while an await was pending, and the method or handler stops without
        // touching the dialog.
        var owner = SessionOwner;
        // The pay month is sent as an invariant four-digit year, a dash and a two-digit month,
        // independent of the user's culture.
        var period = PayItemMonth.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
        // Reads a saved text: a saved row gives its own columns, the stored input its string
        // fields; anything absent gives the fallback.
        string Detail(object? source, string key, string fallback) => source switch
        {
            PayItemRow row => key switch { "employee" => row.Employee, "pay_code" => row.Code, "kind" => row.Kind, "reference" => row.Reference ?? fallback, _ => fallback },
            JsonElement stored when stored.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String => value.GetString() ?? fallback,
            _ => fallback,
        };
        // Reads an integer stored on the saved row's input, or null with no saved row or value.
        long? DetailNumber(PayItemRow? row, string key) => row is not null && initial is { } stored && stored.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) ? number : null;
        // Service dates come from the saved row; the selected month is the
        // fallback only.
        var from = new CalendarDatePicker
        {
            Header = "Service from",
            Date = DateTime.TryParse(Detail(initial, "service_from", ""), out var savedFrom)
                ? new DateTimeOffset(savedFrom)
                : new DateTimeOffset(new DateTime(PayItemMonth.Year, PayItemMonth.Month, 1)),
        };
        // A stored service_until is an exclusive end date, so the picker shows the day before it;
        // the review input adds that day back. With nothing stored, the first of the month plus
        // one month minus one day gives the last day of the month, for example day 30 in a 30-day
        // month.
        var through = new CalendarDatePicker
        {
            Header = "Through",
            Date = DateTime.TryParse(Detail(initial, "service_until", ""), out var savedUntil)
                ? new DateTimeOffset(savedUntil.AddDays(-1))
                : new DateTimeOffset(new DateTime(PayItemMonth.Year, PayItemMonth.Month, 1)
                    .AddMonths(1).AddDays(-1)),
        };
        // The options request uses the saved employee label as its query, plus the saved employee
        // id and both service dates as yyyy-MM-dd. Through is never null here because its Date was
        // just set.
        var options = await api.PayItemOptionsAsync(period, saved?.Employee ?? "",
            saved?.EmployeeId, through.Date!.Value.ToString("yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture),
            connectionLifetime.Token, from.Date is { } serviceFrom
                ? serviceFrom.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                : null);
        // The options reply is discarded if the session changed during the request.
        if (owner != SessionOwner) return;
        // The training code is the pay item whose commission is booked from confirmed receipts.
        var trainingCode = options.Codes.FirstOrDefault(c => c.CommissionBasis == "confirmed_receipts")?.Code ?? "";

        // The employee is preselected by comparing each option's label with the saved row's
        // employee text.
        var employee = new ComboBox
        {
            Header = "Employee",
            ItemsSource = options.People,
            SelectedItem = options.People.FirstOrDefault(p => p.Label == Detail(saved, "employee", "")),
        };
        // The pay item is preselected by matching its code against the saved row's pay code.
        var code = new ComboBox
        {
            Header = "Pay item",
            ItemsSource = options.Codes,
            SelectedItem = options.Codes.FirstOrDefault(c => c.Code == Detail(saved, "pay_code", "")),
        };
        // The type list stays empty until a pay item is chosen, because its entries come from that
        // pay item's kinds.
        var kind = new ComboBox { Header = "Type" };
        var amount = new TextBox { Header = "Amount · ZMW" };
        var qualifying = new TextBox { Header = "Reconciled qualifying sales · ZMW" };
        var monthly = new TextBox { Header = "Agreed monthly difference · ZMW" };
        var position = new ComboBox
        {
            Header = "Acting position",
            ItemsSource = options.Positions,
        };
        var separation = new ComboBox
        {
            Header = "Confirmed separation",
            ItemsSource = options.Separations ?? Array.Empty<PayItemSeparation>(),
        };
        var leaveAccount = new ComboBox
        {
            Header = "Leave account",
            ItemsSource = options.LeaveAccounts ?? Array.Empty<LeaveChoice>(),
        };
        var leaveUnits = new TextBox { Header = "Payable leave · days" };
        var sourceUpdating = false;
        // The separation and leave account are restored by the ids stored in the saved input's
        // employment_case_id and leave_account_id.
        separation.SelectedItem = (options.Separations ?? Array.Empty<PayItemSeparation>())
            .FirstOrDefault(s => s.Id == DetailNumber(saved, "employment_case_id"));
        leaveAccount.SelectedItem = (options.LeaveAccounts ?? Array.Empty<LeaveChoice>())
            .FirstOrDefault(a => a.Id == DetailNumber(saved, "leave_account_id"));
        // Leave is stored in thousandths of a day, so 2500 becomes "2.5"; the 0.### format drops
        // trailing zeros.
        if (DetailNumber(saved, "leave_units_milli") is { } units)
            leaveUnits.Text = (units / 1000m).ToString("0.###",
                System.Globalization.CultureInfo.InvariantCulture);
        var reference = new TextBox
        {
            Header = "Agreement / source reference",
            Text = Detail(saved, "reference", ""),
            MaxLength = 191,
        };
        var feedback = UI.Muted("");
        // These are the ids of the chosen customer receipts. The receipt loader shares this set,
        // and it is sent as payment_ids when the item is reviewed.
        var selected = new HashSet<long>();
        // Saved amounts arrive in minor units and are shown as decimal text.
        if (initial is { } savedInput)
        {
            // Each stored minor amount is divided by 100, so 12345 shows as "123.45".
            foreach (var (field, box) in new[] {
                ("amount_minor", amount), ("qualifying_minor", qualifying),
                ("monthly_minor", monthly) })
                if (savedInput.TryGetProperty(field, out var minor) && minor.ValueKind == JsonValueKind.Number && minor.TryGetInt64(out var minorUnits))
                    box.Text = (minorUnits / 100m).ToString("0.00",
                        System.Globalization.CultureInfo.InvariantCulture);
            // Receipt ids from a saved draft are restored into the shared selection before the
            // receipt list is first loaded.
            if (savedInput.TryGetProperty("payment_ids", out var paymentIds) &&
                paymentIds.ValueKind == JsonValueKind.Array)
                selected.UnionWith(paymentIds.EnumerateArray().Select(id => id.GetInt64()));
            // The acting position is restored only when the stored id is an integer that matches
            // one of the offered positions.
            if (savedInput.TryGetProperty("acting_position_id", out var storedPosition) &&
                storedPosition.ValueKind == JsonValueKind.Number && storedPosition.TryGetInt64(out var positionId))
                position.SelectedItem = options.Positions.FirstOrDefault(p => p.Id == positionId);
        }
        // The overtime editor starts from the stored input and the service start date. Its Read
        // and Requests results become time_segments and overtime_request_ids in the review input.
        var clock = new OvertimeEntry(initial, from.Date!.Value,
            options.OvertimeRequests ?? Array.Empty<OvertimeRequestChoice>(),
            options.AttendanceChoices ?? Array.Empty<AttendanceOvertimeChoice>());
        clock.View.Children.Add(UI.Action("Work-time help", ShowOvertimeHelp));
        // The count starts from the receipts restored above; later counts are set by the loader or
        // reset to zero when the code changes.
        var receiptCount = UI.Muted($"{selected.Count} selected");
        var receiptSearch = new TextBox { PlaceholderText = "Find receipt or invoice" };
        var receiptList = new ListView { Height = 220, SelectionMode = ListViewSelectionMode.None };
        var receiptPages = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var receiptBody = UI.Stack(receiptSearch, receiptCount, receiptList, receiptPages);
        var receipts = new Expander
        {
            Header = "Customer receipts", Content = receiptBody,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        var receiptPage = 1;
        var receiptEpoch = 0;
        // Each training-code load takes a new definitionEpoch value as its guard. After each
        // await, a load whose guard no longer equals the counter returns. For example, two quick
        // code changes take guards 1 and 2, and the reply for guard 1 is ignored.
        var definitionEpoch = 0;
        // The session owner an amount was filled for, the code a separation moved to, and a count
        // of employee and date changes.
        string? autofillOwner = null;
        string? separationCode = null;
        var serviceChanges = 0;
        // Receipts are paged by the pay-item editor's loader for the service dates and search.
        var receiptLoader = new PayItemEditor { window = this, owner = owner, from = from, through = through, feedback = feedback, receiptSearch = receiptSearch, receiptList = receiptList, selected = selected, receiptCount = receiptCount, receiptPages = receiptPages, receiptPage = receiptPage };
        Task LoadReceiptsPage() => receiptLoader.LoadReceipts();
        // Shows only the inputs the chosen code and type need, as the pay-item editor does;
        // the receipts follow the training code.
        void UpdateInputs()
        {
            // The amount condition groups as (allowance with a voluntary_manual amount) or the
            // training code, so the training code shows the amount box for every type.
            var payItem = code.SelectedItem as PayItemCode;
            var chosen = (kind.SelectedItem as PayItemKind)?.Key;
            amount.Visibility = chosen == "allowance" && payItem?.AmountMode == "voluntary_manual" || payItem?.Code == trainingCode ? Visibility.Visible : Visibility.Collapsed;
            qualifying.Visibility = chosen == "commission" && payItem?.CommissionBasis == "reconciled_sales" ? Visibility.Visible : Visibility.Collapsed;
            monthly.Visibility = chosen == "acting" && payItem?.ActingBasis == "agreed_monthly_difference" ? Visibility.Visible : Visibility.Collapsed;
            position.Visibility = chosen == "acting" ? Visibility.Visible : Visibility.Collapsed;
            clock.View.Visibility = chosen == "overtime" ? Visibility.Visible : Visibility.Collapsed;
            // Whether a type counts as terminal is decided by PayItemKind.Terminal; a missing type
            // is checked as an empty key.
            separation.Visibility = PayItemKind.Terminal(chosen ?? "") ? Visibility.Visible : Visibility.Collapsed;
            // The chained assignment shows or hides the leave account and the leave days together.
            leaveAccount.Visibility = leaveUnits.Visibility = chosen == "leave_payout" ? Visibility.Visible : Visibility.Collapsed;
        }
        // Receipts load when the expander opens and again when Enter is pressed in its search box.
        receipts.Expanding += (_, _) => _ = LoadReceiptsPage();
        receiptSearch.KeyDown += (_, e) =>
        {
            if (e.Key != global::Windows.System.VirtualKey.Enter) return;
            _ = LoadReceiptsPage();
        };
        // Rebuilds the type list for the chosen pay item, preferring the saved type, then
        // "payment", then the first entry. For the training code it then looks up the latest
        // training occurrence and the previous month's first receipt page, and selects receipts
        // and an amount from them.
        async Task DefinitionChanged()
        {
            if (code.SelectedItem is not PayItemCode definition) return;
            kind.ItemsSource = definition.Kinds.Select(k => new PayItemKind(k)).ToArray();
            kind.SelectedItem = (kind.ItemsSource as IEnumerable<PayItemKind>)
                ?.FirstOrDefault(k => k.Key == Detail(saved, "kind", "payment"));
            // When the pay item offers neither the saved type nor "payment", the first type is
            // chosen.
            if (kind.SelectedIndex < 0) kind.SelectedIndex = 0;
            receipts.Visibility = definition.Code == trainingCode
                ? Visibility.Visible : Visibility.Collapsed;
            // Leaving the training code drops the receipt selection and bumps receiptEpoch before
            // the inputs are updated.
            if (definition.Code != trainingCode)
            {
                selected.Clear();
                receiptCount.Text = "0 selected";
                receiptEpoch++;
            }
            UpdateInputs();
            if (definition.Code == trainingCode)
            {
                // The training code starts from an empty selection so the occurrence below decides
                // which receipts are chosen.
                selected.Clear();
                var definitionGuard = ++definitionEpoch;
                var occurrence = await api.LatestTrainingOccurrenceAsync(
                    connectionLifetime.Token);
                if (owner != SessionOwner || definitionGuard != definitionEpoch) return;
                if (occurrence is not null)
                {
                    // The receipt page covers the month before the pay month, from its first day
                    // up to the first day of the pay month, which is exclusive.
                    var prior = PayItemMonth.AddMonths(-1);
                    var period = occurrence.Period ?? prior.ToString("yyyy-MM",
                        System.Globalization.CultureInfo.InvariantCulture);
                    var pageFrom = new DateTime(prior.Year, prior.Month, 1);
                    var pageUntil = pageFrom.AddMonths(1);
                    // Only the first page is requested, with an empty search. The wait ends early
                    // if the connection lifetime is cancelled, or after fifteen seconds.
                    var view = await api
                        .PayItemReceiptsAsync(pageFrom.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), pageUntil.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), "", 1, connectionLifetime.Token)
                        .WaitAsync(connectionLifetime.Token)
                        .WaitAsync(TimeSpan.FromSeconds(15), connectionLifetime.Token);
                    if (owner != SessionOwner || definitionGuard != definitionEpoch) return;
                    // A month without receipts leaves the kind, dates, receipts and amounts untouched.
                    if (view.Total != 0)
                    {
                        // If the pay item offers neither the adjustment nor the payment type that
                        // the occurrence calls for, the proposal stops here.
                        if (!((kind.ItemsSource as IEnumerable<PayItemKind>)?
                                .Any(k => k.Key == (occurrence.Kind == "adjustment"
                                    ? "adjustment" : "payment")) ?? false)) return;
                        kind.SelectedItem = (kind.ItemsSource as IEnumerable<PayItemKind>)
                            ?.First(k => k.Key == (occurrence.Kind == "adjustment"
                                ? "adjustment" : "payment"));
                        // The service dates move to the previous month; through is the day before
                        // the exclusive end, for example day 31 of a 31-day month.
                        from.Date = new DateTimeOffset(pageFrom);
                        through.Date = new DateTimeOffset(pageUntil.AddDays(-1));
                        // An adjustment deselects the receipts on this page, selects the
                        // occurrence's evidence and copies its applied qualifying and monthly
                        // texts.
                        if (occurrence.Kind == "adjustment")
                        {
                            foreach (var receipt in view.Receipts)
                                selected.Remove(receipt.Id);
                            foreach (var receipt in occurrence.Evidence)
                                selected.Add(receipt.Id);
                            qualifying.Text = occurrence.AppliedQualifying;
                            monthly.Text = occurrence.AppliedMonthly;
                        }
                        else
                        {
                            // A payment clears the monthly difference and the feedback, then adds
                            // every receipt on the page to the selection.
                            monthly.Text = "";
                            feedback.Text = "";
                            selected.UnionWith(view.Receipts.Select(r => r.Id));
                            // An amount already typed is never replaced by the proposal.
                            var fresh = (view.Receipts.Sum(r => r.AmountMinor) / 100m).ToString(
                                "0.00", System.Globalization.CultureInfo.InvariantCulture);
                            var existing = amount.Text;
                            bool CourseActive() => definitionGuard == definitionEpoch &&
                                code.SelectedItem is PayItemCode active && active.Code == trainingCode;
                            // An amount is proposed only when the box is blank, the sum is
                            // positive, and this load is still current for the training code.
                            if (string.IsNullOrWhiteSpace(amount.Text) &&
                                PayItemMath.AmountOf(fresh) is { } proposed &&
                                CourseActive())
                            {
                                if (owner != SessionOwner) return;
                                // The box is rechecked just before writing. Both texts must be
                                // blank or positive for the proposal to be written.
                                if (PayItemMath.ValidCourse(existing) &&
                                    PayItemMath.ValidCourse(fresh) &&
                                    string.IsNullOrWhiteSpace(amount.Text))
                                {
                                    autofillOwner = owner;
                                    amount.Text = proposed;
                                    // The note uses "receipt" for one receipt and "receipts" for
                                    // any other count, and shows the proposed sum after K.
                                    feedback.Text = $"Proposed from {view.Receipts.Count} " +
                                        "new receipt" +
                                        (view.Receipts.Count == 1 ? "" : "s") +
                                        ": K" + fresh +
                                        " — replace it with agreed amounts if part of this service " +
                                        "was free or billed separately.";
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                selected.Clear();
                receiptCount.Text = "0 selected";
                receiptEpoch++;
            }
        }
        // Fills empty service dates from the separation's service start and last working date, and
        // an empty reference from its name and id. It then switches to the first pay item that
        // offers a terminal type and reruns DefinitionChanged.
        async Task SeparationChanged()
        {
            sourceUpdating = false;
            if (separation.SelectedItem is not PayItemSeparation sep) return;
            if (from.Date is null)
                from.Date = DateTimeOffset.Parse(sep.ServiceFrom!, System.Globalization.CultureInfo.InvariantCulture);
            if (through.Date is null)
                through.Date = DateTimeOffset.Parse(sep.LastWorkingDate!, System.Globalization.CultureInfo.InvariantCulture);
            // The reference is cut to 191 characters, the same limit as the text box's MaxLength.
            if (string.IsNullOrWhiteSpace(reference.Text))
                reference.Text = $"{sep.Name} · {sep.Id}".Length <= 191
                    ? $"{sep.Name} · {sep.Id}"
                    : $"{sep.Name} · {sep.Id}"[..191];
            var definitions = code.ItemsSource as IEnumerable<PayItemCode>;
            // The switch happens only when such a pay item exists and differs from the one already
            // selected; with no pay item selected nothing is switched.
            if (definitions?.FirstOrDefault(c => c.Kinds?.Any(PayItemKind.Terminal) == true) is { } target
                && code.SelectedItem is PayItemCode current && current.Code != target.Code)
            {
                separationCode = target.Code;
                kind.ItemsSource = target.Kinds.Select(k => new PayItemKind(k)).ToArray();
                kind.SelectedIndex = 0;
                code.SelectedItem = current;
                code.SelectedItem = target;
                await DefinitionChanged();
            }
        }
        // The initial SelectedItem values were assigned before these handlers were attached, so
        // the initial code choice does not start a receipt load.
        code.SelectionChanged += (_, _) => _ = DefinitionChanged();
        kind.SelectionChanged += (_, _) => UpdateInputs();
        // The initial type list is built directly, with the same preference order that
        // DefinitionChanged uses.
        if (code.SelectedItem is PayItemCode initialCode)
        {
            kind.ItemsSource = initialCode.Kinds.Select(k => new PayItemKind(k)).ToArray();
            kind.SelectedItem = (kind.ItemsSource as IEnumerable<PayItemKind>)
                ?.FirstOrDefault(k => k.Key == Detail(saved, "kind", "payment"));
            if (kind.SelectedIndex < 0) kind.SelectedIndex = 0;
        }
        UpdateInputs();
        // Separation, employee and date handlers are attached after the initial values are set, so
        // prefilling does not fire them.
        separation.SelectionChanged += (_, _) => _ = SeparationChanged();
        // Changing the employee or either service date bumps receiptEpoch and reruns
        // DefinitionChanged, so the training receipts and proposal are recomputed.
        employee.SelectionChanged += (_, _) => { serviceChanges++; receiptEpoch++; _ = DefinitionChanged(); };
        through.DateChanged += (_, _) => { serviceChanges++; receiptEpoch++; _ = DefinitionChanged(); };
        from.DateChanged += (_, _) => { serviceChanges++; receiptEpoch++; _ = DefinitionChanged(); };
        // Looks employees up for the pay month and service dates; a reply for an older session
        // owner is dropped.
        async Task FindPeople(string query)
        {
            try
            {
                // The search reuses the options request, with the typed query as the employee text
                // and no employee id.
                var found = await api.PayItemOptionsAsync(period, query, null, through.Date?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? "", connectionLifetime.Token, from.Date?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                // Only the first 15 matches are offered in the employee list.
                if (owner == SessionOwner) employee.ItemsSource = found.People.Take(15).ToArray();
            }
            catch (Exception error) when (error is not OutOfMemoryException) { feedback.Text = Friendly(error); }
        }
        // Each query starts a lookup without awaiting it; failures appear in the feedback text.
        var search = Search("Find an employee", query =>
            _ = FindPeople(query));

        // The primary button sets input and review. They are read after the dialog closes, and
        // both stay null when it is cancelled.
        Dictionary<string, object?>? input = null;
        PayItemReview? review = null;
        // The reviewed pay-item and cash amounts in minor units; none until a review has run.
        (long Minor, long Cash)? reviewAmounts = null;
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = saved is null ? "Add pay item" : "Edit pay-item draft",
            Content = new ScrollViewer { Content = UI.Stack(
                search, employee, code, kind, separation,
                from, through, leaveAccount, leaveUnits, amount, qualifying, receipts,
                position, monthly, clock.View, reference, feedback) },
            PrimaryButtonText = "Review amount",
            CloseButtonText = "Cancel",
        };
        // Review normalises the amount text. Unparsable text falls back to the reviewed minor
        // amount, then to zero. The dialog then stays open while the input is reviewed; it closes
        // once the review returns, and a failed review shows its reason instead.
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // For example, "12.5" becomes "12.50", and unparsable text before any review becomes
            // "0.00".
            amount.Text = FormatMinor(
            MinorOf(amount.Text) ?? reviewAmounts?.Minor ?? 0);
            // Cancelling the click keeps the dialog open, and the deferral holds it until the
            // review finishes; only a successful review for the same session hides it.
            args.Cancel = true;
            var deferral = args.GetDeferral();
            try
            {
                // A missing employee, type or pay item throws an ArgumentException whose message
                // is shown as is. Money is converted at two decimals and leave at three, and
                // hidden amount boxes are sent as null. Receipt ids are sorted ascending.
                input = new Dictionary<string, object?>
                {
                    ["employee_id"] = (employee.SelectedItem as LeaveChoice ?? throw new ArgumentException("Choose an employee.")).Id,
                    ["pack_version_id"] = options.ActivePackId,
                    ["pay_period"] = period,
                    ["effective_on"] = through.Date?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    ["service_from"] = from.Date?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    ["service_until"] = through.Date?.AddDays(1).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    ["kind"] = (kind.SelectedItem as PayItemKind)?.Key ?? throw new ArgumentException("Choose a pay-item type."),
                    ["code"] = (code.SelectedItem as PayItemCode ?? throw new ArgumentException("Choose a pay item.")).Code,
                    ["reference"] = reference.Text.Trim(),
                    ["for_approval"] = canApprove,
                    ["amount_minor"] = amount.Visibility == Visibility.Visible ? PolicyTermValues.Number(amount.Text, 2) : null,
                    ["qualifying_minor"] = qualifying.Visibility == Visibility.Visible ? PolicyTermValues.Number(qualifying.Text, 2) : null,
                    ["monthly_minor"] = monthly.Visibility == Visibility.Visible ? PolicyTermValues.Number(monthly.Text, 2) : null,
                    ["acting_position_id"] = (position.SelectedItem as LeaveChoice)?.Id,
                    ["payment_ids"] = selected.Order().ToArray(),
                    ["time_segments"] = clock.View.Visibility == Visibility.Visible ? clock.Read() : null,
                    ["overtime_request_ids"] = kind.SelectedItem is PayItemKind { Key: "overtime" } ? clock.Requests() : Array.Empty<long>(),
                    ["employment_case_id"] = (separation.SelectedItem as PayItemSeparation)?.Id,
                    ["leave_account_id"] = (leaveAccount.SelectedItem as LeaveChoice)?.Id,
                    ["leave_units_milli"] = leaveUnits.Visibility == Visibility.Visible ? PolicyTermValues.Number(leaveUnits.Text, 3) : null,
                };
                // The review result is kept for the confirmation step that follows.
                review = await api.ReviewPayItemAsync(input, connectionLifetime.Token);
                if (owner == SessionOwner) dialog.Hide();
            }
            catch (Exception error) when (error is not OutOfMemoryException) { feedback.Text = error is ArgumentException ? error.Message : Friendly(error); }
            finally { deferral.Complete(); }
        };
        await UI.ShowThemedAsync(dialog);
        // Cancelling, a changed session or a failed review ends the method here.
        if (owner != SessionOwner || input is null || review is null) return;
        // The review request becomes a save request: for_approval is removed, and the action and
        // the review's revision are added. An edit also carries the saved row's event id and
        // revision.
        input.Remove("for_approval");
        input["action"] = "save";
        input["review_revision"] = review.ReviewRevision;
        if (saved is not null) { input["event_id"] = saved.Id; input["revision"] = saved.Revision; }
        // The confirmation is labelled with the selected employee's text, or "Employee" when none
        // is selected.
        await PayItemConfirmation(review, employee.SelectedItem?.ToString() ?? "Employee",
            input, true, canApprove);
    }
}

/// <summary>
/// Amount texts of the pay-item copy: two-decimal text and the minor units it stands for.
/// </summary>
static class PayItemMath
{
    /// <summary>The text as minor units, or null when it is not an amount with at most two decimals.</summary>
    internal static long? MinorOf(string text)
    {
        // Only argument and overflow errors are turned into null; any other exception from the
        // parser is passed on.
        try { return PolicyTermValues.Number(text, 2); }
        catch (Exception invalid) when (invalid is ArgumentException or OverflowException) { return null; }
    }

    /// <summary>
    /// Minor units are shown with two invariant decimals, so 1250 becomes "12.50" and -5 becomes
    /// "-0.05".
    /// </summary>
    internal static string FormatMinor(long minor) => (minor / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The text as a positive two-decimal amount, or null when it is not one.</summary>
    internal static string? AmountOf(string text) => MinorOf(text) is > 0 and var minor ? FormatMinor(minor) : null;

    /// <summary>A course amount is either still blank or a positive amount.</summary>
    internal static bool ValidCourse(string text) => string.IsNullOrWhiteSpace(text) || AmountOf(text) is not null;
}
