/*
 * Builds two payroll screens for the main window. CompanySetup fetches the company setup state and
 * builds the controls for one setup step. Each control is paired with a reader delegate keyed by
 * field name, and the controls and readers go to PayrollForm with the update from SetupUpdate,
 * unless the account may not edit. ComplianceCalendarWorkspace loads the calendar for
 * payrollPeriod and appends alerts, a pending-change panel, a month picker, metrics and one
 * section per deadline to ContentArea. Actions on each deadline are shown according to the
 * account's permissions.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using ObbeLio.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using global::Windows.ApplicationModel.DataTransfer;
using global::Windows.Foundation;
using global::Windows.Storage.Pickers;
using global::Windows.System;
using WinRT.Interop;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

#pragma warning disable CA1416

namespace ObbeLio.Windows
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Any step other than "organisation" or "currency" takes the last branch, so "statutory"
        /// and any unrecognised value both get the identifier fields.
        /// </summary>
        private async Task CompanySetup(string step)
        {
            // The owner is captured before the network call so that a result arriving after the
            // session changed can be dropped.
            string owner = SessionOwner;
            CompanySetupState data = await api.CompanySetupAsync(connectionLifetime.Token);
            // If another session took over while awaiting, nothing is built or shown for the stale
            // account.
            if (owner != SessionOwner) return;

            List<UIElement> fields = new();
            // Each reader is called when the form is submitted to read its control, and
            // SetupUpdate receives this map, so its keys are the field names sent for the step.
            Dictionary<string, Func<object?>> readers = new();

            if (step == "organisation")
            {
                // Each tuple is field key, visible header and MaxLength; for example phone is
                // capped at 40 characters and address at 2000.
                foreach ((string name, string label, int max) in new[]
                {
                    ("legal_name", "Company name", 191), ("trading_name", "Trading name", 191),
                    ("registration_number", "Registration number", 64), ("email", "Company email", 191),
                    ("phone", "Phone", 40), ("address", "Physical address", 2000),
                    ("payroll_contact", "Payroll contact email", 191), ("finance_contact", "Finance contact email", 191)
                })
                {
                    TextBox input = new()
                    {
                        Header = label,
                        Text = data.ProfileText(name),
                        MaxLength = max,
                        AcceptsReturn = name == "address"
                    };
                    fields.Add(input);
                    // The reader is stored under the same key used to prefill the box from
                    // ProfileText, so loaded and saved values line up per field.
                    readers[name] = TrimmedText(input);
                }
            }
            else if (step == "currency")
            {
                CheckBox confirm = new() { Content = "Use ZMW for future payroll. Saved payslips retain their original currency." };
                fields.Add(UI.Text("Current payroll currency: " + (data.PayrollCurrency ?? "Not set")));
                fields.Add(confirm);
                // The currency reader always returns "ZMW"; the only input the user gives on this
                // step is the confirmation box.
                readers["currency"] = () => "ZMW";
                readers["confirm"] = Confirmation(confirm);
            }
            else
            {
                foreach ((string name, string label) in new[]
                {
                    ("tpin", "PAYE / TPIN"), ("napsa_employer_number", "NAPSA employer number"),
                    ("nhima_employer_number", "NHIMA employer number"), ("wcfcb_number", "Workers’ compensation reference")
                })
                {
                    // The saved identifier is shown only as placeholder text, so the box itself
                    // starts empty and a typed value replaces the saved one.
                    string configured = data.Identifier(name);
                    TextBox value = new()
                    {
                        Header = label,
                        PlaceholderText = configured.Length > 0 ? "Saved: " + configured : "Not set",
                        MaxLength = 64
                    };
                    // The clear option is collapsed when no identifier is saved, leaving nothing
                    // to clear.
                    CheckBox clear = new() { Content = "Clear saved " + label, Visibility = configured.Length > 0 ? Visibility.Visible : Visibility.Collapsed };
                    fields.Add(UI.Panel(value, clear));
                    // ClearableText combines the typed value with the clear box into one reader
                    // for the field.
                    readers[name] = ClearableText(value, clear);
                }
            }

            // Editing needs both the server's CanManage flag and the session's
            // payroll.settings.write capability; a null session fails because the comparison with
            // true is false.
            if (!data.CanManage || session?.Capabilities.Contains("payroll.settings.write") != true)
            {
                await UI.ShowThemedAsync(new ContentDialog
                {
                    XamlRoot = Root.XamlRoot,
                    Title = "Company setup",
                    Content = UI.Text("Your current account cannot edit company setup."),
                    CloseButtonText = "Close"
                });
                return;
            }

            fields.Add(UI.Action("Company setup help", () => ProductHelp("payroll-health")));
            // The title is "Company statutory details" for "statutory", "Payroll currency" for
            // "currency", and "Company details" for every other step.
            await PayrollForm(step == "statutory" ? "Company statutory details"
                : step == "currency" ? "Payroll currency" : "Company details",
                "Save details", fields.ToArray(), "company-setup", SetupUpdate(data, step, readers));
        }

        /// <summary>
        /// ThrowIfCancellationRequested after each await stops the method before it adds controls
        /// to ContentArea once the token is cancelled.
        /// </summary>
        private async Task ComplianceCalendarWorkspace(CancellationToken ct)
        {
            ComplianceCalendar data = await api.ComplianceCalendarAsync(payrollPeriod, ct);
            ct.ThrowIfCancellationRequested();
            // Any pending payroll message is shown as an informational alert above the calendar.
            if (payrollMessage != "")
                ContentArea.Children.Add(UI.Alert("Payroll", payrollMessage, InfoBarSeverity.Informational));
            // A PayrollPending record stored under PayrollPendingKey gets a panel whose actions
            // call ResolvePayrollPending with false to check the result or true to stop it.
            PayrollPending? pending = await store.ReadAsync<PayrollPending>(PayrollPendingKey);
            ct.ThrowIfCancellationRequested();
            if (pending is not null)
                ContentArea.Children.Add(UI.Panel(
                    UI.Text("Check the previous change", 17, true),
                    UI.Action("Check result", () => _ = ResolvePayrollPending(pending, false)),
                    UI.Action("Stop if not completed", () => _ = ResolvePayrollPending(pending, true))));

            // Period is parsed as year-month with "-01" appended, giving the first day of that
            // month; ParseExact throws if Period has any other shape.
            CalendarDatePicker month = new()
            {
                Header = "Obligation month",
                Date = new DateTimeOffset(DateTime.ParseExact(data.Period + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture))
            };
            // Picking another month reloads the calendar for that month, formatted back to "yyyy-MM".
            WirePayrollMonth(month);
            // Bottom alignment lines the button up with the picker's input rather than its header
            // in the adaptive row.
            Button reminders = UI.Action("Your compliance reminders", async () => await ComplianceReminders());
            reminders.VerticalAlignment = VerticalAlignment.Bottom;
            ContentArea.Children.Add(UI.AdaptiveColumns(210, month, reminders));
            // The three counts come straight from the server response.
            ContentArea.Children.Add(UI.MetricBand(
                UI.MetricValue("Past due dates", data.Overdue.ToString(), "Applicable deadlines"),
                UI.MetricValue("Due in 7 days", data.DueSoon.ToString(), "Applicable deadlines"),
                UI.MetricValue("Coverage to review", data.NeedsReview.ToString(), "Deadlines")));
            // An unconfigured month shows an empty state whose action opens the organisation step
            // of company setup.
            if (!data.Configured)
                ContentArea.Children.Add(UI.EmptyState("No reviewed schedule for this month",
                    "Open payroll settings to review the deadline schedule.",
                    UI.Action("Payroll settings", () => _ = CompanySetup("organisation"))));
            if (data.Items.Count > 0) ContentArea.Children.Add(UI.SectionTitle("Deadlines"));
            foreach (ComplianceDeadline item in data.Items)
            {
                // "overdue" becomes "Past deadline" and gets warning severity; other statuses only
                // have underscores turned into spaces, so a status like due_soon reads "due soon".
                string status = item.Status == "overdue" ? "Past deadline" : item.Status.Replace('_', ' ');
                Microsoft.UI.Xaml.Controls.StackPanel row = UI.Stack(
                    UI.AdaptiveColumns(210,
                        UI.Stack(UI.SectionTitle(item.Title),
                            UI.Muted(item.Agency + " · " + item.PeriodBasis.Replace('_', ' '))),
                        UI.Stack(UI.Text(item.DueOn, 15, true), UI.Status(status,
                            item.Status == "overdue"
                                ? Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning
                                : Microsoft.UI.Xaml.Controls.InfoBarSeverity.Informational))));
                if (item.CoverageEvidence is DeadlineCoverage coverage)
                    row.Children.Add(UI.Muted(coverage.Summary));

                // The detail panel is attached to the Expander before the history loop, and
                // because the loop adds to this same panel, its entries still appear under it.
                Microsoft.UI.Xaml.Controls.StackPanel detail = UI.Stack();
                foreach (DeadlineSource source in item.SourceEvidence)
                    detail.Children.Add(UI.Text(source.Title + " · " + source.Clause, 14));
                if (item.Reminders.Count > 0)
                    detail.Children.Add(UI.Muted("Reminder dates: " + string.Join(", ", item.Reminders)));
                row.Children.Add(new Microsoft.UI.Xaml.Controls.Expander
                {
                    Header = "Sources & history",
                    Content = detail,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                });
                foreach (ComplianceEvidenceEntry entry in item.History)
                {
                    // The reference comes from "reference", falls back to "original_reference",
                    // and is otherwise empty; GetString yields null for a JSON null, mapped here
                    // to empty.
                    string reference = entry.Detail.TryGetProperty("reference", out JsonElement value)
                        ? value.GetString() ?? ""
                        : entry.Detail.TryGetProperty("original_reference", out value)
                            ? value.GetString() ?? "" : "";
                    detail.Children.Add(UI.Muted(entry.CreatedAt + " · " + entry.Kind + " · " + reference));
                    if (entry.Detail.TryGetProperty("completed_on", out JsonElement done))
                        detail.Children.Add(UI.Muted("Acknowledged " + done.GetString()));
                    // amount_minor holds minor units, so 123450 becomes 1234.50 before
                    // Money.Format; a value that is not a JSON number is skipped.
                    if (entry.Detail.TryGetProperty("amount_minor", out JsonElement amount)
                        && amount.ValueKind == JsonValueKind.Number)
                        detail.Children.Add(UI.Text(Money.Format(amount.GetInt64() / 100m)));
                    if (entry.Detail.TryGetProperty("reason", out JsonElement reason))
                        detail.Children.Add(UI.Muted(reason.GetString() ?? ""));
                }

                // With write rights, an item with active evidence can have its acknowledgement
                // corrected, and an applicable item without evidence can have one recorded; other
                // items get neither.
                List<Microsoft.UI.Xaml.Controls.Button> actions = new();
                if (data.CanManage && session?.Capabilities.Contains("payroll.settings.write") == true)
                {
                    if (item.ActiveEvidence is not null)
                        actions.Add(UI.Action("Correct acknowledgement",
                            () => _ = ComplianceEvidenceForm(data, item, true)));
                    else if (item.Applicability == "applicable")
                        actions.Add(UI.Action("Record acknowledgement",
                            () => _ = ComplianceEvidenceForm(data, item, false), true));
                }
                // Reconciliation is offered only for payment deadlines that already have an
                // acknowledgement.
                if (data.CanManage && session?.Capabilities.Contains("payroll.settings.write") == true
                    && item.Action == "payment" && item.ActiveEvidence is not null)
                    actions.Add(UI.Action("Reconcile payroll",
                        () => _ = ComplianceReconciliationForm(data, item)));
                // Coverage review needs CanManage and a pack version id, but not the write
                // capability.
                if (data.CanManage && data.Profile.PackVersionId is long pack)
                    actions.Add(UI.Action("Review coverage", () => OpenComplianceCoverage(data, pack)));
                // The action bar is added only when at least one action is permitted.
                if (actions.Count > 0) row.Children.Add(UI.Actions(actions.ToArray()));
                ContentArea.Children.Add(UI.Section(row));
            }
            // The footer gives the timezone the dates are shown in.
            ContentArea.Children.Add(UI.Muted("Dates are in " + data.Timezone + ". A calendar entry does not confirm filing or payment."));
            ContentArea.Children.Add(UI.Action("Compliance calendar help", () => ProductHelp("payroll-compliance")));
        }
    }
}
