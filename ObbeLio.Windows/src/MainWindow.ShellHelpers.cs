/*
 * Keeps the main window's shell in step with the system and with its size, and supplies small
 * builders used by other parts of the window. A timer-driven poll re-reads the system dark,
 * contrast and animation settings and reapplies the appearance when needed. Resizing toggles the
 * company column and the sidebar mode at fixed widths. Static tables hold the fixed option lists.
 * The nested OvertimeEntry editor collects worked intervals and the overtime request ids linked to
 * them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using ObbeLio.Core;
using ObbeLio.Windows.Appearance;
using ObbeLio.Windows.Controls;
using ObbeLio.Windows.Infrastructure;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI.Core;
using Windows.Storage.Pickers;

namespace ObbeLio.Windows;

public sealed partial class MainWindow
{
    /// <summary>
    /// Each poll takes a snapshot of the three appearance values before re-reading them, so a
    /// change in any one of them shows up as a tuple mismatch.
    /// </summary>
    private void MonitorAppearance(object? sender, object args)
    {
        var previous = (systemDark, systemContrast, systemAnimations);
        ReadWindowsAppearance();
        // While contrast mode is on, the appearance is reapplied on every poll even when nothing
        // changed; otherwise only a change in the snapshot triggers it.
        if (previous != (systemDark, systemContrast, systemAnimations) || systemContrast) ApplyAppearance(false);
    }

    private void CloseAppearanceMonitor(object sender, WindowEventArgs args)
    {
        // The closed flag is set before the monitor stops, so anything that checks it sees the
        // window as closed from this point on.
        appearanceWindowClosed = true;
        // The monitor exists only once LoadAppearanceAsync has started it.
        appearanceMonitor?.Stop();
    }

    // Session and navigation
    private void SyncNavigationChrome()
    {
        // Below this width the minimum sidebar leaves insufficient room for
        // the editor, footer, sync status, and company control.
        CompanyColumn.Width = new GridLength(Root.ActualWidth < 850 ? 0 : 190);
        // The column and the button share the 850 threshold so they hide together: at width 849
        // the column is 0 wide and the button is collapsed, and at 850 the column is 190 wide and
        // the button is visible.
        CompanyButton.Visibility = Root.ActualWidth < 850
            ? Visibility.Collapsed : Visibility.Visible;
    }

    private void WindowSizeChanged(object sender, SizeChangedEventArgs args)
    {
        SyncNavigationChrome();
        // The chrome is re-synced on every resize, but the sidebar is reapplied only in Automatic
        // mode and only when the width crosses 1008 in either direction. For example, 1000 to 1020
        // triggers it, while 1020 to 1100 does not.
        if (appearance.Sidebar == SidebarPreference.Automatic
            && (args.PreviousSize.Width >= 1008) != (args.NewSize.Width >= 1008))
            ApplySidebarPreference();
    }

    internal static UIElement CurrencyMetric(string title, DalnomexBalance? value, string? error)
    {
        // A non-null balance wins even if an error is also passed. With no balance and no error,
        // the generic wallet message is shown.
        if (value is not null)
            return UI.MetricValue(title, Money.Format(value.Available),
                "Reserved · " + Money.Format(value.Reserved));
        return UI.MetricValue(title, "Unavailable",
            error ?? "This wallet is unavailable.");
    }

    /// <summary>
    /// An entry starts expanded when its route is in the expanded collection, which lets the caller
    /// restore the sidebar's open state by route.
    /// </summary>
    private WorkspaceSidebar.Entry Item(string label, string route, Symbol icon,
        ICollection<string> expanded, WorkspaceSidebar.Entry? parent = null, string? glyph = null)
        => sidebar.Add(label, route, icon, parent, expanded.Contains(route), glyph);

    private static void Link(string label, Action action, MenuFlyout actions)
    {
        var item = new MenuFlyoutItem { Text = label };
        // The handler captures the action, so each click runs it again with no dedupe.
        item.Click += (_, _) => action();
        actions.Items.Add(item);
    }

    /// <summary>
    /// When no choice has the given id, the em dash is shown; when several choices share a value,
    /// the first one's label is used.
    /// </summary>
    internal static string CatalogueLabel(IReadOnlyList<CatalogueOption> choices, string id)
        => choices.FirstOrDefault(x => x.Value == id)?.Label ?? "—";

    /// <summary>
    /// Returns null when nothing is selected, when the item is not a CatalogueOption, or when its
    /// Value is null or empty, so empty-valued placeholder options read as no choice.
    /// </summary>
    internal static string? CatalogueId(ComboBox box)
        => (box.SelectedItem as CatalogueOption) is { Value.Length: > 0 } x
            ? x.Value : null;

    internal static Grid Fields(params FrameworkElement[] controls)
        => UI.AdaptiveColumns(260, controls, 2);

    /// <summary>
    /// A missing property yields an empty string. String values come back without quotes, and
    /// objects or arrays come back as JSON text.
    /// </summary>
    internal static string JsonValue(JsonElement row, string name)
        => row.TryGetProperty(name, out var value) ? value.ToString() : "";

    private sealed record PendingEmployment(Guid Operation);
    private sealed record PendingLeave(Guid Operation);
    private sealed record LeaveAccountItem(LeaveAccountRow Account, string Employee);

    private static readonly PolicyCategory[] PolicyCategories =
    [
        new("statutory", "Statutory contributions"),
        new("employment", "Employment terms"),
        new("working_time", "Working time"),
        new("leave", "Leave"),
        new("compensation", "Pay and allowances"),
        new("employee_finance", "Loans and deductions"),
        new("controls", "Payroll controls"),
        new("compliance", "Compliance")
    ];

    private void CancelSignIn(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        => signInCancellation.Cancel();

    private static readonly RetailPaymentMethod[] RetailPaymentMethods =
    [
        new("cash", "Cash"),
        new("card", "Card"),
        new("bank_transfer", "Bank transfer"),
        new("customer_credit", "Customer credit")
    ];

    private static readonly (string Key, string Label)[] VerificationFields =
    [
        ("full_name", "Full name"),
        ("job_title", "Job title"),
        ("department", "Department"),
        ("company_name", "Company name"),
        ("employee_id", "Employee number"),
        ("photo", "Photo")
    ];

    private void RetryPending() => BackgroundSync(true);

    /// <summary>
    /// Matches a pending retail collection to the basket by its operation id alone.
    /// </summary>
    private bool SameBasket(PendingRetailCollection x) => x.Operation == basketOperation;

    private sealed partial class OvertimeEntry
    {
        /// <summary>
        /// Holds one row per interval. Each row is paired with a closure in readers, and both are
        /// added and removed together.
        /// </summary>
        private readonly StackPanel intervals = UI.Stack();
        private readonly ComboBox attendance = new()
        {
            Header = "Recorded attendance", HorizontalAlignment = HorizontalAlignment.Stretch
        };
        private readonly Expander requestLink;
        private readonly ListBox originals = new()
        {
            SelectionMode = SelectionMode.Multiple, MaxHeight = 200
        };
        /// <summary>
        /// One reader per visible row, in the order the rows were added. Read calls each one to
        /// build the result.
        /// </summary>
        private readonly List<Func<OvertimeInterval>> readers = [];
        public StackPanel View { get; }

        /// <summary>
        /// The view is built and both lists are filled before the initial JSON is applied, so the
        /// stored request ids can find items to select. In time_segments, each element needs string
        /// from and until properties; a missing one throws. attendance_id is kept only when it is
        /// numeric. Request ids with no matching choice are dropped.
        /// </summary>
        public OvertimeEntry(JsonElement? initial, DateTimeOffset first,
            IReadOnlyList<OvertimeRequestChoice> choices,
            IReadOnlyList<AttendanceOvertimeChoice>? recorded = null)
        {
            requestLink = new Expander
            {
                Header = "Link accepted overtime requests",
                Content = originals,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            View = UI.Stack(UI.Text("Actual work times", 16, true),
                attendance,
                UI.Action("Use recorded times", () =>
                {
                    // Recorded intervals are appended, not swapped in, so pressing the button
                    // twice adds the same intervals twice.
                    if (attendance.SelectedItem is AttendanceOvertimeChoice chosen)
                        foreach (var interval in chosen.Intervals) Add(interval, first);
                }),
                intervals,
                UI.Action("Add work interval", () => Add(null, first)),
                requestLink);
            SetRequests(choices);
            SetAttendance(recorded ?? []);
            if (initial is { } element)
            {
                if (element.TryGetProperty("time_segments", out var actual)
                    && actual.ValueKind == JsonValueKind.Array)
                    foreach (var value in actual.EnumerateArray())
                        Add(new(value.GetProperty("from").GetString()!,
                            value.GetProperty("until").GetString()!,
                            value.TryGetProperty("attendance_id", out var recordId)
                            && recordId.ValueKind == JsonValueKind.Number
                                ? recordId.GetInt64() : null), first);
                if (element.TryGetProperty("overtime_request_ids", out var requests)
                    && requests.ValueKind == JsonValueKind.Array)
                {
                    var ids = requests.EnumerateArray().Select(v => v.GetInt64())
                        .ToHashSet();
                    foreach (var choice in choices.Where(c => ids.Contains(c.Id)))
                        originals.SelectedItems.Add(choice);
                }
            }
        }
        public void SetAttendance(IReadOnlyList<AttendanceOvertimeChoice> choices)
        {
            // The selection is carried across a refresh by Id. If the previous Id is absent from
            // the new list, or nothing was selected, the box ends up with no selection.
            var selected = (attendance.SelectedItem as AttendanceOvertimeChoice)?.Id;
            attendance.ItemsSource = choices;
            attendance.SelectedItem = choices.FirstOrDefault(c => c.Id == selected);
            attendance.IsEnabled = choices.Count > 0;
        }
        /// <summary>
        /// Only the expander is hidden; selections already made stay in place, and Requests still
        /// returns them.
        /// </summary>
        public void SetNightMode(bool night)
            => requestLink.Visibility = night ? Visibility.Collapsed : Visibility.Visible;
        public void SetRequests(IReadOnlyList<OvertimeRequestChoice> choices)
        {
            // Ids are captured before the source is replaced. For example, with {4, 7} selected
            // and new choices 4 and 9, only 4 stays selected.
            var selected = originals.SelectedItems.Cast<OvertimeRequestChoice>()
                .Select(c => c.Id).ToHashSet();
            originals.ItemsSource = choices;
            originals.SelectedItems.Clear();
            foreach (var choice in choices.Where(c => selected.Contains(c.Id)))
                originals.SelectedItems.Add(choice);
        }
        private void Add(OvertimeInterval? initial, DateTimeOffset first)
        {
            // Stored times must match yyyy-MM-dd'T'HH:mm exactly; any other shape, such as one
            // with seconds, makes ParseExact throw. A null initial leaves both dates on first and
            // both times empty.
            var start = initial is null ? (DateTime?)null : DateTime.ParseExact(initial.From,
                "yyyy-MM-dd'T'HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            var end = initial is null ? (DateTime?)null : DateTime.ParseExact(initial.Until,
                "yyyy-MM-dd'T'HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            var day = new CalendarDatePicker { Header = "Start date",
                Date = start ?? first };
            var endDay = new CalendarDatePicker { Header = "End date",
                Date = end ?? first };
            var startTime = new TimePicker { Header = "Start time", ClockIdentifier = "24HourClock",
                SelectedTime = start?.TimeOfDay };
            var endTime = new TimePicker { Header = "End time", ClockIdentifier = "24HourClock",
                SelectedTime = end?.TimeOfDay };
            // The reader builds each timestamp from its picker's date plus its time, so an
            // interval may end on a later day, such as 22:00 on one day to 02:00 on the next. The
            // attendance id comes only from the initial data, so rows added by hand carry none.
            Func<OvertimeInterval> read = () =>
            {
                if (day.Date is not { } date || endDay.Date is not { } ending
                    || startTime.SelectedTime is not { } from
                    || endTime.SelectedTime is not { } until)
                    throw new ArgumentException("Choose the actual start and end dates and times.");
                return new OvertimeInterval(date.Date.Add(from)
                        .ToString("yyyy-MM-dd'T'HH:mm", CultureInfo.InvariantCulture),
                    ending.Date.Add(until).ToString("yyyy-MM-dd'T'HH:mm", CultureInfo.InvariantCulture),
                    initial?.AttendanceId);
            };
            var row = UI.Stack(UI.Columns((day, 2), (startTime, 1)),
                UI.Columns((endDay, 2), (endTime, 1)));
            if (initial?.AttendanceId is { } id) row.Children.Add(UI.Muted("Recorded attendance #" + id));
            row.Children.Add(UI.Action("Remove interval", () =>
            {
                intervals.Children.Remove(row);
                // Removal is done by closure identity, which keeps readers aligned with the
                // visible rows.
                readers.Remove(read);
            }));
            intervals.Children.Add(row);
            readers.Add(read);
        }
        public OvertimeInterval[] Read()
        {
            // With no rows the caller gets this message; otherwise the first row with an empty
            // picker throws its own ArgumentException, and no partial array is returned.
            if (readers.Count == 0) throw new ArgumentException("Add the actual worked intervals.");
            return readers.Select(read => read()).ToArray();
        }

        public long[] Requests()
            => originals.SelectedItems.Cast<OvertimeRequestChoice>().Select(c => c.Id).Order().ToArray();
    }
}
