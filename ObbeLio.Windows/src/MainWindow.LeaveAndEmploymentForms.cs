/*
 * Holds the state and event handlers for the employment and leave dialogs that MainWindow opens.
 * Forms that carry an owner compare it with window.SessionOwner before sending and again before
 * applying a server reply, so a result that arrives after the company has changed is not shown.
 * The review handlers cancel the dialog's automatic close and hold a deferral while the API call
 * runs. They hide the dialog themselves only on success, and a failure is shown as text in the
 * feedback block. Built inputs and reviews stay on the form so that later payload methods can read
 * them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ObbeLio.Core;

namespace ObbeLio.Windows;

public sealed partial class MainWindow : Window
{
    sealed partial class EmploymentDecisionScope
    {
        /// <summary>
        /// Passes a decision button click to the window, with the scope's employment data and
        /// chosen action.
        /// </summary>
        internal void OnDecision(object sender, RoutedEventArgs e) { employment.window.EmploymentDecision(employment.data, action); }
    }

    /// <summary>
    /// Holds the state of an employment action dialog. IsCurrent is true only while the owner
    /// captured for the dialog still equals the window's session owner.
    /// </summary>
    sealed class EmploymentActionForm
    {
        public ContentDialog dialog;
        public string owner;
        public MainWindow window;
        public string key;
        public System.Func<object> payload;
        public ObbeLio.Core.ObbeLioApi client;
        public bool changed;
        public TextBlock feedback;
        public System.Func<bool> currentCheck;
        internal bool IsCurrent() { return owner == window.SessionOwner; }
    }

    /// <summary>
    /// Collects the employment review choices. OnReviewClick turns them into the input dictionary
    /// and stores the server's review, which ReviewInput and the review field then expose.
    /// </summary>
    sealed class EmploymentReviewForm
    {
        public StackPanel notice;
        public ComboBox kind;
        public MainWindow window;
        public string owner;
        public TextBlock feedback;
        public ContentDialog dialog;
        public ComboBox employee;
        public ComboBox manager;
        public ComboBox pack;
        public CalendarDatePicker on;
        public CalendarDatePicker given;
        public CalendarDatePicker last;
        public ComboBox separation;
        public CheckBox waiver;
        public CheckBox pay;
        public TextBox reason;
        public Dictionary<string, object> input;
        public EmploymentReview review;
        /// <summary>
        /// Index 1 of kind maps to record_notice in OnReviewClick, so the notice section is visible
        /// only for that choice.
        /// </summary>
        internal void OnKindChanged(object sender, SelectionChangedEventArgs e) { notice.Visibility = kind.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed; }
        /// <summary>
        /// Each picker gets its own search object bound to its target box, so the results of one
        /// query fill only that combo box.
        /// </summary>
        internal UIElement PersonPicker(string placeholder, ComboBox target) { return MainWindow.Search(placeholder, new EmploymentPersonSearch { form = this, target = target }.Find); }
        internal async void OnReviewClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // Setting Cancel stops the button from closing the dialog. It closes only through the
            // Hide call after a successful review, and the deferral makes the dialog wait for the
            // async work.
            args.Cancel = true;
            var deferral = args.GetDeferral();
            dialog.IsPrimaryButtonEnabled = false;
            // Disabling the scrolled content as well as the button blocks edits and a second click
            // while the request is running.
            if (dialog.Content is ScrollViewer view) view.IsEnabled = false;
            try
            {
                if (owner != window.SessionOwner) throw new InvalidOperationException("Your company changed. Reopen this form.");
                // A missing selection throws ArgumentException inside the initializer. The checks
                // run in the order employee, manager, pack, so only the first missing one is
                // reported. Kind 0 gives start_probation, kind 1 gives record_notice, and any
                // other index gives record_retirement. Unset dates become null, and set dates are
                // written as year-month-day in the invariant culture. The separation index picks
                // from the six listed kinds in that order.
                input = new()
                {
                    ["action"] = kind.SelectedIndex switch { 0 => "start_probation", 1 => "record_notice", _ => "record_retirement" },
                    ["employee_id"] = (employee.SelectedItem as LeaveChoice ?? throw new ArgumentException("Choose an employee.")).Id,
                    ["manager_id"] = (manager.SelectedItem as LeaveChoice ?? throw new ArgumentException("Choose a review manager.")).Id,
                    ["pack_version_id"] = (pack.SelectedItem as LeaveChoice ?? throw new ArgumentException("Choose a reviewed pack.")).Id,
                    ["on"] = on.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    ["given_on"] = given.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    ["last_day"] = last.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    ["separation_kind"] = new[] { "resignation", "termination", "redundancy", "retirement", "contract_end", "death" }[separation.SelectedIndex],
                    ["notice_waived"] = waiver.IsChecked ?? false,
                    ["notice_pay_due"] = pay.IsChecked ?? false,
                    ["reason"] = reason.Text.Trim(),
                };
                // The dictionary is stored before the call, so ReviewInput returns what was sent
                // even when the call fails.
                review = await window.api.ReviewEmploymentAsync(input, window.connectionLifetime.Token);
                // The owner is checked again after the await. If the company changed in the
                // meantime, the dialog stays open although the review has already been stored.
                if (owner == window.SessionOwner) dialog.Hide();
            }
            catch (Exception error) when (error is not OutOfMemoryException) { feedback.Text = error is ArgumentException or InvalidOperationException ? error.Message : MainWindow.Friendly(error); }
            finally { dialog.IsPrimaryButtonEnabled = true; if (dialog.Content is ScrollViewer restored) restored.IsEnabled = true; deferral.Complete(); }
        }
        /// <summary>
        /// Returns the dictionary from the latest review attempt, or null if no attempt has been
        /// made.
        /// </summary>
        internal object ReviewInput() { return input; }
    }

    sealed class EmploymentPersonSearch
    {
        public ComboBox target;
        public EmploymentReviewForm form;
        /// <summary>
        /// After the await, and only if the form's owner is still current, replaces the target's
        /// items with the matching people and clears its selection. Errors go to the form's
        /// feedback through Friendly.
        /// </summary>
        internal async void Find(string query) { try { var options = await form.window.api.EmploymentOptionsAsync(query, form.window.connectionLifetime.Token); if (form.owner == form.window.SessionOwner) { target.ItemsSource = options.People; target.SelectedIndex = -1; } } catch (Exception error) { form.feedback.Text = MainWindow.Friendly(error); } }
    }

    /// <summary>
    /// Holds the state of a leave action dialog, with the same owner check as EmploymentActionForm.
    /// </summary>
    sealed class LeaveActionForm
    {
        public string owner;
        public MainWindow window;
        public string pendingKey;
        public System.Func<object> payload;
        public ContentDialog dialog;
        public bool planning;
        public ObbeLio.Core.ObbeLioApi client;
        public bool request;
        public bool changed;
        public TextBlock feedback;
        public System.Func<bool> currentCheck;
        internal bool IsCurrent() { return owner == window.SessionOwner; }
    }

    sealed class LeaveYearEndForm
    {
        public ContentDialog dialog;
        public string owner;
        public MainWindow window;
        public CalendarDatePicker on;
        public LeaveAccountDetail data;
        public LeaveYearEndReview review;
        public TextBlock feedback;
        public CheckBox check;
        public TextBox reason;
        /// <summary>
        /// Follows the same flow as the employment review: the dialog stays open until a review
        /// arrives for the current owner.
        /// </summary>
        internal async void OnReviewClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            args.Cancel = true;
            var deferral = args.GetDeferral();
            dialog.IsPrimaryButtonEnabled = false;
            try
            {
                // A company change and a missing date both lead to an ArgumentException, each with
                // its own message.
                if (owner != window.SessionOwner || on.Date == null) throw new ArgumentException(owner != window.SessionOwner ? "Your company changed. Reopen this form." : "Choose the leave-year start date.");
                // on.Date is not null here, because a null date was rejected just above.
                review = await window.api.LeaveYearEndAsync(data.Id, ((DateTimeOffset)on.Date).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), window.connectionLifetime.Token);
                if (owner == window.SessionOwner) dialog.Hide();
            }
            catch (Exception error) when (error is not OutOfMemoryException) { feedback.Text = error is ArgumentException ? error.Message : MainWindow.Friendly(error); }
            finally { dialog.IsPrimaryButtonEnabled = true; deferral.Complete(); }
        }
        /// <summary>
        /// Reads review, so it relies on OnReviewClick having stored one, and the revisions from
        /// that review are sent back with the request. An unchecked or indeterminate check box
        /// gives forfeit_carryover false.
        /// </summary>
        internal object Payload() { return new { kind = "year_end", data.Id, db_revision = review.Revision, on = review.On, review_revision = review.ReviewRevision, forfeit_carryover = check.IsChecked == true, reason = reason.Text.Trim() }; }
    }

    sealed class LeaveOpeningForm
    {
        public ComboBox pack;
        public CalendarDatePicker on;
        public ComboBox policy;
        public MainWindow window;
        public string owner;
        public TextBlock feedback;
        public ComboBox employee;
        public ComboBox type;
        public TextBox amount;
        public TextBox reason;
        /// <summary>
        /// Fetches the policies that apply to the chosen pack and date. A missing pack or date
        /// throws inside the try, so its message goes through Friendly like any other error.
        /// </summary>
        internal async void LoadPolicies()
        {
            try
            {
                if (pack.SelectedItem is not LeaveChoice version || on.Date == null) throw new ArgumentException("Choose the pack and date.");
                // The old list is cleared before the server call, so a policy loaded for an earlier
                // pack or date cannot stay selected while the new list is loading.
                policy.ItemsSource = null;
                var choices = await window.api.LeavePoliciesAsync(version.Id, ((DateTimeOffset)on.Date).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), window.connectionLifetime.Token);
                // Like the other forms, the result is applied only while the company that opened
                // the form is still current. When exactly one policy qualifies it is selected
                // automatically; otherwise the user chooses, and an empty list is said so.
                if (owner != window.SessionOwner) return;
                policy.ItemsSource = choices.Policies;
                policy.SelectedIndex = choices.Policies.Count == 1 ? 0 : -1;
                feedback.Text = choices.Policies.Count == 0 ? "No leave policy applies to this pack and date." : "";
            }
            catch (Exception error) when (error is not OutOfMemoryException) { feedback.Text = MainWindow.Friendly(error); }
        }
        /// <summary>
        /// Checks the selections in the order employee, type, pack, policy, and the first missing
        /// one throws. The employee must be a LeavePerson, while type and pack must be LeaveChoice
        /// items.
        /// </summary>
        internal object Payload() { return new { kind = "open", employee_id = (employee.SelectedItem as LeavePerson ?? throw new ArgumentException("Choose an employee.")).Id, type_id = (type.SelectedItem as LeaveChoice ?? throw new ArgumentException("Choose a leave type.")).Id, pack_id = (pack.SelectedItem as LeaveChoice ?? throw new ArgumentException("Choose a pack.")).Id, policy_key = (policy.SelectedItem as LeavePolicyChoice)?.Key ?? throw new ArgumentException("Choose a policy."), on = on.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), amount = PolicyTermValues.Number(amount.Text, 3), reason = reason.Text.Trim() }; }
    }


    sealed class LeavePlanActions
    {
        public ContentDialog dialog;
        public MainWindow window;
        public LeavePlanRow row;
        /// <summary>
        /// Hides this dialog before opening the editor for the same row.
        /// </summary>
        internal void Edit() { dialog.Hide(); window.LeavePlanEditor(row); }
    }

    sealed class LeavePlanStatusChange
    {
        public string chosen;
        public MainWindow.LeavePlanActions plan;
        public System.Func<object> payload;
        /// <summary>
        /// The title is "Request planned leave" when chosen is submit and "Cancel leave plan"
        /// otherwise. ??= creates the payload only once and reuses it on later confirmations. The
        /// lambda reads chosen and the row when it is invoked, not when it is created.
        /// </summary>
        internal void Confirm() { plan.dialog.Hide(); plan.window.LeaveForm(chosen == "submit" ? "Request planned leave" : "Cancel leave plan", new UIElement[] { UI.Text(plan.row.Employee, 14), UI.Text(plan.row.FirstDate + " to " + plan.row.LastDate, 14) }, payload ??= () => new { target = chosen, plan_id = plan.row.Id, db_revision = plan.row.Revision }, false, true); }
    }

    sealed partial class LeavePlanEditorForm
    {
        public LeavePlanRow saved;
        public MainWindow window;
        public string owner;
        public ComboBox employee;
        public TextBlock feedback;
        public ContentDialog dialog;
        public ComboBox type;
        public CalendarDatePicker from;
        public CalendarDatePicker until;
        public ComboBox duration;
        public LeavePlanInput input;
        public TextBox reason;
        public LeavePlanReview review;
        /// <summary>
        /// These match an item against the saved plan. When saved is null, the item's Id is
        /// compared with null.
        /// </summary>
        internal bool IsSavedEmployee(LeavePerson p) { return p.Id == saved?.EmployeeId; }
        internal bool IsSavedType(LeaveChoice t) { return t.Id == saved?.Input.LeaveTypeId; }
    }
}
