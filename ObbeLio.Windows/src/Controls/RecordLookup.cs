/*
 * A search-and-pick control that keeps either one chosen record option or a list of them, and
 * shows a list as removable rows under the search box. Typing schedules a delayed fetch through
 * the supplied callback. Submitting without a chosen suggestion fetches at once with an empty
 * query. Every fetch shares one token source, so a newer one cancels the older. Each selection
 * change re-renders and raises Changed, and Value reads the selection back.
 */
using Microsoft.UI.Xaml.Controls;
using ObbeLio.Core;

namespace ObbeLio.Windows.Controls;

internal sealed class RecordLookup : UserControl
{
    private readonly AutoSuggestBox search = new() { PlaceholderText = "Search to choose", DisplayMemberPath = "Label" };
    private readonly StackPanel chips = new() { Spacing = 6 };
    private readonly List<FieldOption> selected = [];
    private readonly bool multiple;
    private readonly Func<string, CancellationToken, Task<IReadOnlyList<FieldOption>>> fetch;
    /// <summary>
    /// Token source of the latest fetch; it is replaced on every refresh and cancelled on unload.
    /// </summary>
    private CancellationTokenSource? debounce;

    public event EventHandler? Changed;

    // Record search inputs return one value for single-value fields and a value array for collections.
    public object? Value => multiple ? selected.Select(option => option.Value).ToArray() : selected.FirstOrDefault()?.Value;

    public void ReplaceSelection(IEnumerable<FieldOption> choices)
    {
        selected.Clear();
        // In single mode only the first choice is kept, so passing three options stores one.
        selected.AddRange(multiple ? choices : choices.Take(1));
        Render();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public RecordLookup(
        string label,
        bool multiple,
        IReadOnlyList<FieldOption> initial,
        IReadOnlyList<FieldOption> options,
        Func<string, CancellationToken, Task<IReadOnlyList<FieldOption>>> fetch)
    {
        this.multiple = multiple;
        this.fetch = fetch;
        selected.AddRange(initial);
        search.Header = label;
        search.ItemsSource = options;
        search.QueryIcon = new FontIcon { Glyph = "\uE70D" };
        Content = UI.Stack(search, chips);
        Render();
        search.SuggestionChosen += (_, args) =>
        {
            if (args.SelectedItem is not FieldOption choice) return;
            if (!multiple) selected.Clear();
            // Duplicates are matched by Value, so choosing an option already listed changes
            // nothing. In single mode the clear above runs first, so the choice always goes in.
            if (selected.All(option => option.Value != choice.Value)) selected.Add(choice);
            // Multiple mode empties the box so the next search starts fresh.
            search.Text = multiple ? "" : choice.Label;
            Render();
            Changed?.Invoke(this, EventArgs.Empty);
        };
        search.TextChanged += async (_, args) =>
        {
            // Text set by code, such as by Render, is ignored here, so those assignments neither
            // clear the selection nor trigger a fetch.
            if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput) return;
            // In single mode, editing the text drops the earlier choice because the shown text no
            // longer matches it.
            if (!multiple && selected.Count > 0)
            {
                selected.Clear();
                Changed?.Invoke(this, EventArgs.Empty);
            }

            await RefreshChoices(browse: false);
        };
        search.QuerySubmitted += async (_, args) =>
        {
            // Submitting with no chosen suggestion browses, which skips the delay and sends an
            // empty query.
            if (args.ChosenSuggestion is null) await RefreshChoices(browse: true);
        };
        // Cancelling the trailing search prevents a background response from touching a detached field.
        Unloaded += (_, _) => debounce?.Cancel();
    }

    private async Task RefreshChoices(bool browse)
    {
        // Cancelling first makes any earlier pending delay or fetch throw
        // OperationCanceledException, which is swallowed. For example, if "a" then "ab" are typed
        // within 280 ms, only the "ab" request updates the list.
        debounce?.Cancel();
        debounce?.Dispose();
        debounce = new CancellationTokenSource();
        var ct = debounce.Token;
        try
        {
            if (!browse) await Task.Delay(280, ct);
            var filtered = await fetch(browse ? "" : search.Text.Trim(), ct);
            // The callback may finish without observing the token, so a superseded result is
            // discarded here.
            ct.ThrowIfCancellationRequested();
            search.ItemsSource = filtered;
            search.PlaceholderText = filtered.Count > 0 ? "Search to choose" : "No matching records";
            search.IsSuggestionListOpen = true;
        }
        catch (OperationCanceledException) { }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            search.ItemsSource = Array.Empty<FieldOption>();
            search.PlaceholderText = "Search unavailable. Try again.";
        }
    }

    private void Render()
    {
        chips.Children.Clear();
        if (!multiple)
        {
            // Single mode shows the selection as the box text, or an empty box when nothing is
            // chosen.
            search.Text = selected.FirstOrDefault()?.Label ?? "";
            return;
        }
        foreach (var choice in selected.ToArray())
            chips.Children.Add(UI.Columns((UI.Text(choice.Label), 1), (UI.Action("Remove", () =>
            {
                // Remove deletes every entry sharing this Value, then rebuilds the rows and raises
                // Changed.
                selected.RemoveAll(option => option.Value == choice.Value);
                Render();
                Changed?.Invoke(this, EventArgs.Empty);
            }, primary: false), 1)));
    }
}
