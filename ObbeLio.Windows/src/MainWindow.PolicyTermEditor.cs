/*
 * Builds editable rows for pension schemes or enrolments, reacts to read-cache change events
 * across the window's workspace pages, switches a grid of combo boxes between one and two columns
 * by width, and opens payroll help topics. Each pension row pairs an expander in the shared panel
 * with a reader closure in a shared list. The closures read their controls only when ReadAll runs,
 * so the result reflects the user's edits. Removing a row drops both its expander and its reader.
 * Cache events either reset, mark stale or notify pages, and an update may schedule one delayed
 * quiet reload of the selected page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ObbeLio.Core;
using ObbeLio.Windows.Appearance;

namespace ObbeLio.Windows;

public sealed partial class MainWindow : Window
{
	private sealed partial class PensionTermRows
	{
		public bool membership;
		public PolicyTermLookups lookups = null!;
		public StackPanel list = null!;
		public List<Func<object>> readers = [];

		/// <summary>
		/// Adds one control per field descriptor and one closure under that field's key. If two
		/// fields share a key, the later closure replaces the earlier one.
		/// </summary>
		internal void AddRow(JsonElement? initial)
		{
			StackPanel editor = new() { Spacing = 10 };
			Dictionary<string, Func<object>> values = [];
			foreach (PensionTermControl field in PensionTermControls.Fields(membership))
			{
				if (field.Kind == "boolean")
				{
					// The box is ticked only when the property exists and is the JSON literal
					// true. A missing property, false, or the string "true" all leave it unticked.
					bool isChecked = initial is { } source &&
						source.TryGetProperty(field.Key, out JsonElement flag) &&
						flag.ValueKind == JsonValueKind.True;
					CheckBox box = new()
					{
						Content = field.Label,
						IsChecked = isChecked
					};
					editor.Children.Add(box);
					values[field.Key] = () => box.IsChecked.GetValueOrDefault();
				}
				else if (field.Kind == "codes")
				{
					// The property must be a JSON array, or EnumerateArray throws. Null entries
					// become empty strings, which match no option.
					HashSet<string> selected = initial is { } source &&
						source.TryGetProperty(field.Key, out JsonElement codes)
							? codes.EnumerateArray().Select(c => c.GetString() ?? "").ToHashSet()
							: [];
					List<CheckBox> boxes = [];
					StackPanel group = UI.Stack([UI.Text(field.Label, 14, true)]);
					// "contractual_pay" always comes first, and Distinct drops any repeat from the
					// lookups. For example, lookups [basic, contractual_pay] gives
					// contractual_pay, then basic.
					foreach (string code in new[] { "contractual_pay" }.Concat(lookups.EarningCodes).Distinct())
					{
						CheckBox option = new()
						{
							Content = PensionTermControls.Label(code),
							Tag = code,
							IsChecked = selected.Contains(code)
						};
						group.Children.Add(option);
						boxes.Add(option);
					}
					editor.Children.Add(group);
					values[field.Key] = () => boxes
						.Where(b => b.IsChecked.GetValueOrDefault())
						.Select(b => (string)b.Tag)
						.ToArray();
				}
				else if (field.Kind is "choice" or "scheme" or "earning")
				{
					// A null scheme lookup yields an empty list rather than failing.
					KeyValuePair<string, string>[] choices = field.Kind == "scheme"
						? (lookups.PensionSchemes ?? []).Select(s => new KeyValuePair<string, string>(s.Code, s.Name)).ToArray()
						: field.Kind == "earning"
							? lookups.EarningCodes.Select(c => new KeyValuePair<string, string>(c, PensionTermControls.Label(c))).ToArray()
							: field.Choices.Select(c => new KeyValuePair<string, string>(c, PensionTermControls.Label(c))).ToArray();
					ComboBox box = new()
					{
						Header = field.Label,
						ItemsSource = choices,
						DisplayMemberPath = "Value",
						SelectedValuePath = "Key",
						SelectedValue = PensionTermControls.Text(initial, field),
						HorizontalAlignment = HorizontalAlignment.Stretch
					};
					editor.Children.Add(box);
					// Reading an unselected box throws ArgumentException. This escapes ReadAll, so
					// a single unset choice aborts the whole read.
					values[field.Key] = () => box.SelectedValue as string ??
						throw new ArgumentException("Choose " + field.Label + ".");
				}
				else
				{
					// Free text is limited to 191 characters and returned trimmed. Other kinds are
					// limited to 24 characters and parsed by PensionTermControls.Number only at
					// read time.
					TextBox box = new()
					{
						Header = field.Label,
						Text = PensionTermControls.Text(initial, field),
						MaxLength = field.Kind == "text" ? 191 : 24
					};
					editor.Children.Add(box);
					values[field.Key] = () =>
					{
						if (field.Kind != "text")
						{
							return PensionTermControls.Number(box.Text, field);
						}
						return box.Text.Trim();
					};
				}
			}

			// The header uses scheme_code in membership mode and name otherwise. A missing
			// property or JSON null falls back to the "New …" header.
			string? title = initial is { } current &&
				current.TryGetProperty(membership ? "scheme_code" : "name", out JsonElement name)
					? name.GetString()
					: null;
			Expander row = new()
			{
				Header = title ?? (membership ? "New enrolment" : "New scheme"),
				Content = editor,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				HorizontalContentAlignment = HorizontalAlignment.Stretch,
				IsExpanded = !initial.HasValue
			};
			// The same delegate instance is added and later removed, so removal matches this row's
			// reader by reference.
			Func<object> read = () => values.ToDictionary(p => p.Key, p => p.Value());
			editor.Children.Add(UI.Action(membership ? "Remove enrolment" : "Remove scheme", () =>
			{
				list.Children.Remove(row);
				readers.Remove(read);
			}, false));
			list.Children.Add(row);
			readers.Add(read);
		}

		internal void AddEmptyRow() => AddRow(null);

		/// <summary>
		/// Yields one dictionary per remaining row, in the order rows were added.
		/// </summary>
		internal object ReadAll() => readers.Select(read => read()).ToArray();
	}

	private sealed class ReadCacheChange
	{
		public ReadCacheEvent change = null!;
		public MainWindow window = null!;

		/// <summary>
		/// Denied cancels every page's work, replaces its content with an alert and clears
		/// verifiedAt. Invalidated marks every page stale. RefreshFailed shows a notice only on a
		/// loaded selected page. Updated marks matching pages stale and may reload the selected
		/// page.
		/// </summary>
		internal async void Handle()
		{
			if (change.State == ReadCacheEvent.Denied)
			{
				foreach (WorkspacePage page in window.workspaces)
				{
					page.Cancellation.Cancel();
					page.Loaded = false;
					page.Body.Children.Clear();
					page.Body.Children.Add(UI.Alert(
						"Access changed",
						"Refresh this workspace to use your current permissions.",
						InfoBarSeverity.Informational));
				}
				window.verifiedAt = default;
				return;
			}
			if (change.State == ReadCacheEvent.Invalidated)
			{
				foreach (WorkspacePage page in window.workspaces)
				{
					page.Stale = true;
				}
				return;
			}
			if (change.State == ReadCacheEvent.RefreshFailed)
			{
				WorkspacePage? selected = window.selectedWorkspace;
				if (selected != null && selected.Loaded)
				{
					window.SetNotice(selected, "Couldn’t refresh. Showing saved information.");
				}
				return;
			}
			if (change.State != ReadCacheEvent.Updated)
			{
				return;
			}
			foreach (WorkspacePage page in window.workspaces.Where(BelongsTo))
			{
				page.Stale = true;
			}
			WorkspacePage? current = window.selectedWorkspace;
			if (current == null || !current.Stale || !CanRefresh(current) || current.Loading)
			{
				return;
			}
			// Cancelling the previous source collapses a burst of updates within 200 ms into a
			// single load, driven by the latest event.
			window.quietRefresh?.Cancel();
			window.quietRefresh = new CancellationTokenSource();
			CancellationToken token = window.quietRefresh.Token;
			try
			{
				await Task.Delay(200, token);
				// These checks run again after the delay, so no load happens if the user switched
				// workspace or FocusedInput reports true.
				if (token.IsCancellationRequested ||
					!ReferenceEquals(current, window.selectedWorkspace) ||
					window.FocusedInput())
				{
					return;
				}
				await window.LoadArea(current);
			}
			catch (OperationCanceledException)
			{
			}
		}

		internal bool BelongsTo(WorkspacePage page) => ReadBelongsTo(page, change.Key);
	}

	private sealed class OptionGridLayout
	{
		public Grid grid = null!;
		public ComboBox[] options = null!;

		internal void GridSizeChanged(object sender, SizeChangedEventArgs args)
		{
			// At widths of 460 or more the second column takes a star share; below that it
			// collapses to zero width.
			bool wide = args.NewSize.Width >= 460;
			grid.ColumnDefinitions[1].Width = wide ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
			for (int index = 0; index < options.Length; index++)
			{
				// With five options, the wide layout gives columns 0,1,0,1,0 and rows 0,0,1,1,2.
				// The narrow layout gives rows 0 to 4 in column 0.
				Grid.SetColumn(options[index], wide ? index % 2 : 0);
				Grid.SetRow(options[index], wide ? index / 2 : index);
			}
			// In the wide layout rows from index ceil(n/2) on are collapsed to zero height, since wide
			// placement uses only rows 0 to ceil(n/2)-1; this assumes the grid has a row per
			// option.
			for (int index = 2; index < options.Length; index++)
			{
				// Rows 0 and 1 are never changed. For five options (5+1)/2 is 3, so rows 3 and 4
				// get zero height when wide and Auto when narrow.
				grid.RowDefinitions[index].Height = wide && index >= (options.Length + 1) / 2 ? new GridLength(0) : GridLength.Auto;
			}
		}
	}

	private sealed partial class PolicyTermEditor
	{
		public MainWindow window = null!;
		public PolicyTermForm model = null!;
		public CalendarDatePicker date = null!;
		public TextBox reason = null!;
		public List<(PolicyTermField, CheckBox, PolicyInput)> values = null!;
		public CalendarDatePicker until = null!;
		public ComboBox previous = null!;
		public Action refresh = null!;

		internal void OpenPublicHolidayHelp()
		{
			window.PayrollHelp("public-holidays");
		}

		internal void OpenTermHelp()
		{
			// The employee_finance category opens the pension-schemes topic, and every other
			// category opens payroll.
			window.PayrollHelp(model.Category == "employee_finance" ? "pension-schemes" : "payroll");
		}
	}
}
