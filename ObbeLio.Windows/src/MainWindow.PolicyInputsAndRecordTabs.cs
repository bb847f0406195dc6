/*
 * Builds the editors for policy terms and opens record workspace tabs. PolicyEditor picks an
 * editor from a field's type string and returns a PolicyInput that pairs the control with a reader
 * function; the reader is only run later, so it sees whatever the user has typed since. The
 * schedule, tax band and salary component editors keep a list of per-row reader delegates, add one
 * when a row is added and drop it when its remove button is clicked, and their readers throw
 * ArgumentException when a row or the whole list is invalid. The workspace helpers mark, reload or
 * open tabs through OpenWorkspace and the shared workspaces list.
 */
using System.Net.Http.Json;
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics.Imaging;
using Windows.Storage.FileProperties;
using Windows.Storage;
using Windows.Storage.Streams;
using ObbeLio.Core;
using ObbeLio.Windows.Infrastructure;
using WinRT.Interop;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace ObbeLio.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns the control plus a reader that turns its current contents into the value for the
    /// field, throwing ArgumentException with a user-facing message when required input is missing.
    /// </summary>
    private PolicyInput PolicyEditor(PolicyTermField field, PolicyTermLookups lookups)
    {
        // The override is used only when it is flagged and is not JSON null; a flagged null
        // override falls back to the inherited value.
        var value = field.HasOverride && field.OverrideValue is { ValueKind: not JsonValueKind.Null }
            ? field.OverrideValue.Value
            : field.InheritedValue;
        if (field.Type == "boolean")
        {
            // Only a JSON true checks the box; false, null or any other kind leaves it unchecked.
            var input = new CheckBox { Content = field.Title, IsChecked = value.ValueKind == JsonValueKind.True };
            return new PolicyInput(input, () => input.IsChecked == true);
        }
        if (field.Type == "choice")
        {
            // Null entries in the schema's choices list become empty strings.
            var choices = field.Schema.GetProperty("choices").EnumerateArray()
                .Select(value => value.GetString() ?? "")
                .ToArray();
            // If the current value is not one of the choices, nothing is selected and the reader
            // throws until the user picks one.
            var input = new ComboBox { ItemsSource = choices, SelectedItem = value.GetString(), HorizontalAlignment = HorizontalAlignment.Stretch };
            return new PolicyInput(input, () => input.SelectedItem as string ?? throw new ArgumentException($"Choose {field.Title}."));
        }
        if (field.Type == "date")
        {
            // A missing or unparseable date leaves the picker empty, so the reader throws until a
            // date is chosen.
            var input = new CalendarDatePicker { Date = DateTimeOffset.TryParse(value.GetString(), out var date) ? date : null };
            // Written in invariant culture as yyyy-MM-dd, e.g. 2 March becomes "…-03-02" whatever
            // the user's locale.
            return new PolicyInput(input, () => input.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? throw new ArgumentException($"Choose {field.Title}."));
        }
        if (field.Type == "short_text")
        {
            var input = new TextBox { Text = value.GetString() ?? "", MaxLength = 191 };
            return new PolicyInput(input, () => input.Text.Trim());
        }
        if (field.Type == "weekly_schedule")
        {
            return PolicyWeek(value);
        }
        if (field.Type == "salary_component_map")
        {
            return PolicyMappings(value, lookups, field.Schema);
        }
        if (field.Type == "tax_bands")
        {
            return PolicyBands(value);
        }
        if (field.Type is "occupational_pension_schemes" or "occupational_pension_memberships")
        {
            return PolicyPensions(value, lookups, field.Type == "occupational_pension_memberships");
        }
        // Any other type falls through to a numeric text box, headed by unit for the money, rate
        // and day types and with no header otherwise.
        var text = new TextBox
        {
            Text = PolicyTermValues.Display(value, field.Type),
            MaxLength = 24,
            Header = field.Type == "money_minor" ? "ZMW" : field.Type == "rate_basis_points" ? "Percent" : field.Type == "units_milli" ? "Days" : null
        };
        // The second argument is 3 for units_milli, 2 for money_minor and rate_basis_points, and 0
        // for anything else.
        return new PolicyInput(text, () => PolicyTermValues.Number(
            text.Text,
            field.Type == "units_milli"
                ? 3
                : field.Type is "money_minor" or "rate_basis_points" ? 2 : 0));
    }

    private PolicyInput PolicyWeek(JsonElement value)
    {
        var panel = new StackPanel { Spacing = 10 };
        // One list of row readers per day key 1 to 7; a day with no rows keeps an empty list.
        var readers = new Dictionary<int, List<Func<int[]>>>();
        for (var index = 1; index <= 7; index++)
        {
            // The for-loop variable is shared by every iteration, so closures that captured index
            // would all see 8; the copy gives each day's closures their own key.
            var key = index;
            var slots = new StackPanel { Spacing = 6 };
            readers[key] = [];
            // Loaded intervals come from the object's "1" to "7" properties, each a [start, end]
            // pair of minute counts.
            if (value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key.ToString(CultureInfo.InvariantCulture), out var intervals))
                foreach (var interval in intervals.EnumerateArray()) AddSlot(interval[0].GetInt32(), interval[1].GetInt32());
            // key % 7 maps 7 to DayOfWeek 0 (Sunday) and 1 to Monday.
            panel.Children.Add(UI.Text(CultureInfo.CurrentCulture.DateTimeFormat.GetDayName((DayOfWeek)(key % 7)), 14, true));
            panel.Children.Add(slots);
            // A new interval starts as 540 to 1020 minutes, shown as 09:00 to 17:00.
            panel.Children.Add(UI.Action("Add work interval", () => AddSlot(9 * 60, 17 * 60)));
            continue;

            void AddSlot(int start, int end)
            {
                var row = new Grid { ColumnSpacing = 6 };
                Enum.GetNames<DayOfWeek>().ToList()
                    .ForEach(_ => row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }));
                var from = UI.Entry("Start (HH:MM)", 5);
                // Minutes become HH:MM, e.g. 540 gives 540 / 60 = 9 and 540 % 60 = 0, so "09:00".
                from.Text = $"{start / 60:00}:{start % 60:00}";
                from.Header = null;
                var to = UI.Entry("End (HH:MM)", 5);
                to.Text = $"{end / 60:00}:{end % 60:00}";
                to.Header = null;
                var remove = UI.Button("✕");
                Grid.SetColumn(from, 0);
                Grid.SetColumn(to, 1);
                Grid.SetColumn(remove, 2);
                row.Children.Add(from);
                row.Children.Add(to);
                row.Children.Add(remove);
                // The times are parsed only when the reader runs, so edits made after the row was
                // added are picked up.
                Func<int[]> read = () => [UI.Clock(from, "Start"), UI.Clock(to, "End")];
                readers[key].Add(read);
                // The same delegate instance is removed, so only this row stops contributing to
                // the result.
                remove.Click += (_, _) =>
                {
                    slots.Children.Remove(row);
                    readers[key].Remove(read);
                };
                slots.Children.Add(row);
            }
        }

        return new PolicyInput(panel, () =>
        {
            var days = new SortedDictionary<int, int[][]>();
            // Days whose rows were all removed are left out of the result.
            foreach (var day in readers.Where(day => day.Value.Count != 0))
            {
                var ranges = day.Value
                    .Select(row => { var slot = row(); return (start: slot[0], end: slot[1]); })
                    .OrderBy(range => range.start)
                    .ToArray();
                // Checks run after sorting by start: 09:00–12:00 with 11:00–13:00 fails because
                // 11:00 is before 12:00, while 12:00–13:00 passes because touching ends are
                // allowed.
                if (ranges.Any(range => range.start > range.end) ||
                    ranges.Zip(ranges.Skip(1)).Any(pair => pair.Second.start < pair.First.end))
                {
                    throw new ArgumentException("Each day must have ordered non-overlapping work intervals.");
                }

                // Written as [start, end] pairs, the shape the schedule is read from, e.g.
                // 09:00–12:00 and 13:00–17:00 become [[540, 720], [780, 1020]].
                days[day.Key] = ranges.Select(range => new[] { range.start, range.end }).ToArray();
            }

            // The SortedDictionary puts day keys in ascending order, 1 to 7, whatever order rows
            // were added.
            return days.Count == 0 ? throw new ArgumentException("Add at least one work interval.") : days;
        });
    }

    private PolicyInput PolicyBands(JsonElement value)
    {
        var panel = new StackPanel { Spacing = 8 };
        // One reader per band row, kept in the order rows were added; the result keeps that order
        // without sorting or checking that bands join up.
        var rows = new List<Func<object>>();
        if (value.ValueKind == JsonValueKind.Array)
            foreach (var row in value.EnumerateArray())
                Add(row.GetProperty("lower_minor").GetInt64(),
                    row.GetProperty("upper_minor").ValueKind == JsonValueKind.Null ? null : row.GetProperty("upper_minor").GetInt64(),
                    row.GetProperty("rate_bps").GetInt64());
        // A new band starts at 0 with no upper bound and a 0 rate.
        return new PolicyInput(UI.Stack(panel, UI.Action("Add band", () => Add(0, null, 0))), () =>
        {
            var result = rows.Select(read => read()).ToArray();
            return result.Length == 0 ? throw new ArgumentException("Add at least one tax band.") : result;
        });

        void Add(long from, long? to, long basisPoints)
        {
            var lower = UI.Entry("From ZMW", 10);
            // Minor units are shown divided by 100, e.g. 500000 becomes "5000" and 2550 becomes
            // "25.5"; interpolation uses the current culture's decimal separator.
            lower.Text = $"{from / 100m:0.##}";
            // Every band gets an upper box; a band loaded with a null upper bound, like a new band
            // from Add band, starts with it blank, so it stays open-ended until a limit is typed.
            TextBox? upper = UI.Entry("To ZMW", 10);
            if (upper is not null && to is not null) upper.Text = $"{to.Value / 100m:0.##}";
            var rate = UI.Entry("Percent", 6);
            rate.Text = $"{basisPoints / 100m:0.##}";
            var remove = UI.Button("✕");
            var row = new Grid { ColumnSpacing = 6 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            if (upper is not null) row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Lower, upper and rate share the width equally and the remove button takes only what
            // it needs.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var column = 0;
            Grid.SetColumn(lower, column++);
            row.Children.Add(lower);
            if (upper is not null)
            {
                Grid.SetColumn(upper, column++);
                row.Children.Add(upper);
            }
            Grid.SetColumn(rate, column++);
            Grid.SetColumn(remove, column);
            row.Children.Add(rate);
            row.Children.Add(remove);
            // Each text box is parsed with 2 as the second argument to PolicyTermValues.Number,
            // matching the division by 100 used for display.
            Func<object> read = () =>
            {
                var lowerMinor = PolicyTermValues.Number(lower.Text, 2);
                // A blank upper box gives a null upper_minor, so the band stays open-ended.
                var upperMinor = upper is null || string.IsNullOrWhiteSpace(upper.Text) ? (long?)null : PolicyTermValues.Number(upper.Text, 2);
                var rateBps = PolicyTermValues.Number(rate.Text, 2);
                // The anonymous object's property names are the JSON names the bands are loaded
                // from.
                return new { lower_minor = lowerMinor, upper_minor = upperMinor, rate_bps = rateBps };
            };
            rows.Add(read);
            remove.Click += (_, _) =>
            {
                panel.Children.Remove(row);
                rows.Remove(read);
            };
            panel.Children.Add(row);
        }
    }

    private PolicyInput PolicyMappings(JsonElement value, PolicyTermLookups lookups, JsonElement schema)
    {
        var panel = new StackPanel { Spacing = 10 };
        var rows = new List<Func<object>>();
        // A null treatment string on a loaded row becomes "earning" and a null code becomes an
        // empty string.
        if (value.ValueKind == JsonValueKind.Array)
            foreach (var row in value.EnumerateArray())
                Add(row.GetProperty("component_id").GetInt64(), row.GetProperty("treatment").GetString() ?? "earning", row.GetProperty("code").GetString() ?? "");
        // A new mapping row starts with no component selected, "earning" as its treatment and an
        // empty code.
        return new PolicyInput(UI.Stack(panel, UI.Action("Map component", () => Add(null, "earning", ""))), () =>
        {
            var result = rows.Select(read => read()).ToArray();
            return result.Length == 0 ? throw new ArgumentException("Map at least one salary component.") : result;
        });

        void Add(long? componentId, string treatment, string code)
        {
            var grid = new Grid { ColumnSpacing = 6, RowSpacing = 6 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The component is matched by Id; a null id matches nothing, so the reader throws
            // until one is chosen.
            var component = new ComboBox { Header = "Component", ItemsSource = lookups.Components, SelectedItem = lookups.Components.FirstOrDefault(item => item.Id == componentId), DisplayMemberPath = nameof(PolicyTermComponent.Name), HorizontalAlignment = HorizontalAlignment.Stretch };
            // Treatment choices come from the field schema's enum (of its rows, when it describes a
            // list), so loaded treatments outside it show as unselected.
            var rowSchema = schema.ValueKind == JsonValueKind.Object && schema.TryGetProperty("items", out var items) ? items : schema;
            var treatments = rowSchema.ValueKind == JsonValueKind.Object && rowSchema.TryGetProperty("properties", out var properties) && properties.TryGetProperty("treatment", out var property) && property.TryGetProperty("enum", out var choices)
                ? choices.EnumerateArray().Select(choice => choice.GetString() ?? "").ToArray() : [];
            var kind = new ComboBox { Header = "Payroll treatment", ItemsSource = treatments, SelectedItem = treatment, HorizontalAlignment = HorizontalAlignment.Stretch };
            var source = new TextBox { Header = "Source code", Text = code, MaxLength = 80 };
            var remove = UI.Button("✕");
            Grid.SetColumn(component, 0);
            Grid.SetColumn(kind, 1);
            Grid.SetColumn(source, 2);
            grid.Children.Add(component);
            grid.Children.Add(kind);
            grid.Children.Add(source);
            // Both combo boxes must have a selection when read; the source code is trimmed and may
            // be empty.
            var readRow = () => new
            {
                component_id = ((PolicyTermComponent?)component.SelectedItem)?.Id ?? throw new ArgumentException("Choose a salary component."),
                treatment = kind.SelectedItem as string ?? throw new ArgumentException("Choose a payroll treatment."),
                code = source.Text.Trim()
            };
            rows.Add(readRow);
            remove.Click += (_, _) =>
            {
                panel.Children.Remove(grid);
                rows.Remove(readRow);
            };
            panel.Children.Add(UI.Stack(grid, remove));
        }
    }

    /// <summary>
    /// A blank optional box gives 0 without parsing; the last argument to ProductNumbers.Parse is
    /// true only for the "opening stock" label.
    /// </summary>
    private static decimal ProductNumber(TextBox box, string label, bool optional = false) =>
        optional && string.IsNullOrWhiteSpace(box.Text)
            ? 0m
            : ProductNumbers.Parse(box.Text, label, label == "opening stock");

    /// <summary>
    /// Marks the tab stale and reloads it now only when it is open, not mid-load and currently
    /// selected.
    /// </summary>
    private void ReloadWorkspace(WorkspacePage tab)
    {
        if (tab.Closed) return;
        tab.Stale = true;
        // A tab that is still loading is only flagged with ReloadRequested instead of starting a
        // second load.
        if (tab.Loading)
        {
            tab.ReloadRequested = true;
            return;
        }
        // An unselected tab is left stale and is not loaded here.
        if (WorkspaceTabs.SelectedItem == tab.Item)
        {
            selectedWorkspace = tab;
            LoadArea(tab);
        }
    }

    /// <summary>
    /// The title defaults to "Record" and the third argument is "resource/id", e.g. "employees/5".
    /// </summary>
    private void OpenRecord(string resource, long id, string? title = null) =>
        OpenWorkspace($"record:{resource}/{id}", title ?? "Record", $"{resource}/{id}", new RecordViewState(resource, id));

    private void OpenEmployeeEditor(BusinessRecord employee)
    {
        var key = $"employees/{employee.Id}";
        // An employee tab already open in view mode is switched in place to edit mode and marked
        // unloaded so its contents are rebuilt.
        if (workspaces.FirstOrDefault(item => item.Key == key)?.State is RecordViewState { Edit: false } state)
        {
            workspaces.First(item => item.Key == key).State = state with { Edit = true };
            workspaces.First(item => item.Key == key).Loaded = false;
            // A tab that is mid-load gets ReloadRequested so the switch to edit mode is not lost.
            if (workspaces.First(item => item.Key == key).Loading) workspaces.First(item => item.Key == key).ReloadRequested = true;
        }
        OpenWorkspace($"record:{key}", employee.Title, key,
            new RecordViewState("employees", employee.Id, null, Edit: true));
    }

    /// <summary>
    /// The third argument ends in a fresh Guid and the state gets another, so no two calls pass the
    /// same values.
    /// </summary>
    private void NewRecord(ResourceDefinition definition, Dictionary<string, JsonElement>? defaults = null, RecordSource? source = null, IReadOnlyList<RecordConnectionMetric>? summary = null)
    {
        OpenWorkspace(
            $"record:{definition.Key}/new",
            $"New {definition.Singular.ToLowerInvariant()}",
            $"{definition.Key}/new/{Guid.NewGuid()}",
            new RecordViewState(definition.Key, null, definition, true, Guid.NewGuid(), defaults, source, summary));
    }
}
