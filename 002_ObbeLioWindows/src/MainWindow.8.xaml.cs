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
    private PolicyInput PolicyEditor(PolicyTermField field, PolicyTermLookups lookups)
    {
        // An override only wins when present and not JSON null; otherwise the inherited value is
        // shown.
        var value = field.HasOverride && field.OverrideValue is { ValueKind: not JsonValueKind.Null }
            ? field.OverrideValue.Value
            : field.InheritedValue;
        if (field.Type == "boolean")
        {
            var input = new CheckBox { Content = field.Title, IsChecked = value.ValueKind == JsonValueKind.True };
            return new PolicyInput(input, () => input.IsChecked == true);
        }
        if (field.Type == "choice")
        {
            // Null entries in the schema's choices become empty strings rather than being dropped.
            var choices = field.Schema.GetProperty("choices").EnumerateArray()
                .Select(value => value.GetString() ?? "")
                .ToArray();
            var input = new ComboBox { ItemsSource = choices, SelectedItem = value.GetString(), HorizontalAlignment = HorizontalAlignment.Stretch };
            return new PolicyInput(input, () => input.SelectedItem as string ?? throw new ArgumentException($"Choose {field.Title}."));
        }
        if (field.Type == "date")
        {
            var input = new CalendarDatePicker { Date = DateTimeOffset.TryParse(value.GetString(), out var date) ? date : null };
            // Dates are written as invariant yyyy-MM-dd regardless of the user's culture.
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
            return PolicyMappings(value, lookups);
        }
        if (field.Type == "tax_bands")
        {
            return PolicyBands(value);
        }
        if (field.Type is "occupational_pension_schemes" or "occupational_pension_memberships")
        {
            return PolicyPensions(value, lookups, field.Type == "occupational_pension_memberships");
        }
        // Remaining types are numeric scalars edited as text and parsed back to scaled integers.
        var text = new TextBox
        {
            Text = PolicyTermValues.Display(value, field.Type),
            MaxLength = 24,
            Header = field.Type == "money_minor" ? "ZMW" : field.Type == "rate_basis_points" ? "Percent" : field.Type == "units_milli" ? "Days" : null
        };
        // Decimal places per type: units_milli uses 3 (1.5 days is 1500), money_minor and
        // rate_basis_points use 2 (12.5 percent is 1250), anything else 0.
        return new PolicyInput(text, () => PolicyTermValues.Number(
            text.Text,
            field.Type == "units_milli"
                ? 3
                : field.Type is "money_minor" or "rate_basis_points" ? 2 : 0));
    }

    private PolicyInput PolicyWeek(JsonElement value)
    {
        var panel = new StackPanel { Spacing = 10 };
        var week = new TimeSlotReaders { readers = [] };
        for (var index = 1; index <= 7; index++)
        {
            var day = new TimeSlotList { slots = new StackPanel { Spacing = 6 }, index = index, owner = week };
            week.readers[index] = [];
            // Stored intervals are [start, end] pairs in minutes; a day with no property starts
            // with no rows.
            if (value.ValueKind == JsonValueKind.Object && value.TryGetProperty(index.ToString(CultureInfo.InvariantCulture), out var intervals))
                foreach (var interval in intervals.EnumerateArray()) day.Add(interval[0].GetInt32(), interval[1].GetInt32());
            // Keys run 1..7 and key % 7 maps 7 to 0 (Sunday), so 1 is Monday and 7 is Sunday.
            panel.Children.Add(UI.Text(CultureInfo.CurrentCulture.DateTimeFormat.GetDayName((DayOfWeek)(index % 7)), 14, true));
            panel.Children.Add(day.slots);
            // Each added interval defaults to 09:00–17:00, stored as minutes since midnight (540
            // to 1020).
            panel.Children.Add(UI.Action("Add work interval", day.AddDefault));
        }

        return new PolicyInput(panel, () =>
        {
            // Each day's intervals are read as they are saved: [start, end] pairs in minutes.
            var days = new SortedDictionary<int, int[][]>();
            foreach (var day in week.readers.Where(day => day.Value.Count != 0))
            {
                var ranges = day.Value.Select(read => read()).OrderBy(range => range[0]).ToArray();
                // Intervals are sorted by start first, so checking neighbours is enough to detect
                // overlap; touching intervals such as 540–720 and 720–1020 are allowed, and a
                // zero-length interval passes.
                if (ranges.Any(range => range[0] > range[1]) || ranges.Zip(ranges.Skip(1)).Any(pair => pair.Second[0] < pair.First[1]))
                    throw new ArgumentException("Each day must have ordered non-overlapping work intervals.");
                days[day.Key] = ranges;
            }
            // Days with no intervals are left out of the result instead of being written as empty
            // arrays.
            return days.Count == 0 ? throw new ArgumentException("Add at least one work interval.") : (object)days;
        });
    }

    private PolicyInput PolicyBands(JsonElement value)
    {
        var bands = new TaxBandList { panel = new StackPanel { Spacing = 8 }, rows = [] };
        // Amounts arrive in minor units and rates in basis points.
        if (value.ValueKind == JsonValueKind.Array)
            foreach (var row in value.EnumerateArray())
                bands.Add(row.GetProperty("lower_minor").GetInt64(),
                    row.GetProperty("upper_minor").ValueKind == JsonValueKind.Null ? null : row.GetProperty("upper_minor").GetInt64(),
                    row.GetProperty("rate_bps").GetInt64());
        return new PolicyInput(UI.Stack(bands.panel, UI.Action("Add band", bands.AddDefault)), () =>
        {
            var result = (object[])bands.Read();
            // Bands are saved in row order, without sorting or checks for gaps or overlaps.
            return result.Length == 0 ? throw new ArgumentException("Add at least one tax band.") : result;
        });
    }

    private PolicyInput PolicyMappings(JsonElement value, PolicyTermLookups lookups)
    {
        var mappings = new ComponentMappingList { lookups = lookups, panel = new StackPanel { Spacing = 10 }, rows = [] };
        // A missing treatment falls back to "earning" and a missing code to empty text.
        if (value.ValueKind == JsonValueKind.Array)
            foreach (var row in value.EnumerateArray())
                mappings.Add(row.GetProperty("component_id").GetInt64(), row.GetProperty("treatment").GetString() ?? "earning", row.GetProperty("code").GetString() ?? "");
        return new PolicyInput(UI.Stack(mappings.panel, UI.Action("Map component", mappings.AddDefault)), () =>
        {
            var result = (object[])mappings.Read();
            return result.Length == 0 ? throw new ArgumentException("Map at least one salary component.") : result;
        });
    }

    /// <summary>
    /// Only an optional box may be left blank, and it then counts as zero; the label "opening
    /// stock" is passed as a flag to the parser.
    /// </summary>
    private static decimal ProductNumber(TextBox box, string label, bool optional = false) =>
        optional && string.IsNullOrWhiteSpace(box.Text)
            ? 0m
            : ProductNumbers.Parse(box.Text, label, label == "opening stock");

    private void ReloadWorkspace(WorkspacePage tab)
    {
        if (tab.Closed) return;
        // Marked stale even when not reloaded now, so a tab that is not selected can refresh when
        // it is next shown.
        tab.Stale = true;
        // A reload during a load is deferred by flag rather than starting a second concurrent
        // load.
        if (tab.Loading)
        {
            tab.ReloadRequested = true;
            return;
        }
        if ((object)WorkspaceTabs.SelectedItem == tab.Item)
        {
            selectedWorkspace = tab;
            LoadArea(tab);
        }
    }

    private void OpenRecord(string resource, long id, string? title = null) =>
        OpenWorkspace($"record:{resource}/{id}", title ?? "Record", $"{resource}/{id}", new RecordViewState(resource, id));

    private void OpenEmployeeEditor(BusinessRecord employee)
    {
        var key = $"employees/{employee.Id}";
        // An already open read-only tab for this employee is switched to edit and marked unloaded,
        // so OpenWorkspace shows it in edit mode.
        if (workspaces.FirstOrDefault(item => item.Key == key)?.State is RecordViewState { Edit: false } state)
        {
            workspaces.First(item => item.Key == key).State = state with { Edit = true };
            workspaces.First(item => item.Key == key).Loaded = false;
            if (workspaces.First(item => item.Key == key).Loading) workspaces.First(item => item.Key == key).ReloadRequested = true;
        }
        OpenWorkspace($"record:{key}", employee.Title, key,
            new RecordViewState("employees", employee.Id, null, Edit: true));
    }

    private void NewRecord(ResourceDefinition definition, Dictionary<string, JsonElement>? defaults = null, RecordSource? source = null, IReadOnlyList<RecordConnectionMetric>? summary = null)
    {
        // The random tab key lets several new-record tabs for the same resource stay open side by
        // side.
        OpenWorkspace(
            $"record:{definition.Key}/new",
            $"New {definition.Singular.ToLowerInvariant()}",
            $"{definition.Key}/new/{Guid.NewGuid()}",
            new RecordViewState(definition.Key, null, definition, true, Guid.NewGuid(), defaults, source, summary));
    }
}
