/*
 * Renders the command home: filter controls, quick actions and one placeholder panel per section
 * listed in the context the API returns, with each panel's data fetched only once it scrolls into
 * view. The filter lives in commandFilters, keyed to company and user by commandFilterOwner, so it
 * carries across reloads of the same tab. Section data becomes cards whose alerts, charts, metrics
 * and rows lead to drill-downs, in-app records or web pages. The compliance members open the
 * calendar for a payroll period and build a form that records an authority acknowledgement or
 * voids one already held.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using ObbeLio.Core;
using WinRT.Interop;

namespace ObbeLio.Windows;

public sealed partial class MainWindow
{
    private async Task CommandHome(CancellationToken ct)
    {
        var tab = CurrentWorkspace;
        // The scope joins company id and user id, e.g. "7:42". When it differs from the stored
        // owner, the filter resets to the "30d" default with every other field null, so one user's
        // choices never reach another.
        var scope = $"{session.Company.Id}:{session.UserId}";
        if (commandFilterOwner != scope) { commandFilters = new CommandFilter("30d", null, null, null, null, null, null); commandFilterOwner = scope; }
        var context = await api.CommandContextAsync(commandFilters, ct);
        ct.ThrowIfCancellationRequested();
        // Sections load with this snapshot rather than commandFilters. It carries the currency the
        // server resolved, so a null currency in the request still yields a concrete one for every
        // section.
        var applied = commandFilters with { Currency = context.Currency };
        // The greeting is written into an existing first child only when that child is a
        // TextBlock. Otherwise no greeting is shown.
        if (ContentArea.Children.FirstOrDefault() is TextBlock greeting) greeting.Text = context.Greeting;
        ContentArea.Children.Add(UI.Muted($"{context.CompanyName} · {context.ScopeLabel} · {context.Focus}"));
        var period = new ComboBox { Header = "Period", ItemsSource = context.Periods, DisplayMemberPath = "Label", SelectedValuePath = "Value", SelectedValue = context.Period.Key, MinWidth = 150 };
        // The empty value "" stands for all branches and is offered only when the context allows
        // it.
        var branches = new List<CommandOption>(); if (context.CanSelectAllBranches) branches.Add(new("", "All branches")); branches.AddRange(context.Branches);
        // A null BranchId selects "". The picker is hidden when there is just one choice.
        var branch = new ComboBox { Header = "Branch", ItemsSource = branches, DisplayMemberPath = "Label", SelectedValuePath = "Value", SelectedValue = context.BranchId?.ToString() ?? "", MinWidth = 140, Visibility = branches.Count > 1 ? Visibility.Visible : Visibility.Collapsed };
        var currencies = new ComboBox { Header = "Currency", ItemsSource = context.Currencies, SelectedItem = context.Currency, MinWidth = 90, Visibility = context.Currencies.Count > 1 ? Visibility.Visible : Visibility.Collapsed };
        var grain = new ComboBox { Header = "Trend grouping", ItemsSource = new[] { new CommandOption("day", "Daily"), new CommandOption("week", "Weekly"), new CommandOption("month", "Monthly"), new CommandOption("quarter", "Quarterly") }, DisplayMemberPath = "Label", SelectedValuePath = "Value", SelectedValue = context.Period.Grain, MinWidth = 120 };
        // The server's date strings are parsed with the current culture. MaxDate stops either
        // picker from choosing a future day.
        var from = new CalendarDatePicker { Header = "From", Date = DateTimeOffset.Parse(context.Period.From), MaxDate = DateTimeOffset.Now, MinWidth = 135 };
        var to = new CalendarDatePicker { Header = "To", Date = DateTimeOffset.Parse(context.Period.To), MaxDate = DateTimeOffset.Now, MinWidth = 135 };
        // From and To show only while the selected period's value is "custom". It runs once now
        // and again on each period change.
        void customVisibility() { var custom = ((CommandOption?)period.SelectedItem)?.Value == "custom"; from.Visibility = custom ? Visibility.Visible : Visibility.Collapsed; to.Visibility = custom ? Visibility.Visible : Visibility.Collapsed; }
        customVisibility(); period.SelectionChanged += (_, _) => customVisibility();
        var filters = new Grid { ColumnSpacing = 10, RowSpacing = 10 }; var controls = new List<UIElement> { period, branch, currencies, grain, from, to };
        // Apply rebuilds the filter from the controls and then reloads the whole tab. The "All
        // branches" value "" fails to parse, which sends a null branch. The segment is taken from the
        // applied snapshot because no control edits it.
        var apply = UI.Action("Apply filters", () => { commandFilters = new CommandFilter((string?)period.SelectedValue, from.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), to.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), long.TryParse((branch.SelectedValue as string)!, out var b) ? b : null, currencies.SelectedValue as string, (string?)grain.SelectedValue, applied.Segment); ReloadWorkspace(tab); }, true);
        apply.VerticalAlignment = VerticalAlignment.Bottom; controls.Add(apply);
        var refresh = UI.Action("↻ Refresh", () => ReloadWorkspace(tab)); refresh.VerticalAlignment = VerticalAlignment.Bottom; controls.Add(refresh);
        foreach (var control in controls) filters.Children.Add(control);
        // Every control gets its own column, hidden ones included. The last column (Refresh) is
        // fixed at 158, and the rest share the width left after the 10-pixel gaps. Example:
        // ActualWidth 1000 with 8 controls gives (1000 − 70) / 8 = 116.25 per column. Max keeps
        // the share from going negative before layout.
        void filterLayout() { filters.ColumnDefinitions.Clear(); var width = Math.Max(0, (filters.ActualWidth - 10 * (controls.Count - 1)) / controls.Count); for (var i = 0; i < controls.Count; i++) { filters.ColumnDefinitions.Add(new() { Width = new GridLength(i == controls.Count - 1 ? 158 : width) }); Grid.SetColumn((FrameworkElement)controls[i], i); } }
        filters.SizeChanged += (_, _) => filterLayout(); period.SelectionChanged += (_, _) => filterLayout(); filterLayout(); ContentArea.Children.Add(filters);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Each button runs its own action. The extra true is passed only for the first action, as
        // Apply passes it.
        foreach (var action in context.Actions) actions.Children.Add(UI.Action(action.Label, () => CommandAction(action), action == context.Actions[0]));
        // The horizontal scroller is added only when the context supplied at least one action.
        if (actions.Children.Count > 0) ContentArea.Children.Add(new ScrollViewer { Content = actions, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled });
        ContentArea.Children.Add(UI.Muted($"{context.Period.From} – {context.Period.To} · {context.Period.Comparison} · {context.Period.Timezone}"));
        var grid = new Grid { ColumnSpacing = 16, RowSpacing = 16 };
        // The panels are kept in the same order as context.Sections. Load and placeSections both
        // find a panel by its section index.
        var panels = new List<(Border Panel, string Key)>();
        foreach (var section in context.Sections)
        {
            var panel = UI.Panel(UI.Text(section.Title, 17, true), new Controls.WorkspaceSkeleton());
            panels.Add((panel, section.Key));
            grid.Children.Add(panel);
        }
        // At 560 pixels or wider, two equal columns split the width minus the 16 gap: 816 gives
        // 400 each, and section index 3 goes to row 1, column 1. Narrower grids use one star
        // column with one section per row.
        void placeSections() { grid.ColumnDefinitions.Clear(); if (grid.ActualWidth >= 560) { var col = (grid.ActualWidth - 16) / 2; grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(col) }); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(col) }); for (var i = 0; i < context.Sections.Count; i++) { var item = panels[i].Panel; Grid.SetRow(item, i / 2); Grid.SetColumn(item, i % 2); item.HorizontalAlignment = HorizontalAlignment.Stretch; } } else { grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); for (var i = 0; i < context.Sections.Count; i++) { var item = panels[i].Panel; Grid.SetRow(item, i); Grid.SetColumn(item, 0); item.HorizontalAlignment = HorizontalAlignment.Stretch; } } }
        grid.SizeChanged += (_, _) => placeSections();
        placeSections(); ContentArea.Children.Add(grid);
        // The fixed note comes first, then any notes the server adds.
        var notes = UI.Stack(UI.Muted("Current balances and queues are snapshots. All comparisons use the preceding equal number of days; no currency conversion is applied."));
        foreach (var note in context.Notes) notes.Children.Add(UI.Muted(note));
        ContentArea.Children.Add(new Expander { Header = "Data scope & definitions", HorizontalAlignment = HorizontalAlignment.Stretch, Content = notes });
        // Lazy loading starts only after all panels are in the tree, so their positions can be
        // measured.
        watchSections();

        void watchSections()
        {
            // Each key enters this set once, so overlapping scroll and size events never fetch a
            // section twice. The retry removes the key first so it can load again.
            var loaded = new HashSet<string>();
            // Cancellation while ct is set ends quietly. The first other failure, unless it is an
            // ArgumentException, shows a retry control that calls EnsurePanel with attempt 1. A
            // second failure, or an ArgumentException, shows only the message.
            async Task Load(string key, int attempt = 0)
            {
                // The panel is found by key, not captured, and is replaced only if the index is in
                // range.
                try { var data = await api.CommandSectionAsync(key, applied, ct); ct.ThrowIfCancellationRequested(); var index = context.Sections.ToList().FindIndex(section => section.Key == key); if (index >= 0 && index < panels.Count) panels[index].Panel.Child = CommandSectionView(data, applied, tab); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch (Exception e) when (attempt == 0 && !(e is ArgumentException)) { var index = context.Sections.ToList().FindIndex(section => section.Key == key); if (index >= 0 && index < panels.Count) panels[index].Panel.Child = UI.Panel(UI.Text(context.Sections[index].Title, 17, true), new Controls.WorkspaceRetry(api, Friendly(e), () => { loaded.Remove(key); _ = EnsurePanel(key, 1); })); }
                catch (Exception e) { var index = context.Sections.ToList().FindIndex(section => section.Key == key); if (index >= 0 && index < panels.Count) panels[index].Panel.Child = UI.Panel(UI.Text(context.Sections[index].Title, 17, true), UI.Muted(Friendly(e))); }
            }
            // Once ct is cancelled, the check throws before anything is added. Callers discard the
            // task, so that exception stays in the task.
            async Task EnsurePanel(string key, int attempt = 0) { ct.ThrowIfCancellationRequested(); if (loaded.Add(key)) await Load(key, attempt); }
            var scroller = tab.Scroll;
            // Positions are taken relative to the scroller, so the visible band runs from 0 to
            // ViewportHeight. Example with viewport 600: a panel at Y 550, height 300, overlaps
            // and loads. One at Y −400, height 300, ends at −100 and does not.
            void visiblePanels() { var top = 0d; var bottom = top + scroller.ViewportHeight; foreach (var (item, key) in panels) { var point = item.TransformToVisual(scroller).TransformPoint(new()); if (point.Y <= bottom && point.Y + item.ActualHeight >= top) _ = EnsurePanel(key); } }
            EventHandler<ScrollViewerViewChangedEventArgs>? visibilityChanged = null;
            // The handler removes itself on the first scroll event after ct is cancelled. Until
            // then, every view change rechecks visibility.
            scroller.ViewChanged += visibilityChanged = (_, _) => { if (ct.IsCancellationRequested) scroller.ViewChanged -= visibilityChanged!; else visiblePanels(); };
            // A grid resize moves panels between one and two columns, so visibility is checked
            // again. The direct call loads the panels that are visible at first.
            grid.SizeChanged += (_, _) => visiblePanels(); visiblePanels();
        }
    }

    /// <summary>
    /// The filter passed in is the applied snapshot. Alerts, metric cards and chart points pass it
    /// on, so drill-downs match the figures shown.
    /// </summary>
    private UIElement CommandSectionView(CommandSection data, CommandFilter filter, WorkspacePage tab)
    {
        var card = UI.Stack(UI.SectionTitle(data.Title));
        // Attention sections show only alerts. They return before the empty-state check, so they
        // never show its text.
        if (data.Key == "attention")
        {
            if (data.Alerts.Count == 0) card.Children.Add(UI.Muted("No current exceptions in the records you can access."));
            // Critical alerts are marked "!" and others "→". Alerts that await approval get an
            // added label.
            foreach (var alert in data.Alerts)
            {
                // An alert opens its drill-down list of the records behind it.
                var button = UI.Action($"{(alert.Severity == "critical" ? "!" : "→")}  {alert.Count}  {alert.Label}{(alert.Approval ? " · awaiting review" : "")}", () => CommandAlertDetail(alert, filter)); button.HorizontalAlignment = HorizontalAlignment.Stretch; button.HorizontalContentAlignment = HorizontalAlignment.Left; card.Children.Add(button);
            }
            return card;
        }
        if (data.State == "empty")
        {
            card.Children.Add(UI.Muted(data.Key == "activity" ? "No visible record updates in this period." : "No matching activity yet. Choose another period or start with a quick action above."));
            return card;
        }
        // Metrics go in pairs, so 5 metrics make rows of 2, 2 and 1. Each row goes to
        // AdaptiveColumns with 165.
        foreach (var metrics in data.Metrics.Chunk(2)) card.Children.Add(UI.AdaptiveColumns(165, metrics.Select(metric => (UIElement)new Border { Background = UI.Brush("SubtleFillColorSecondaryBrush"), CornerRadius = new CornerRadius(6), Padding = new Thickness(12), Child = CommandMetricView(metric, filter) }).ToArray()));
        foreach (var chart in data.Charts) card.Children.Add(new Controls.CommandChartView(chart, point => { CommandChartDetail(chart, point, filter); }));
        foreach (var row in data.Rows) card.Children.Add(CommandRowButton(row));
        card.Children.Add(new Expander { Header = "About this section", HorizontalAlignment = HorizontalAlignment.Stretch, Content = UI.Muted(data.Description) });
        return card;
    }

    private Button CommandRowButton(CommandRow row)
    {
        var content = UI.Stack(UI.Text(row.Title, 13, true), UI.Muted($"{row.Detail}{(row.At == null ? "" : " · " + row.At)}"));
        content.Spacing = 3; if (row.Value != null) content.Children.Add(UI.Text(row.Value, 12));
        var button = new Button { Content = content, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        // A row opens as an in-app record only when it names a resource and "workspace.read" is
        // allowed. Otherwise its WebPath, resolved against the API origin, opens through the
        // shell.
        button.Click += (_, _) => { if (row.Resource != null && Allowed("workspace.read")) OpenRecord(row.Resource, row.Id, row.Title); else System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(new Uri(api.Origin, row.WebPath).AbsoluteUri) { UseShellExecute = true }); };
        return button;
    }

    private async Task CommandAction(CommandAction action)
    {
        try
        {
            // A create action needs the catalog to list the resource with create permission. A
            // missing resource or a denied permission shows a notice instead.
            if (action.Kind == "create" && action.Resource is { } key)
            {
                // CancellationToken.None keeps the catalog fetch independent of any tab's token.
                var definitions = await GetWorkspaceCatalog(CancellationToken.None);
                var resource = definitions.Resources.FirstOrDefault(r => r.Key == key);
                if (resource?.Permissions.Create == true) NewRecord(resource);
                else await ShowNoticeAsync("Action unavailable", "Refresh app access or use a permitted company workflow.");
                return;
            }
            // An action with no area opens its web path, as a command row does.
            if (string.IsNullOrEmpty(action.Area)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(new Uri(api.Origin, action.WebPath).AbsoluteUri) { UseShellExecute = true });
            else Navigate(action.Area);
        }
        catch (Exception e) when (e is not OutOfMemoryException) { await ShowNoticeAsync("Action unavailable", Friendly(e)); }
    }

    private void OpenComplianceCalendar()
    {
        // With no period given, the calendar opens for the current payrollPeriod.
        OpenComplianceCalendar(payrollPeriod);
    }

    private void OpenComplianceCalendar(string period)
    {
        OpenWorkspace("compliance-calendar");
        // The period is set after OpenWorkspace and before the reload, so the reload uses this
        // period.
        selectedWorkspace.PayrollPeriod = period;
        ReloadWorkspace(selectedWorkspace);
    }

    /// <summary>
    /// With correction false, the form records a new acknowledgement. With correction true, it
    /// voids the active evidence and asks only for a reason and confirmation.
    /// </summary>
    private Task ComplianceEvidenceForm(ObbeLio.Core.ComplianceCalendar data, ObbeLio.Core.ComplianceDeadline item, bool correction)
    {
        var date = new CalendarDatePicker { Header = "Authority acknowledgement date", Date = DateTimeOffset.Now };
        var reference = new TextBox { Header = "Original authority reference", MaxLength = 191 };
        var amount = PayrollAmount("Payment acknowledged (ZMW)", decimal.Zero);
        var reason = new TextBox { Header = correction ? "Reason for correcting the record" : "Evidence location or notes", AcceptsReturn = true, MinHeight = 70, MaxLength = 2000 };
        var confirm = new CheckBox { Content = correction ? "Correct this evidence record only. No money is reversed." : "I checked the receiving authority’s acknowledgement. No payment or return will be sent." };
        var controls = new List<UIElement> { UI.Text(item.Title, 18, true) };
        // The date and reference appear only when recording. The amount appears only when the
        // deadline's action is "payment".
        if (!correction) { controls.Add(date); controls.Add(reference); if (item.Action == "payment") controls.Add(amount); }
        controls.Add(reason); controls.Add(confirm); controls.Add(UI.Action("Compliance help", () => ProductHelp("payroll-compliance")));
        return PayrollForm(correction ? "Correct acknowledgement" : "Record authority acknowledgement", correction ? "Correct record" : "Save acknowledgement", controls.ToArray(), "compliance-evidence", () =>
        {
            // Saving requires the box to be ticked and a non-blank reason.
            if (!confirm.IsChecked.GetValueOrDefault() || string.IsNullOrWhiteSpace(reason.Text)) throw new ArgumentException("Review the evidence and confirm this action.");
            // A correction sends mode "void", the active evidence's digest and its id as
            // superseded, and nulls the date, reference and amount. A record sends the deadline's
            // own digest. Both send the evidence revision the form was built from.
            return new
            {
                period_start = data.Period,
                resource_id = item.Id,
                mode = correction ? "void" : "record",
                evidence_revision = item.EvidenceRevision,
                expected_source_digest = correction ? item.ActiveEvidence.SourceDigest : item.SourceDigest,
                acknowledged_at = correction ? (string?)null : date.Date is { } selectedDate ? selectedDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null,
                reference_number = correction ? (string?)null : reference.Text.Trim(),
                payment_acknowledged_fen = correction || item.Action != "payment" ? (long?)null : PolicyTermValues.Number(amount.Text, 2),
                reason = reason.Text.Trim(),
                superseded_evidence_id = correction ? item.ActiveEvidence.Id : (long?)null,
                external_effect_confirmed = true
            };
        });
    }
}
