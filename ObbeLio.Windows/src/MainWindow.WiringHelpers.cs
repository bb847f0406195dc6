/*
 * Attaches event handlers and closures to MainWindow controls that are built elsewhere: the retail
 * workspace's search, adaptive layout and keyboard shortcuts; guards for dialog buttons, and
 * dialogs that save or report progress; readers that assemble company setup update payloads; and
 * payroll, compliance and resource navigation. Handlers share window state such as retailFocused,
 * selectedWorkspace, payrollPeriod and payrollTab. Tab-scoped handlers check tab ==
 * selectedWorkspace so that only the visible workspace reacts. Reader closures are evaluated when
 * the dialog is submitted, not when they are created.
 */
using ObbeLio.Core;
using ObbeLio.Windows.Controls;
using ObbeLio.Windows.Infrastructure;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using Windows.System;
using System.Globalization;

namespace ObbeLio.Windows;

public sealed partial class MainWindow : Window {
    /// <summary>
    /// Fetches page 1 of products matching q and maps each one to an option with an
    /// invariant-culture id and a "name · sku" label. The client is disposed once the list is
    /// built.
    /// </summary>
    static async Task<IReadOnlyList<FieldOption>> ProductOptionsAsync(NativeConnection owner, string q, CancellationToken ct) {
        using ObbeLioApi client = owner.Open();
        return (await client.ProductsAsync(q, 1, ct, null)).Data.Select(p => new FieldOption(p.Id.ToString(CultureInfo.InvariantCulture), p.Name + " · " + p.Sku)).ToArray();
    }

    /// <summary>
    /// While busy() returns true, the close button is cancelled so the dialog stays open during a
    /// running operation.
    /// </summary>
    static void GuardBusyDialog(ContentDialog dialog, Func<bool> busy) {
        dialog.CloseButtonClick += (_, e) => { if (busy()) e.Cancel = true; };
    }

    void WireRetailWorkspace(WorkspacePage tab, AutoSuggestBox search, RetailProductIndex index, Button focus, Grid workspace, Grid content, Border basketCard) {
        search.TextChanged += (_, args) => {
            // Suggestions (at most 8) are refreshed only for typed input, so programmatic changes
            // such as clearing the box after an add do not re-query the index.
            if (args.Reason == AutoSuggestionBoxTextChangeReason.UserInput) search.ItemsSource = index.Suggest(search.Text, 8);
        };
        search.QuerySubmitted += async (_, args) => {
            // A picked suggestion is added straight to the basket, then the box is cleared and
            // refocused for the next entry. Free text goes to a full search instead.
            if (args.ChosenSuggestion is ProductRow product) {
                await AddProduct(product);
                search.Text = "";
                search.Focus(FocusState.Programmatic);
            } else {
                await SearchRetail(tab, search, args.QueryText, index);
            }
        };
        focus.Click += (_, _) => {
            SetRetailFocus(!retailFocused);
            focus.Content = retailFocused ? "Exit full screen" : "Full screen";
            search.Focus(FocusState.Programmatic);
        };
        // A width of 0 means the scroll viewer is not measured yet and is treated as wide. For
        // example, at width 700 the layout is narrow: the minimum height is 630, column 1
        // collapses, and the basket moves to row 1, column 0. At 1000 the basket sits in column 1,
        // which is 2*, and the height is max(410, scroll height − 28).
        void layout() {
            double width = tab.Scroll.ActualWidth;
            bool narrow = width > 0 && width < 850;
            workspace.Height = Math.Max(narrow ? 630 : 410, tab.Scroll.ActualHeight - 28);
            content.ColumnDefinitions[1].Width = narrow ? new GridLength(0) : new GridLength(2, GridUnitType.Star);
            content.RowDefinitions[1].Height = narrow ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            Grid.SetColumn(basketCard, narrow ? 0 : 1);
            Grid.SetRow(basketCard, narrow ? 1 : 0);
        }
        // The handler is kept in a variable so Unloaded removes the same delegate it added.
        // Otherwise each reload would stack another SizeChanged subscription.
        SizeChangedEventHandler resize = (_, _) => layout();
        workspace.Loaded += (_, _) => {
            tab.Scroll.SizeChanged += resize;
            layout();
            // Focus goes to search only for the selected tab, and only when no other input already
            // has focus.
            if (tab == selectedWorkspace && !FocusedInput()) search.Focus(FocusState.Programmatic);
        };
        workspace.Unloaded += (_, _) => tab.Scroll.SizeChanged -= resize;
        // Escape leaves full screen only for the selected tab while it is in focus mode. Otherwise
        // it is left unhandled for other handlers.
        var exit = new KeyboardAccelerator { Key = VirtualKey.Escape, ScopeOwner = workspace };
        exit.Invoked += (_, args) => {
            if (tab != selectedWorkspace || !retailFocused) return;
            SetRetailFocus(false);
            focus.Content = "Full screen";
            args.Handled = true;
        };
        workspace.KeyboardAccelerators.Add(exit);
    }

    static void AddRetailMenuItem(MenuFlyout more, string label, Action action) {
        var item = new MenuFlyoutItem { Text = label };
        item.Click += (_, _) => action();
        more.Items.Add(item);
    }

    void AddRetailShortcut(WorkspacePage tab, Grid workspace, VirtualKey key, Action action) {
        var accelerator = new KeyboardAccelerator { Key = key, ScopeOwner = workspace };
        // Shortcuts are scoped to the workspace, but they still check selection, so hidden tabs
        // ignore them.
        accelerator.Invoked += (_, args) => {
            if (tab != selectedWorkspace) return;
            action();
            args.Handled = true;
        };
        workspace.KeyboardAccelerators.Add(accelerator);
    }

    void OpenRetailSales() => OpenWorkspace("retail-sales", "Sales & receipts", null, null);
    void OpenRetailShift() => OpenWorkspace("retail-shift", "My till", null, null);
    void OpenRetailSettings() => OpenWorkspace("retail-settings", "Retail settings", null, null);
    /// <summary>
    /// Checkout runs fire-and-forget and only when review is currently allowed.
    /// </summary>
    void ReviewRetailPayment() { if (CanReviewRetail) _ = Checkout(); }

    /// <summary>
    /// On the statutory step, empty strings are skipped so that a blank field means unchanged,
    /// while null (a cleared value) is still sent. For example, {a:"", b:null} gives {b:null}. When
    /// nothing remains, it throws instead of sending an empty update.
    /// </summary>
    static Func<object> SetupUpdate(CompanySetupState data, string step, Dictionary<string, Func<object?>> readers) => () => {
        var values = new Dictionary<string, object?>();
        foreach (var reader in readers) {
            var value = reader.Value();
            if (step == "statutory" && value is string text && text.Length == 0) continue;
            values[reader.Key] = value;
        }
        if (values.Count == 0) throw new ArgumentException("Enter an updated identifier or choose which saved value to clear.");
        return new { revision = data.Revision, step, values };
    };

    /// <summary>
    /// Blank or whitespace-only input becomes null, and any other text is trimmed.
    /// </summary>
    static Func<object?> TrimmedText(TextBox input) => () => string.IsNullOrWhiteSpace(input.Text) ? null : input.Text.Trim();

    static Func<object?> Confirmation(CheckBox confirm) => () => confirm.IsChecked ?? false;

    /// <summary>
    /// Checking clear disables the box and makes the reader return null. When unchecked, it returns
    /// the trimmed text, which may be empty.
    /// </summary>
    static Func<object?> ClearableText(TextBox value, CheckBox clear) {
        clear.Checked += (_, _) => value.IsEnabled = false;
        clear.Unchecked += (_, _) => value.IsEnabled = true;
        return () => clear.IsChecked == true ? null : value.Text.Trim();
    }

    /// <summary>
    /// The close button cancels the token. Progress&lt;int&gt; captures the current synchronization
    /// context, so progressBar updates are posted back to the thread that created it.
    /// </summary>
    static IProgress<int> CancellableProgress(ContentDialog dialog, CancellationTokenSource cancellation, ProgressBar progressBar) {
        dialog.CloseButtonClick += (_, _) => cancellation.Cancel();
        return new Progress<int>(value => progressBar.Value = value);
    }

    (Action Previous, Action Next) WorkIdPaging(WorkspacePage tab, WorkIdPage state, int page) {
        // Replaces the record state with a new page and reloads. The page number is not clamped
        // here.
        void go(int next) {
            tab.State = state with { Page = next };
            ReloadWorkspace(tab);
        }
        return (() => go(page - 1), () => go(page + 1));
    }

    Func<bool> WireSaveDialog(ContentDialog dialog, StackPanel fields, TextBlock feedback, NativeConnection connection, WorkspacePage tab, Func<ObbeLioApi, CancellationToken, Task> save, CancellationToken ct) {
        bool refresh = false;
        // Cancelling keeps the dialog open, and the deferral holds the button event until the
        // async save completes. The finally block always releases it.
        dialog.PrimaryButtonClick += async (_, args) => {
            args.Cancel = true;
            var deferral = args.GetDeferral();
            dialog.IsPrimaryButtonEnabled = false;
            fields.IsHitTestVisible = false;
            feedback.Text = "Saving…";
            try {
                // If the connection has changed or the tab has closed, nothing is saved.
                if (!SameConnection(connection) || tab.Closed) return;
                // Set before saving, so the returned function reports true once a save was
                // attempted, even if it failed.
                refresh = true;
                using (ObbeLioApi client = connection.Open()) {
                    await save(client, ct);
                    if (SameConnection(connection)) dialog.Hide();
                }
            } catch (ApiException e) when (e.StatusCode == 409) {
                feedback.Text = e.Message;
                dialog.CloseButtonText = "Close and refresh";
                fields.IsHitTestVisible = false;
            } catch (Exception e) when (e is not OutOfMemoryException) {
                feedback.Text = WorkIdError(e);
                dialog.IsPrimaryButtonEnabled = true;
                fields.IsHitTestVisible = true;
            } finally {
                deferral.Complete();
            }
        };
        return () => refresh;
    }

    void WirePayrollMonth(CalendarDatePicker month) {
        month.DateChanged += (_, _) => {
            // Reloads only when the year-month changes, so picking another day in the same month
            // does nothing.
            if (month.Date is DateTimeOffset date && date.ToString("yyyy-MM", CultureInfo.InvariantCulture) != payrollPeriod) {
                payrollPeriod = date.ToString("yyyy-MM", CultureInfo.InvariantCulture);
                LoadArea(null);
            }
        };
    }

    void OpenPayrollSettings() {
        Navigate("payroll");
        payrollTab = "settings";
        LoadArea(null);
    }

    void OpenComplianceCoverage(ComplianceCalendar data, long pack) => Coverage(pack, data.EffectiveDate, "compliance", null);

    static Action PickReminder(ContentDialog dialog, ComplianceReminder item, Action<ComplianceReminder> select) => () => {
        select(item);
        dialog.Hide();
    };

    /// <summary>
    /// Drops the first seven characters of the route. Shorter routes throw
    /// ArgumentOutOfRangeException.
    /// </summary>
    static Func<WorkspaceModule, bool> ModuleRoute(string route) => m => m.Key == route.Substring(7);
    /// <summary>
    /// Drops nine characters, the length of the "resource:" prefix that OpenResource uses.
    /// </summary>
    static Func<ResourceDefinition, bool> ResourceRoute(string route) => r => r.Key == route.Substring(9);
    static Func<ResourceDefinition, bool> InModule(WorkspaceModule module) => resource => resource.Module == module.Key;
    void OpenResource(ResourceDefinition resource) => OpenWorkspace("resource:" + resource.Key, resource.Title, null, null);

    static CheckBox ReconciliationChoice(string[] names, string key, int index) => new() { Content = names[index], Tag = key };

    static void ResetReconciliationReview(ref int generation, ref ComplianceReconciliationReview? review, CheckBox confirm, StackPanel results) {
        // Incrementing generation lets code holding the earlier value detect that the review was
        // reset.
        generation++;
        review = null;
        confirm.IsChecked = false;
        results.Children.Clear();
    }
}
