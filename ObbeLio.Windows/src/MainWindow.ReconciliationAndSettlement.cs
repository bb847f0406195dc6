/*
 * Builds two parts of the main window. The first is a reconciliation panel that compares saved
 * payroll totals with an authority's acknowledged totals for one compliance deadline. The second
 * is a settlement section that shows the cash still owed or recovered after a correction.
 * ReconciliationControls holds the panel's state: Load fetches a comparison and the first history
 * page in parallel and renders both, and Prepare later turns the loaded review into a save
 * payload. Each asynchronous result is applied only if the token is not cancelled, the session
 * owner is unchanged and the generation still matches the request that produced it. AppendCash
 * rebuilds its container on every call and wires buttons to small action-holder objects.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ObbeLio.Core;
using ObbeLio.Windows.Controls;
using Orientation = Microsoft.UI.Xaml.Controls.Orientation;

namespace ObbeLio.Windows;

public sealed partial class MainWindow
{
    sealed partial class ReconciliationControls
    {
        public MainWindow window = null!;
        public ComplianceCalendar calendar = null!;
        public ComplianceDeadline item = null!;
        /// <summary>
        /// Shared by every request from this panel; once cancellation is requested, late results
        /// are discarded and the preview button is not re-enabled.
        /// </summary>
        public CancellationTokenSource cancel = null!;
        /// <summary>
        /// Compared with window.SessionOwner before any result is shown, so a response that arrives
        /// after the session changes is ignored.
        /// </summary>
        public string owner = "";
        /// <summary>
        /// Each Load increments this; a response is applied only while its captured value still
        /// equals this field, so a slower older request cannot overwrite a newer one.
        /// </summary>
        public int generation;
        /// <summary>
        /// Guards Load: a call made while one is running returns at once and is not queued.
        /// </summary>
        public bool loading;
        /// <summary>
        /// Stays null until a load succeeds, and is cleared at the start of each Load; Prepare
        /// depends on it.
        /// </summary>
        public ComplianceReconciliationReview? review;
        public ComboBox basis = null!;
        /// <summary>
        /// Each box's Tag holds the component string that is sent to the reconciliation request.
        /// </summary>
        public CheckBox[] choices = [];
        public StackPanel results = null!;
        public TextBox reason = null!;
        public CheckBox confirm = null!;
        public Button preview = null!;

        /// <summary>
        /// Clears saved, then adds one card per history row and a pager. own is the generation of
        /// the Load that fetched this page, and page changes reuse it, so a newer top-level Load
        /// makes them stale.
        /// </summary>
        void Show(ComplianceReconciliationHistory history, StackPanel saved, int own)
        {
            saved.Children.Clear();
            foreach (var row in history.Items)
            {
                saved.Children.Add(UI.Stack(
                    UI.Text($"#{row.Id} · {row.Status} · {row.Difference}", 16, true),
                    UI.Muted($"{row.CreatedAt} · {row.Basis}"),
                    UI.Text($"Payroll {row.PayrollTotal} · Acknowledged {row.AcknowledgedTotal}", 14),
                    UI.Muted(string.Join(", ", row.Components)),
                    UI.Text(row.Reason, 14)));
            }
            // Declared before assignment so the local Load function can capture both buttons and
            // disable them while a page is fetched.
            Button? previous = null;
            Button? next = null;
            previous = UI.Action("Previous", () => _ = Load(history.Page - 1), false);
            next = UI.Action("Next", () => _ = Load(history.Page + 1), false);
            // For example, page 1 of 3 disables Previous and enables Next, and page 3 of 3
            // disables Next.
            previous.IsEnabled = history.Page > 1;
            next.IsEnabled = history.Page < history.Pages;
            saved.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Children =
                {
                    previous, UI.Muted($"Page {history.Page} of {history.Pages} · {history.Count} records"), next
                }
            });

            async Task Load(int page)
            {
                previous.IsEnabled = false;
                next.IsEnabled = false;
                try
                {
                    // This local shadows the outer history; the catch below still reads the outer
                    // one to restore the buttons for the page already on screen.
                    var history = await window.api.ComplianceReconciliationHistoryAsync(
                        calendar.Period, item.Id, cancel.Token, page);
                    if (!cancel.IsCancellationRequested && owner == window.SessionOwner && own == generation)
                        Show(history, saved, own);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception failure) when (failure is not OutOfMemoryException)
                {
                    if (!cancel.IsCancellationRequested && owner == window.SessionOwner && own == generation)
                    {
                        // On failure the old rows stay in place and the error text is added below
                        // them.
                        saved.Children.Add(UI.Text(Friendly(failure), 14));
                        previous.IsEnabled = history.Page > 1;
                        next.IsEnabled = history.Page < history.Pages;
                    }
                }
            }
        }

        /// <summary>
        /// Throws ArgumentException unless the loaded review is complete, its acknowledgement is
        /// current, it is not already saved, the statement is confirmed and the notes are not
        /// blank.
        /// </summary>
        internal object Prepare()
        {
            if (review is not { Complete: true, AcknowledgementCurrent: true, SavedCurrent: false } ||
                confirm.IsChecked != true || string.IsNullOrWhiteSpace(reason.Text))
            {
                throw new ArgumentException(
                    "Compare the current amounts, check the statement and enter reconciliation notes.");
            }

            // The anonymous object takes its property names from the review members; Confirmed can
            // be fixed to true because the check above required it.
            return new
            {
                review.Period, review.ObligationId, review.Components, review.Basis, review.Revision,
                review.LatestId, Reason = reason.Text.Trim(), Confirmed = true
            };
        }

        internal async Task Load()
        {
            if (loading) return;
            loading = true;
            // Clears the confirmation and disables preview first, so a comparison that is being
            // replaced cannot be confirmed.
            confirm.IsChecked = false;
            preview.IsEnabled = false;
            // For example, generation 4 becomes 5, and this call owns 5 until another Load starts.
            int own = ++generation;
            review = null;
            results.Children.Clear();
            results.Children.Add(new WorkspaceSkeleton());
            try
            {
                var components = choices.Where(c => c.IsChecked == true).Select(c => (string)c.Tag).ToArray();
                // Thrown inside the try, so the general catch shows this message in results.
                if (components.Length == 0)
                    throw new ArgumentException("Choose the statutory amounts on this authority statement.");
                // Basis index 0 maps to "payroll_month" and any other index to "paid_month".
                Task<ComplianceReconciliationReview> reconciliation = window.api.ComplianceReconciliationAsync(
                    calendar.Period, item.Id, basis.SelectedIndex == 0 ? "payroll_month" : "paid_month",
                    components, cancel.Token);
                Task<ComplianceReconciliationHistory> history = window.api.ComplianceReconciliationHistoryAsync(
                    calendar.Period, item.Id, cancel.Token);
                // If either request faults, the exception reaches the catches and review stays
                // null.
                await Task.WhenAll(reconciliation, history);
                // A stale result returns without touching the UI; the finally block still resets
                // loading.
                if (cancel.IsCancellationRequested || owner != window.SessionOwner || own != generation) return;
                // The task has already completed, so this only unwraps its result.
                var current = await reconciliation;
                review = current;
                results.Children.Clear();
                results.Children.Add(UI.Columns((UI.Metric("Saved payroll", current.PayrollTotal,
                    $"{current.PayslipCount} payslips"), 1), (UI.Metric("Authority acknowledgement",
                        current.AcknowledgedTotal, current.Reference), 1)));
                // Underscores in the status are shown as spaces.
                results.Children.Add(UI.Text($"{current.Status.Replace('_', ' ')} · Difference {current.Difference}",
                    18, true));
                foreach (var metric in current.Metrics)
                    results.Children.Add(UI.Text($"{metric.Label} · {metric.Value}", 14));
                if (!current.AcknowledgementCurrent)
                    results.Children.Add(UI.Muted("The authority evidence needs review against its current source."));
                if (current.SavedCurrent) results.Children.Add(UI.Muted("This comparison is already recorded."));
                var saved = UI.Stack();
                results.Children.Add(new Expander
                {
                    Header = "Retained reconciliations", Content = saved, HorizontalAlignment = HorizontalAlignment.Stretch
                });
                Show(await history, saved, own);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception failure) when (failure is not OutOfMemoryException)
            {
                if (!cancel.IsCancellationRequested && owner == window.SessionOwner && own == generation)
                {
                    results.Children.Clear();
                    results.Children.Add(UI.Text(Friendly(failure), 14));
                }
            }
            finally
            {
                // Reset on every exit path so a later Load can run; preview stays disabled only
                // after cancellation.
                loading = false;
                if (!cancel.IsCancellationRequested) preview.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Clears body and leaves it empty when the correction is not approved and there is neither a
    /// settlement correction nor any history.
    /// </summary>
    void AppendCash(
        StackPanel body, CorrectionDetail data, CorrectionSettlement cash, CorrectionSettlementScope scope)
    {
        body.Children.Clear();
        if (data.Status != "approved" && cash.CorrectionId == null && cash.HistoryCount == 0)
            return;
        // The copy carries the new settlement, and actions hold it; latest falls back to this
        // correction's id.
        CorrectionDetail current = data with { Settlement = cash };
        var actions = new CorrectionSettlementActions { latest = cash.CorrectionId ?? data.Id, current = current, cash = cash, scope = scope };
        // The sign of OutstandingMinor picks the title, and the metric shows its absolute value in
        // major units: -12550 gives "Employee overpayment" with 125.50, and 0 gives "Settled".
        string title = cash.OutstandingMinor <0 ? "Employee overpayment"
            : cash.OutstandingMinor >0 ? "Additional pay due" : "Settled";
        body.Children.Add(UI.Text("Current settlement", 18, true));
        body.Children.Add(UI.Columns((UI.Metric(title, Money.Format(Math.Abs(cash.OutstandingMinor)
                / 100m), ""), 1), (UI.Metric("Net cash settled", cash.Settled, ""), 1)));
        // The link appears only when the settlement points to a different correction.
        if (cash.CorrectionId is { } latest && latest != data.Id)
            body.Children.Add(UI.Action(
                $"Open current correction #{latest}", actions.OpenLatest, false));
        if (cash.CanPreparePayment)
            body.Children.Add(UI.Action("Prepare additional salary", actions.OpenPayment));
        if (cash.CanRecordRecovery)
            body.Children.Add(UI.Action("Record received recovery", actions.OpenRecovery));
        var rows = UI.Stack();
        foreach (var row in cash.History)
        {
            var card = UI.Stack(UI.Text($"{(row.Kind == "payment" ? "Additional salary" : "Employee recovery")} · {row.Amount}",
                    16, true), UI.Muted($"{(row.PaymentHeld ? "Payment in progress" : row.Status)} · {row.PaidOn ?? row.CreatedAt}"),
                UI.Muted(row.Reference));
            // Ties this row to the shared settlement actions so its buttons can act on it.
            var entry = new CorrectionCashEntryActions { row = row, settlement = actions };
            if (row.CashPayslipId is { } open)
                card.Children.Add(UI.Action("Open payment", new CorrectionPayslipAction { payslip = open, entry = entry }.OpenPayslip, false));
            if (row.CanCancel)
                card.Children.Add(UI.Action("Cancel unpaid instruction", entry.CancelPayment, false));
            if (row.CanReverse)
                card.Children.Add(UI.Action("Correct receipt", entry.CorrectRecovery, false));
            rows.Children.Add(card);
        }
        // The pager and expander appear only when there is history; past page 1 the expander
        // opens, so paging keeps the list visible.
        if (cash.HistoryCount > 0)
        {
            var pages = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            if (cash.HistoryPage > 1) pages.Children.Add(UI.Action("Previous", actions.PreviousPage, false));
            pages.Children.Add(UI.Muted(
                $"Page {cash.HistoryPage} of {cash.HistoryPages} · {cash.HistoryCount} entries"));
            if (cash.HistoryPage < cash.HistoryPages) pages.Children.Add(UI.Action("Next", actions.NextPage, false));
            rows.Children.Add(pages);
            body.Children.Add(new Expander
            {
                Header = "Payment & recovery history", Content = rows,
                IsExpanded = cash.HistoryPage > 1, HorizontalAlignment = HorizontalAlignment.Stretch
            });
        }
        // The link needs pending payments and read permission for dalnomex-pay.
        if (cash.PendingPayments > 0 && Allowed("dalnomex-pay.read"))
            body.Children.Add(UI.Action("Open Dalnomex Pay", () =>
                scope.follow(scope.OpenDalnomexPay), false));
    }
}
