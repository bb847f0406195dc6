/*
 * Scope objects in this file hold the state that WinUI event handlers and menu actions in
 * MainWindow need, so each handler is an instance method on a small object rather than a lambda.
 * The correction settlement scope loads one history page at a time. It uses its cancellation
 * token, session owner and a generation counter so that only the newest request of the same
 * session draws into the shared body panel. The action classes chain from payslip to cash entry to
 * settlement to that scope, which gives each of them the window and the follow callback. The
 * basket scopes check the window's busy flags before they change window.basket, then save it and
 * redraw. The coverage and employment scopes drive dialog inputs and pass decisions on to the
 * window.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ObbeLio.Core;
using ObbeLio.Windows.Controls;
using System.Text.Json;

namespace ObbeLio.Windows;

public sealed partial class MainWindow : Window
{
    private sealed partial class CorrectionSettlementScope
    {
        public MainWindow window = null!;
        public CorrectionDetail data = null!;
        /// <summary>
        /// Receives a function that starts a window task; every navigation action in this file is
        /// passed through it rather than called directly.
        /// </summary>
        public Action<Func<Task>> follow = null!;
        public CancellationToken ct;
        /// <summary>
        /// Compared with window.SessionOwner before drawing, so a response that arrives after the
        /// session owner changed is dropped.
        /// </summary>
        public string owner = "";
        public StackPanel body = null!;
        public Action<CorrectionSettlement> show = null!;
        /// <summary>
        /// Counts LoadPage calls; only the call holding the latest value may change the body after
        /// its await.
        /// </summary>
        public int generation;

        internal Task OpenDalnomexPay()
        {
            window.Navigate("dalnomex-pay");
            return Task.CompletedTask;
        }

        internal async Task LoadPage(int page)
        {
            // Example: page 2 is requested (generation 1), then page 3 (generation 2); if the page
            // 2 reply arrives last, 1 != 2 and it is ignored.
            int loading = ++generation;
            body.Children.Clear();
            body.Children.Add(new WorkspaceSkeleton());
            try
            {
                CorrectionSettlement settlement = await window.api.PayrollCorrectionSettlementAsync(data.Id, page, ct);
                if (!ct.IsCancellationRequested && owner == window.SessionOwner && loading == generation)
                {
                    show(settlement);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // The error view uses the same three checks, so a stale failure cannot replace a
                // newer page or skeleton.
                if (!ct.IsCancellationRequested && owner == window.SessionOwner && loading == generation)
                {
                    body.Children.Clear();
                    body.Children.Add(UI.Text(Friendly(ex), 14, false));
                    // Retrying calls LoadPage again with the same page, which takes a new
                    // generation and shows the skeleton again.
                    body.Children.Add(UI.Action("Try again", () => LoadPage(page), false));
                }
            }
        }
    }

    private sealed class CorrectionSettlementActions
    {
        public long latest;
        public CorrectionDetail current = null!;
        /// <summary>
        /// The settlement last shown; its HistoryPage is the base for moving back or forward one
        /// page.
        /// </summary>
        public CorrectionSettlement cash = null!;
        public CorrectionSettlementScope scope = null!;

        internal void OpenLatest() => scope.follow(() => scope.window.PayrollCorrectionDetail(latest));

        internal void OpenPayment() => scope.follow(() => scope.window.CorrectionPaymentForm(current));

        internal void OpenRecovery() => scope.follow(() => scope.window.CorrectionRecoveryForm(current));

        /// <summary>
        /// LoadPage catches its own failures, so the returned task is not awaited here.
        /// </summary>
        internal void PreviousPage() => scope.LoadPage(cash.HistoryPage - 1);

        internal void NextPage() => scope.LoadPage(cash.HistoryPage + 1);
    }

    private sealed class CorrectionCashEntryActions
    {
        public CorrectionCashEntry row = null!;
        public CorrectionSettlementActions settlement = null!;

        /// <summary>
        /// The same cancel form serves both entry actions; the last argument is false here and true
        /// for a recovery correction.
        /// </summary>
        internal void CancelPayment() => settlement.scope.follow(() => settlement.scope.window.CorrectionCancelForm(settlement.current, row, false));

        internal void CorrectRecovery() => settlement.scope.follow(() => settlement.scope.window.CorrectionCancelForm(settlement.current, row, true));
    }

    private sealed class CorrectionPayslipAction
    {
        public long payslip;
        public CorrectionCashEntryActions entry = null!;

        internal void OpenPayslip() => entry.settlement.scope.follow(() => entry.settlement.scope.window.ViewPayslip(payslip));
    }

    private sealed class DraftConflictScope
    {
        public PendingDraft conflict = null!;
        public MainWindow window = null!;

        internal async void SaveAsCopy()
        {
            try
            {
                // Produces a new draft id for the conflicting operation's content.
                Guid copy = await window.outbox.SaveConflictAsCopyAsync(conflict.OperationId, default);
                // Only when the open basket is the conflicting draft does it move to the copy and
                // get saved under the new id; otherwise only the label is refreshed.
                if (window.basketOperation == conflict.DraftId)
                {
                    window.basketOperation = copy;
                    await window.SaveBasket();
                }
                await window.UpdateConnectionLabel();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                window.ConnectionLabel.Text = "Could not resolve draft: " + Friendly(ex);
            }
        }
    }

    private sealed class BasketLineScope
    {
        public BasketLine line = null!;
        public MainWindow window = null!;

        internal async void Remove()
        {
            try
            {
                // Any pending basket change, uncertain sale, checkout or collection blocks
                // removal, and the line stays.
                if (window.changingRetailBasket || window.uncertainSale || window.checkoutBusy || window.retailCollectionPending)
                {
                    return;
                }
                // Removes every line with this product id, not only the line this scope was built
                // for.
                window.basket.RemoveAll(x => x.ProductId == line.ProductId);
                await window.SaveBasket();
                window.DrawBasket();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                window.ConnectionLabel.Text = "Draft could not be saved: " + Friendly(ex);
            }
        }
    }

    private sealed class BasketQuantityScope
    {
        public NumberBox quantity = null!;
        public TextBlock lineTotal = null!;
        public BasketLineScope line = null!;

        internal async void QuantityChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
        {
            MainWindow window = line.window;
            try
            {
                int index = window.basket.FindIndex(x => x.ProductId == line.line.ProductId);
                // A product no longer in the basket, or any busy flag, leaves the stored quantity
                // untouched.
                if (index < 0 || window.changingRetailBasket || window.uncertainSale || window.checkoutBusy || window.retailCollectionPending)
                {
                    return;
                }
                // An empty NumberBox reports NaN; the box is reset to the stored quantity instead
                // of saving.
                if (double.IsNaN(args.NewValue) || double.IsInfinity(args.NewValue))
                {
                    quantity.Value = (double)window.basket[index].Quantity;
                    return;
                }
                decimal value = (decimal)args.NewValue;
                // Example: 1.2345 rounds to 1.235, which differs from the value, so it is
                // rejected; 0.0005 is below the minimum.
                if (value < 0.001m || value > 100000m || decimal.Round(value, 3) != value)
                {
                    quantity.Value = (double)window.basket[index].Quantity;
                    window.ConnectionLabel.Text = "Use a quantity from 0.001 to 100000 with up to three decimal places.";
                    return;
                }
                // Resetting quantity.Value fires this handler again with the stored value; this
                // check makes that pass return without saving.
                if (window.basket[index].Quantity == value)
                {
                    return;
                }
                // Replaces the record with a copy, since basket lines are changed with a with
                // expression.
                window.basket[index] = window.basket[index] with { Quantity = value };
                await window.SaveBasket();
                window.UpdateTotal();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                window.ConnectionLabel.Text = "Draft could not be saved: " + Friendly(ex);
            }
        }

        internal void QuantityEdited(NumberBox sender, NumberBoxValueChangedEventArgs args) => RefreshLineTotal();

        internal void DiscountEdited(NumberBox sender, NumberBoxValueChangedEventArgs args) => RefreshLineTotal();

        /// <summary>
        /// The total comes from the stored basket line, so while edits are unsaved it shows the
        /// last saved quantity and discount.
        /// </summary>
        internal void RefreshLineTotal()
        {
            BasketLine? item = line.window.basket.FirstOrDefault(item => item.ProductId == line.line.ProductId);
            if (item is not null)
            {
                lineTotal.Text = Money.Format(Money.Calculate([item], 0).Total);
            }
        }
    }

    private sealed class BasketDiscountScope
    {
        public NumberBox discount = null!;
        public BasketQuantityScope quantity = null!;

        internal async void DiscountChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
        {
            MainWindow window = quantity.line.window;
            try
            {
                int index = window.basket.FindIndex(x => x.ProductId == quantity.line.line.ProductId);
                if (index < 0 || window.changingRetailBasket || window.uncertainSale || window.checkoutBusy || window.retailCollectionPending)
                {
                    return;
                }
                if (double.IsNaN(args.NewValue) || double.IsInfinity(args.NewValue))
                {
                    // The discount is stored in basis points and shown as a percent, for example
                    // 1250 shows as 12.5.
                    discount.Value = window.basket[index].DiscountBasisPoints / 100d;
                    return;
                }
                decimal value = (decimal)args.NewValue;
                // Accepts 0 to 100 with at most two decimal places; 12.345 is rejected and the
                // stored discount is restored.
                if (value < 0m || value > 100m || decimal.Round(value, 2) != value)
                {
                    discount.Value = window.basket[index].DiscountBasisPoints / 100d;
                    return;
                }
                // With at most two decimals the product is exact, so 12.5 becomes 1250 with no
                // truncation.
                int basisPoints = (int)(value * 100m);
                if (window.basket[index].DiscountBasisPoints == basisPoints)
                {
                    return;
                }
                window.basket[index] = window.basket[index] with { DiscountBasisPoints = basisPoints };
                await window.SaveBasket();
                window.UpdateTotal();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                window.ConnectionLabel.Text = "Discount could not be saved: " + Friendly(ex);
            }
        }
    }

    private sealed class CoverageSelectionScope
    {
        public ContentDialog dialog = null!;
        public List<(CoverageRule Rule, CheckBox Check)> selections = [];

        internal void SelectionChecked(object sender, RoutedEventArgs args)
        {
            // The primary button is enabled only while at least one rule is checked; both handlers
            // apply the same test.
            dialog.IsPrimaryButtonEnabled = selections.Any(v => v.Check.IsChecked == true);
        }

        internal void SelectionUnchecked(object sender, RoutedEventArgs args)
        {
            dialog.IsPrimaryButtonEnabled = selections.Any(v => v.Check.IsChecked == true);
        }
    }

    private sealed class CoverageFactScope
    {
        public string kind = "";
        public ComboBox type = null!;
        public TextBox text = null!;
        public ComboBox yesNo = null!;

        /// <summary>
        /// Matches a fact type to the kind this scope was created for.
        /// </summary>
        internal bool IsKind(CoverageFactType t) => t.Key == kind;

        internal void UpdateInputs()
        {
            // A boolean type shows the yes/no box in place of the text box; every other key, or no
            // selection, shows the text box.
            bool boolean = (type.SelectedItem as CoverageFactType)?.Key == "boolean";
            text.Visibility = boolean ? Visibility.Collapsed : Visibility.Visible;
            yesNo.Visibility = boolean ? Visibility.Visible : Visibility.Collapsed;
        }

        internal void TypeChanged(object sender, SelectionChangedEventArgs args) => UpdateInputs();

        internal object ReadValue()
        {
            // A type the rule declares is read as declared, whether or not the (hidden) type list
            // offers it; the list is read only where the user chooses the type.
            string? key = type.Visibility == Visibility.Visible ? (type.SelectedItem as CoverageFactType)?.Key : kind;
            if (key is null)
            {
                throw new ArgumentException("Choose a fact type.");
            }
            // Durations are parsed by the pension term controls rather than by CoverageFactValues.
            if (key == "duration") return PensionTermControls.Duration(text.Text, true)!;
            // For booleans, index 1 reads as "true", index 2 as "false", and any other index as an
            // empty string.
            return CoverageFactValues.Read(key, key == "boolean" ? yesNo.SelectedIndex == 1 ? "true" : yesNo.SelectedIndex == 2 ? "false" : "" : text.Text);
        }
    }

    private sealed class EmploymentCaseScope
    {
        public MainWindow window = null!;
        public EmploymentCaseData data = null!;
        public string employee = "";
        public PendingEmployment pending = null!;

        internal void OpenEmployee() => window.OpenRecord("employees", data.EmployeeId, employee);

        /// <summary>
        /// Opens the employee's salary record through the window's generic record action, with no
        /// extra arguments.
        /// </summary>
        internal void OpenSalary() => window.FollowRecordAction(new RecordConnectionAction("salary", "Salary & payroll", "salary", "employees", data.EmployeeId, new Dictionary<string, JsonElement>(), "", null, null));

        internal void RecordReview() => window.EmploymentDecision(data, "record_review");

        /// <summary>
        /// Each menu item gets its own decision scope, so every click carries the action string it
        /// was added with.
        /// </summary>
        internal void AddDecision(MenuFlyout decisions, string title, string action)
        {
            var decision = new EmploymentDecisionScope { employment = this, action = action };
            var item = new MenuFlyoutItem { Text = title };
            item.Click += decision.OnDecision;
            decisions.Items.Add(item);
        }

        /// <summary>
        /// Recovery and stop both go through RecoverEmployment; only the flag differs, false here
        /// and true in StopEmployment.
        /// </summary>
        internal void RecoverEmployment() => window.RecoverEmployment(pending, false);

        internal void StopEmployment() => window.RecoverEmployment(pending, true);
    }

    private sealed partial class EmploymentDecisionScope
    {
        /// <summary>
        /// Set by AddDecision to the action for the menu item this scope belongs to.
        /// </summary>
        public string action = "";
        public EmploymentCaseScope employment = null!;
    }
}
