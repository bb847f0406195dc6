/*
 * Builds the window's coverage-review and employment screens. The coverage editor turns the
 * selected rules' facts into typed inputs and sends their values with one review. The employment
 * list and case screens load their data, then add actions, a table and a pager to ContentArea. A
 * pending employment operation is kept in the local store under a key for each company and user.
 * While it exists, the screens offer Check result and Stop if unsent and hide actions that would
 * start another change.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ObbeLio.Core;
using ObbeLio.Windows.Controls;
using ObbeLio.Windows.Infrastructure;

namespace ObbeLio.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds a review form for several rules at once. Each fact key gets its own input scope and a
    /// reader closure, and the closures are called only when Save builds the payload, so they see
    /// the values the user last entered.
    /// </summary>
    private Task CoverageEditor(CoverageWorkspace data, CoverageRule[] selected)
    {
        var facts = CoverageFactValues.SharedFacts(selected);
        // Joins the facts each rule requires with the facts that already have shared values, drops
        // duplicates by ordinal comparison and sorts them. For example, required "b", "a" and
        // shared "a" give the fields "a", "b".
        var keys = selected.SelectMany(r => r.RequiredFacts).Concat(facts.Keys).Distinct(StringComparer.Ordinal).Order().ToArray();
        // DateTimeOffset.Parse throws FormatException if data.Date cannot be parsed, so the editor
        // fails before any control is built.
        var effective = DateTimeOffset.Parse(data.Date, System.Globalization.CultureInfo.InvariantCulture);
        // Index 0 is a placeholder that the save check rejects. Indexes 1–3 map to the status
        // strings in the payload.
        var decision = new ComboBox { Header = "Decision", ItemsSource = new[] { "Choose a decision", "Applies", "Does not apply", "Not yet determined" }, SelectedIndex = 0 };
        var from = new CalendarDatePicker { Header = "Effective from", Date = effective };
        var until = new CalendarDatePicker { Header = "Effective until (optional)" };
        var replace = new CheckBox { Content = "Replace each selected rule’s previous assessment from this later effective date" };
        var summary = new TextBox { Header = "Evidence and source reference", AcceptsReturn = true, MinHeight = 90, MaxLength = 4000 };
        var fields = new List<UIElement>
        {
            UI.Text($"{selected.Length} selected rules", 17, true), decision, from, until, replace, summary,
        };

        var readers = new Dictionary<string, Func<object?>>();

        foreach (var key in keys)
        {
            facts.TryGetValue(key, out var existing);
            var definition = CoverageFactValues.Field(selected, key);
            // The type comes from the rule's field definition first. "agreement_references" is
            // forced to "references", and any other key takes its type from the stored value.
            var fixedType = definition?.Type ?? (key == "agreement_references" ? "references" : CoverageFactValues.Type(existing));
            var label = definition?.Label ?? PensionTermControls.Label(key);
            // The fact scope keeps the type choice and both inputs; it shows the yes/no list for
            // boolean facts and the text box for every other type.
            var scope = new CoverageFactScope { kind = fixedType };
            // The user can pick the type only when no definition fixes it. Otherwise the combo is
            // collapsed but still shows the fixed type.
            scope.type = new ComboBox
            {
                Header = "Fact type",
                ItemsSource = CoverageFactValues.Types,
                SelectedItem = CoverageFactValues.Types.FirstOrDefault(scope.IsKind),
                Visibility = definition?.Type is null ? Visibility.Visible : Visibility.Collapsed,
            };
            scope.type.SelectionChanged += scope.TypeChanged;

            // Minor-unit money is limited to a short single line, and other types allow up to
            // 20000 characters across several lines.
            scope.text = new TextBox
            {
                Text = CoverageFactValues.Text(existing, fixedType),
                MaxLength = fixedType == "money_minor" ? 24 : 20000,
                AcceptsReturn = fixedType != "money_minor",
                MinHeight = 45,
            };
            // Index 1 means true and 2 means false, matching the JSON boolean kind. Any other
            // stored value starts on "Choose", which must be changed before saving.
            scope.yesNo = new ComboBox { ItemsSource = new[] { "Choose", "Yes", "No" }, SelectedIndex = existing.ValueKind == System.Text.Json.JsonValueKind.True ? 1 : existing.ValueKind == System.Text.Json.JsonValueKind.False ? 2 : 0 };
            // Runs once now so the correct input (yes/no or text) is visible before the user
            // changes the type.
            scope.UpdateInputs();
            fields.Add(UI.Panel(UI.Text(label, 15, true), scope.type, scope.text, scope.yesNo));

            // A "Not yet determined" decision reads as null instead of calling ReadValue.
            readers[key] = () => decision.SelectedIndex == 3 ? null : scope.ReadValue();
        }

        fields.Add(UI.Action("Coverage help", () => ProductHelp("payroll-coverage")));

        // The builder lambda runs on save. An ArgumentException thrown here stops the payload from
        // being built.
        return PayrollForm("Review applicability", "Save review", fields.ToArray(), "coverage",
            () =>
            {
                // The decision, the start date and non-blank evidence are required. The end date
                // may stay empty.
                if (decision.SelectedIndex < 1 || from.Date is null || string.IsNullOrWhiteSpace(summary.Text))
                    throw new ArgumentException("Choose the decision, effective date and supporting evidence.");
                var payloadFacts = new Dictionary<string, object?>();
                foreach (var read in readers)
                {
                    // With "Not yet determined" selected, no fact values are added, so the facts
                    // object is sent empty.
                    if (decision.SelectedIndex != 3) payloadFacts[read.Key] = read.Value();
                }

                // Dates are sent as invariant yyyy-MM-dd. Each rule carries its revision and, only
                // when Replace is checked, its ActiveId to supersede.
                return new
                {
                    employeeId = data.EmployeeId,
                    packVersionId = data.PackVersionId,
                    category = data.Category,
                    effectiveFrom = from.Date!.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    effectiveUntil = until.Date?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    status = decision.SelectedIndex == 1 ? "applicable" : decision.SelectedIndex == 2 ? "not_applicable" : "unknown",
                    summary = summary.Text.Trim(),
                    facts = payloadFacts,
                    rules = selected.Select(rule => new { ruleKey = rule.Key, interpretationRevision = rule.Revision,
                        supersedeAssessmentId = replace.IsChecked == true ? rule.ActiveId : null }).ToArray(),
                };
            });
    }
    /// <summary>
    /// The key includes both company and user, so a pending change made by one user or in one
    /// company does not show up for another.
    /// </summary>
    private string EmploymentPendingKey => $"employment-operation-{session.Company.Id}-{session.UserId}";

    /// <summary>
    /// Loads the current page of reviews for the tab's search and the employment options. The token
    /// is checked after each await so a stale load adds nothing to ContentArea.
    /// </summary>
    private async Task EmploymentWorkspace(CancellationToken ct)
    {
        var tab = CurrentWorkspace;
        // The tab's State holds the page number. Any non-int value falls back to page 1.
        var page = tab.State is int number ? number : 1;
        var data = await api.EmploymentAsync(page, tab.Search, ct);
        var options = await api.EmploymentOptionsAsync("", ct);
        ct.ThrowIfCancellationRequested();
        var pending = await store.ReadAsync<PendingEmployment>(EmploymentPendingKey);
        ct.ThrowIfCancellationRequested();
        var actions = new List<Button>();
        // A pending operation hides "New review" until it is checked or stopped.
        if (options.CanManage && pending is null)
            actions.Add(UI.Action("New review", () => ReviewEmploymentAsync(options), true));
        actions.Add(UI.Action("Help", () => ProductHelp("employment-policies")));
        ContentArea.Children.Add(UI.Actions([.. actions]));
        if (pending is not null)
        {
            ContentArea.Children.Add(UI.Panel(UI.SectionTitle("Check the last employment change"),
                UI.Actions(UI.Action("Check result", () => RecoverEmployment(pending, false)),
                    UI.Action("Stop if unsent", () => RecoverEmployment(pending, true)))));
        }

        // A new search resets to page 1 and reloads the tab.
        var search = Search("Find an employee", query => { tab.Search = query; tab.State = 1; ReloadWorkspace(tab); });
        search.Text = tab.Search;
        ContentArea.Children.Add(search);
        if (data.Cases.Count == 0)
            ContentArea.Children.Add(UI.EmptyState("No employment reviews found", "Search for an employee or start a review when available."));
        else
        {
            // Each row uses its invariant id string as the key and keeps the row object as its
            // source. A missing due date shows as a dash.
            var table = new RecordTable(["Employee", "Review type", "Due date", "Status"],
                data.Cases.Select(row => (row.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    (IReadOnlyList<string>)new[] { row.Employee, EmploymentLabels.Kind(row.Kind), row.DueOn ?? "—", row.Status }, (object?)row)),
                openLabel: "Open record") { ShowFilter = false, OpenRecord = record =>
                {
                    // The row is opened in its own workspace keyed by the case id, titled with the
                    // employee and review type.
                    if (record.Source is EmploymentCaseRow row)
                        OpenWorkspace($"employment-case:{row.Id}", row.Employee + " · " + EmploymentLabels.Kind(row.Kind));
                } };
            ContentArea.Children.Add(UI.Panel(table));
        }

        // The pager is added only when there is more than one page. Picking a page stores it in
        // State and reloads.
        if (data.Pages > 1) ContentArea.Children.Add(UI.Pager(data.Page, data.Pages, selected => { tab.State = selected; ReloadWorkspace(tab); }));
    }

    private async Task EmploymentCaseWorkspace(long id, CancellationToken ct)
    {
        var detail = await api.EmploymentCaseAsync(id, ct);
        var pending = await store.ReadAsync<PendingEmployment>(EmploymentPendingKey);
        ct.ThrowIfCancellationRequested();
        var data = detail.Case;
        // Falls back to "Employee" when the name property is missing or null.
        var employee = detail.Employee.TryGetProperty("name", out var name) ? name.GetString() ?? "Employee" : "Employee";
        // The heading is replaced with the employee's name only when the first child in
        // ContentArea is a TextBlock.
        if (ContentArea.Children.FirstOrDefault() is TextBlock title) title.Text = employee;
        ContentArea.Children.Add(UI.Stack(UI.Muted(EmploymentLabels.Kind(data.Kind)), UI.Status(data.Status, InfoBarSeverity.Informational)));
        var scope = new EmploymentCaseScope { window = this, data = data, employee = employee, pending = pending! };
        // The router has no "employee:" route; the employee opens as a record, and salary through
        // the record's own salary action.
        var commands = new List<Button> { UI.Action("Employee record", scope.OpenEmployee) };
        if (Allowed("payroll.read")) commands.Add(UI.Action("Salary & payroll", scope.OpenSalary));
        // Decisions are offered only to managers, only with no pending operation, and only while
        // the status is open, extended or notice.
        var active = detail.CanManage && pending is null && data.Status is "open" or "extended" or "notice";
        if (active)
        {
            commands.Insert(0, UI.Action("Record review", () => EmploymentDecision(data, "approve"), true));
            var decisions = new MenuFlyout();
            void Add(string label, string action) => scope.AddDecision(decisions, label, action);

            // Probation and notice cases get their own decisions, and "Reconcile dates" is added
            // for every active case.
            if (data.Kind == "probation") { Add("Extend probation", "extend_probation"); Add("Confirm employment", "confirm_employment"); }
            if (data.Kind == "notice") { Add("Confirm separation", "complete_separation"); Add("Cancel notice", "cancel_notice"); }
            Add("Reconcile dates", "reconcile_case");
            commands.Add(UI.MenuButton("Decisions", decisions));
        }
        commands.Add(UI.Action("Help", () => ProductHelp("employment-policies")));
        ContentArea.Children.Add(UI.Actions(commands.ToArray()));
        if (pending is not null)
        {
            ContentArea.Children.Add(UI.Panel(UI.SectionTitle("Check the previous change"),
                UI.Actions(UI.Action("Check result", scope.RecoverEmployment),
                    UI.Action("Stop if unsent", scope.StopEmployment))));
        }
        ContentArea.Children.Add(UI.Section(UI.Stack(UI.SectionTitle("Employment terms"),
            UI.Table(["Term", "Resolved value"], EmploymentLabels.Summary(data.Terms).Select(value => new[] { value.Label, value.Value })))));
        ContentArea.Children.Add(UI.Section(UI.Stack(UI.SectionTitle("Decision history"),
            UI.Table(["Date", "Decision", "Reason"], Enumerable.Reverse(detail.History).Select(row => new[] { row.EffectiveOn, EmploymentLabels.Kind(row.Action), row.Reason })))));
    }

    /// <summary>
    /// A confirmed receipt clears the stored pending key. An unconfirmed one keeps it so the check
    /// can be run again, and the area reloads either way. Uses the connection's lifetime token
    /// rather than a workspace token.
    /// </summary>
    private async Task RecoverEmployment(PendingEmployment pending, bool cancel)
    {
        // Any failure other than OutOfMemoryException is shown as a notice and the pending key is
        // left in place.
        try { var receipt = await api.EmploymentOperationAsync(pending.Operation, cancel, connectionLifetime.Token); if (receipt.Confirmed) store.Remove(EmploymentPendingKey); await ShowNoticeAsync("Employment change", receipt.Message ?? "Not confirmed yet."); await LoadArea(null); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { await ShowNoticeAsync("Employment change", Friendly(ex)); }
    }

    /// <summary>
    /// The date defaults to now. The months field appears only for extending probation, and the
    /// checkbox only for separation or reconciling.
    /// </summary>
    private Task EmploymentDecision(EmploymentCaseData data, string action)
    {
        var date = new CalendarDatePicker { Header = "Decision date", Date = DateTimeOffset.Now };
        var reason = new TextBox { Header = "Reason / document reference", MaxLength = 4000, AcceptsReturn = true };
        var months = new TextBox { Header = "Extension months" };
        var confirmed = new CheckBox { Content = action == "reconcile_case" ? "Adopt the employee’s current saved dates" : "Employer’s separation decision and last working date confirmed" };
        var fields = new List<UIElement> { date, reason };
        if (action == "extend_probation") fields.Add(months);
        if (action is "complete_separation" or "reconcile_case") fields.Add(confirmed);
        return EmploymentForm(EmploymentLabels.Kind(action), [.. fields], () => new
        {
            scope = action,
            caseId = data.CaseId,
            caseRevision = data.Revision,
            effectiveOn = date.Date?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            reason = reason.Text.Trim(),
            months = action == "extend_probation" ? checked((int)PolicyTermValues.Number(months.Text, 0)) : 0,
            confirmed = confirmed.IsChecked == true,
            firstIntendedWorkday = confirmed.IsChecked == true,
        });
    }

    private static void ProductHelp(string slug)
    {
        // Only ASCII letters, digits and hyphens are allowed, so "payroll-coverage" passes while
        // "a/b" or an empty slug throws before anything opens.
        if (string.IsNullOrEmpty(slug) || slug.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-')) throw new ArgumentException("Choose a valid product guide.", nameof(slug));
        // UseShellExecute hands the address to the system's default handler, usually the browser.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://vendor.example/account/knowledgebase/guides/" + slug) { UseShellExecute = true });
    }
    /// <summary>
    /// Built like the employment key, per company and user, so pending leave changes stay separate.
    /// </summary>
    private string LeavePendingKey => $"leave-operation-{session.Company.Id}-{session.UserId}";
}
