/*
 * Runs the leave dialogs for planning leave, deciding on a leave request, closing a leave year,
 * and loading image bytes into a bitmap. Planning and year-end each check first with the server
 * and then pass the result to LeaveForm as a payload builder. Each async step that follows a
 * server call compares the captured SessionOwner with the current one, so a response that arrives
 * after the session changed is dropped. Server quantities arrive in thousandths of a day and are
 * divided by 1000 for display.
 */
using System.Globalization;
using System.Collections;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using ObbeLio.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Streams;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;

namespace ObbeLio.Windows;

public sealed partial class MainWindow : Window
{
    private async Task LeavePlanEditor(LeavePlanRow? saved = null)
    {
        var owner = SessionOwner;
        // The scope's predicates preselect the saved plan's employee and leave type. If nothing
        // matches, FirstOrDefault leaves that box empty.
        var scope = new LeavePlanEditorForm { saved = saved!, window = this, owner = owner };
        // An edit searches for the saved employee's name. A new plan sends an empty query.
        LeaveAccountIndex data = await api.LeaveAccountsAsync(saved?.Employee ?? "", 1, connectionLifetime.Token);

        // The lookup may finish after the session has changed, and then no dialog is shown.
        if (owner != SessionOwner)
        {
            return;
        }

        var employee = new ComboBox
        {
            Header = "Employee",
            ItemsSource = data.People,
            SelectedItem = data.People.FirstOrDefault(scope.IsSavedEmployee)
        };
        var type = new ComboBox
        {
            Header = "Leave type",
            ItemsSource = data.LeaveTypes,
            SelectedItem = data.LeaveTypes.FirstOrDefault(scope.IsSavedType)
        };
        var from = new CalendarDatePicker
        {
            Header = "From",
            Date = saved is not null ? DateTimeOffset.Parse(saved.FirstDate, CultureInfo.InvariantCulture) : DateTimeOffset.Now
        };
        var until = new CalendarDatePicker
        {
            Header = "Through",
            Date = saved is not null ? DateTimeOffset.Parse(saved.LastDate, CultureInfo.InvariantCulture) : DateTimeOffset.Now
        };
        var duration = new ComboBox
        {
            Header = "Duration",
            ItemsSource = new[] { "Full days", "First half", "Second half" },
            SelectedIndex = saved?.Input.Duration switch
            {
                "first_half" => 1,
                "second_half" => 2,
                _ => 0
            }
        };
        var reason = new TextBox
        {
            Header = "Reason",
            Text = saved?.Reason ?? "",
            MaxLength = 4000,
            AcceptsReturn = true
        };
        var feedback = UI.Muted("");
        // Each search asks the server and replaces the items source, so a selected employee who is
        // not in the new results may be cleared from the box.
        var search = Search("Find an employee", async query => { try { var found = await api.LeaveAccountsAsync(query, 1, connectionLifetime.Token); if (owner == SessionOwner) employee.ItemsSource = found.People; } catch (Exception problem) when (problem is not OutOfMemoryException) { feedback.Text = Friendly(problem); } });
        LeavePlanInput? input = null;
        LeavePlanReview? review = null;
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = "Plan leave",
            Content = new ScrollViewer { Content = UI.Stack(search, employee, type, from, until, duration, reason, feedback) },
            PrimaryButtonText = "Check availability",
            CloseButtonText = "Cancel"
        };
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // The deferral holds the dialog open while the review call runs. Completing it in
            // finally ensures that neither an error nor an early return leaves the dialog stuck.
            var deferral = args.GetDeferral();
            feedback.Text = "Checking availability…";
            // Clearing both results means that a failed or cancelled recheck cannot leave an
            // earlier review to act on after the dialog closes.
            input = null;
            review = null;
            try
            {
                if (employee.SelectedItem is not LeavePerson person || type.SelectedItem is not LeaveChoice leaveType)
                {
                    feedback.Text = "Select an employee and leave type.";
                    // Setting Cancel keeps the dialog open so the message stays visible. Without
                    // it the dialog would close with no review.
                    args.Cancel = true;
                    return;
                }
                if (from.Date is null || until.Date is null)
                {
                    feedback.Text = "Choose the first and last leave dates.";
                    args.Cancel = true;
                    return;
                }
                // An edit carries the saved plan's id and revision, so it is checked against the row
                // the user opened.
                var parsed = new LeavePlanInput(person.Id, leaveType.Id, ((DateTimeOffset)from.Date).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), ((DateTimeOffset)until.Date).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    duration.SelectedIndex switch { 1 => "first_half", 2 => "second_half", _ => "full_day" }, reason.Text.Trim(), null, saved?.Id, saved?.Revision);
                review = await api.ReviewLeavePlanAsync(parsed, connectionLifetime.Token);
                // The input is set only after the review returns, so the two values are either
                // both present or both null.
                input = parsed;
            }
            catch (Exception problem) when (problem is not OutOfMemoryException)
            {
                feedback.Text = Friendly(problem);
                // A failed check keeps the dialog open with a readable message, and input and
                // review stay null.
                args.Cancel = true;
            }
            finally
            {
                deferral.Complete();
            }
        };
        await UI.ShowThemedAsync(dialog);
        // Cancel, a failed check or a session change all end here without saving.
        if (input is null || review is null || owner != SessionOwner)
        {
            return;
        }
        // Dividing by the decimal 1000m keeps fractions. For example, 2500 units shows as 2.5
        // planned days.
        var content = UI.Stack(UI.Text(employee.SelectedItem?.ToString() ?? "Employee", 20, true), UI.Text($"{review.Requested.UnitsMilli / 1000m} planned days", 14, false));
        foreach (var issue in review.Issues)
        {
            content.Children.Add(UI.Alert(issue.Date ?? "Planning conflict", issue.Message, InfoBarSeverity.Informational));
        }
        // Rows are sorted by key with an ordinal comparison so the order does not depend on
        // culture. A null MinimumRemaining is shown as 0.
        content.Children.Add(UI.Table(["Date", "Available staff", "Away"], review.Capacity.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => new[] { p.Key, p.Value.MinimumRemaining?.ToString() ?? "0", p.Value.MaximumAway.ToString(CultureInfo.InvariantCulture) })));
        if (review.Eligible)
        {
            // The save carries the review's revision, so it applies to exactly the dates that were
            // checked.
            await LeaveForm("Save leave plan", [content, UI.Muted(input.Reason)], () => input with { ReviewRevision = review.Revision }, false, true);
            return;
        }
        // An ineligible plan only shows its conflicts, and no save is offered.
        await UI.ShowThemedAsync(new ContentDialog { XamlRoot = Root.XamlRoot, Title = "Review planning conflicts", Content = new ScrollViewer { Content = content }, CloseButtonText = "Close" });
    }

    private async Task ReviewLeaveAsync(LeaveRequestRow row)
    {
        var dialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = row.Employee, CloseButtonText = "Close" };
        var content = UI.Stack(UI.SectionTitle(row.Type), UI.Muted(row.Date), UI.Status(row.Status, InfoBarSeverity.Informational), UI.Text(row.Reason, 14, false));
        if (row.RejectReason is not null)
        {
            content.Children.Add(UI.Muted(row.RejectReason));
        }
        string? decision = null;
        // While a pending leave batch is stored under LeavePendingKey, no decision buttons are
        // added, so the dialog is read-only.
        PendingLeave? batch = await store.ReadAsync<PendingLeave>(LeavePendingKey);
        if (batch is null)
        {
            var buttons = new List<Button>();
            // Each button records the choice and hides the dialog. The follow-up form opens only
            // after ShowThemedAsync returns.
            if (row.CanApprove) { buttons.Add(UI.Action("Approve", () => { decision = "approve"; dialog.Hide(); }, true)); buttons.Add(UI.Action("Decline", () => { decision = "reject"; dialog.Hide(); }, false)); }
            if (row.CanCancel) { buttons.Add(UI.Action("Cancel leave", () => { decision = "cancel"; dialog.Hide(); }, false)); }
            if (buttons.Count > 0) { content.Children.Add(UI.Actions(buttons.ToArray())); }
        }
        dialog.Content = new ScrollViewer { Content = content };
        await UI.ShowThemedAsync(dialog);
        if (decision is null)
        {
            return;
        }
        var reason = new TextBox { Header = "Reason", MaxLength = 4000, AcceptsReturn = true };
        // The payload lambda runs when LeaveForm calls it, so it reads the reason text typed at
        // that time. An approval sends a null reason, and decline and cancel send the trimmed text
        // under their own action names.
        await LeaveForm(decision == "approve" ? "Approve leave" : decision == "reject" ? "Decline leave" : "Cancel leave", decision == "approve" ? [UI.Text($"{row.Date} · {row.Type}", 14, false)] : [reason], () => decision == "approve" ? new { action = "approve", requestId = row.Id, revision = row.Revision, reason = (string?)null } : new { action = decision, requestId = row.Id, revision = row.Revision, reason = (string?)reason.Text.Trim() }, true, false);
    }

    private async Task CloseLeaveYearAsync(LeaveAccountDetail data)
    {
        // The review dialog's state, its Review click and the closing payload live in
        // LeaveYearEndForm.
        var form = new LeaveYearEndForm { window = this, owner = SessionOwner, data = data, feedback = UI.Muted("") };
        // The new leave year's first day defaults to today.
        form.on = new CalendarDatePicker { Header = "First day of the new leave year", Date = DateTimeOffset.Now };
        form.dialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = "Review leave year", Content = UI.Stack(form.on, form.feedback), PrimaryButtonText = "Review", CloseButtonText = "Cancel" };
        form.dialog.PrimaryButtonClick += form.OnReviewClick;
        await UI.ShowThemedAsync(form.dialog);
        // The review is null when the dialog was cancelled or the Review click produced no result.
        var review = form.review;
        // A session change while the dialog was open discards the review.
        if (review is null || form.owner != SessionOwner)
        {
            return;
        }
        // The box is sent as forfeit_carryover; left clear, the close is refused whenever days
        // expire at it.
        form.check = new() { Content = "Forfeit the days that expire at close." };
        form.reason = new TextBox { Header = "Reconciliation reference", MaxLength = 4000 };
        // The close echoes the review's account revision and review revision, so it applies to
        // exactly what was reviewed.
        await LeaveForm("Close leave year", [UI.Text($"Unused: {review.BalanceUnitsMilli / 1000m} days", 14, false), UI.Text($"Carry forward: {review.CarryUnitsMilli / 1000m} days", 14, false), UI.Text($"Expires at close: {review.ForfeitedUnitsMilli / 1000m} days", 14, false), UI.Muted(review.ExpiresOn is null ? "No carry expiry." : $"Carried days expire on {review.ExpiresOn}"), form.check, form.reason], form.Payload, false, false);
    }

    /// <summary>
    /// Copies raw image bytes into an in-memory stream and hands it to the bitmap to decode.
    /// </summary>
    private static async Task SetImageSourceAsync(byte[] bytes, BitmapImage bitmap)
    {
        using var stream = new InMemoryRandomAccessStream();
        using var writer = new DataWriter(stream);
        writer.WriteBytes(bytes);
        // StoreAsync commits the written bytes to the stream. Without it the stream could still be
        // empty when the bitmap reads it.
        await writer.StoreAsync();
        // Writing leaves the position at the end, so it is rewound for the decoder to read from
        // the first byte.
        stream.Seek(0);
        await bitmap.SetSourceAsync(stream);
    }
}
