/*
 * Handles the payment side of the sell tab: a dialog listing pending online customer payments, one
 * of which can be opened for collection, and the checkout payment step that temporarily replaces
 * the till. The payment step builds its controls and hands them to a RetailPaymentForm that reacts
 * to method and tendered-amount changes. It then waits on a TaskCompletionSource, and the till's
 * original children are put back once that completes. Confirm takes one of three routes: the
 * online payment hand-off, a customer-credit sale, or a direct sale through Commands.Sell. A
 * failure after a sale may have reached the server saves the basket as uncertain instead of
 * showing an inline error.
 */
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using ObbeLio.Core;
using ObbeLio.Windows.Infrastructure;

namespace ObbeLio.Windows;

public sealed partial class MainWindow {
    /// <summary>
    /// Lists unrecorded customer payments, newest first. Picking one closes the list and then opens
    /// that payment.
    /// </summary>
    private async Task ShowPendingRetailBills() {
        // Without a signed-in session there is nothing to list.
        if (session is null) return;
        var owner = CaptureConnection();
        var bills = await Commands.PendingRetailCollections(owner);
        // If the user switched connection during the fetch, the bills belong to another session
        // and are dropped.
        if (!SameConnection(owner)) return;
        var list = UI.Stack(UI.Text("Pending customer payments", 20, bold: true));
        var dialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = "Dalnomex Pay", Content = new ScrollViewer { Content = list, MaxHeight = 500 }, CloseButtonText = "Close" };
        // The picker holds the dialog, so choosing an entry can close the list and leave the
        // selection for afterwards.
        var picker = new PendingCollectionPicker { dialog = dialog };
        // Each entry shows the expected total and its creation time in local time, such as "05 Mar
        // 14:30".
        foreach (var item in bills.OrderByDescending(p => p.CreatedAt))
            list.Children.Add(UI.Action(Money.Format(item.ExpectedTotal) + " · " + item.CreatedAt.ToLocalTime().ToString("dd MMM HH:mm"), new PendingCollectionChoice { item = item, picker = picker }.Choose));

        if (bills.Count == 0) list.Children.Add(UI.Muted("All customer payments have been recorded."));
        await dialog.ShowThemedAsync();
        // The chosen payment opens only after the list dialog has closed, because two
        // ContentDialogs cannot be shown at once.
        if (picker.selected is { } selected && SameConnection(owner)) { await CollectRetailOnline(owner, selected); DrawBasket(); }
    }

    /// <summary>
    /// The payment step of a checkout: it replaces the till in the sell tab until the sale is
    /// completed, handed to Dalnomex Pay, or the cashier goes back (Back or Escape).
    /// </summary>
    private async Task OpenRetailPaymentWorkspace(NativeConnection owner, Guid operation, RetailWorkspace retail, IReadOnlyList<RetailLine> lines, RetailQuote quote) {
        // Runs only when the selected workspace is the sell route. Otherwise nothing is shown.
        if (selectedWorkspace is not { Route: "sell" } tab) return;
        // Completing this task ends the payment step and restores the till.
        var complete = new TaskCompletionSource();
        var tendered = new TextBox { Header = "Cash received · ZMW", MaxLength = 15 };
        var status = UI.Muted("");
        var confirm = UI.Button("Complete sale", true);
        var editorHost = UI.Stack();
        var feedback = new InfoBar { Severity = InfoBarSeverity.Error, IsOpen = false };
        var methods = new List<string> { "Cash", "Card", "Bank transfer", "Split payment" };
        // Customer credit is offered only when the workspace has at least one customer. The online
        // method is always added last.
        if (retail.Customers is { Count: > 0 }) methods.Add("Customer credit");
        methods.Add("Dalnomex Pay");
        var method = new ComboBox { Header = "Payment method", ItemsSource = methods, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        var reference = new TextBox { Header = "Transaction reference", MaxLength = 120 };
        var back = UI.Button("Back   Esc");
        // A walk-in entry with id 0 is placed first, so the default selection means no customer.
        var customers = new[] { new RetailCustomer(0, "Walk-in customer", "") }.Concat(retail.Customers ?? []).ToArray();
        var customer = new ComboBox { Header = "Customer", ItemsSource = customers, DisplayMemberPath = nameof(RetailCustomer.Name), SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        var note = new TextBox { Header = "Sale note", MaxLength = 1000 };
        var form = new RetailPaymentForm(complete, tendered, status, confirm, quote, editorHost, feedback, method, reference, back);
        method.SelectionChanged += form.MethodChanged;
        tendered.TextChanged += form.TenderedChanged;
        back.Click += (_, _) => form.Cancel();
        confirm.Click += async (_, _) => {
            if (form.Busy) return;
            // The walk-in entry, or anything with an id that is not positive, becomes a null
            // customer id.
            long? customerId = customer.SelectedItem is RetailCustomer { Id: > 0 } chosen ? chosen.Id : null;
            var choice = method.SelectedItem as string;
            try {
                if (choice == "Dalnomex Pay") {
                    // The payment step closes first, because the request dialog and the collection
                    // dialog that follows are shown over the till.
                    complete.TrySetResult();
                    await DalnomexPayRetailQuoteAsync(customerId, owner, form.Quote, lines, retail, note.Text.Trim());
                    if (SameConnection(owner)) DrawBasket();
                    return;
                }
                // A zero-total sale chosen as customer credit skips this path and is recorded as
                // cash below.
                if (choice == "Customer credit" && form.Quote.Total > 0) {
                    form.Busy = true; confirm.IsEnabled = false; feedback.IsOpen = false;
                    await RecordRetailSaleWithCustomer(customerId, owner, form.Quote, lines, retail, note.Text.Trim());
                    complete.TrySetResult();
                    return;
                }
                var total = form.Quote.Total;
                IReadOnlyList<RetailPayment>? payments = null;
                // A zero total always records as cash with 0 received, whatever method was picked.
                // Cash accepts only digits and a decimal point, so "50.5" parses, while "1,000" or
                // empty text throws and the error is shown in the feedback bar.
                var (key, received) = choice switch {
                    _ when total == 0 => ("cash", 0m),
                    "Cash" => ("cash", decimal.Parse(tendered.Text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture)),
                    "Card" => ("card", total),
                    "Bank transfer" => ("bank_transfer", total),
                    _ => ("split", total)
                };
                // Card and bank transfer record one payment for the full total, and the form
                // requires a reference for it.
                if (key is "card" or "bank_transfer") payments = [new RetailPayment(key, total, null, form.RequireReference())];
                if (key == "split") {
                    // The split amounts must match the total exactly, so 60 and 30 against a total
                    // of 100 are refused before anything is sent.
                    payments = form.Editors.Select(editor => editor.Read()).ToArray();
                    if (payments.Sum(payment => payment.Amount) != total) throw new ArgumentException("The payments must add up to " + Money.Format(total) + ".");
                }
                // Busy is set just before the sale request, so the catch below treats only
                // failures from here on as possibly reaching the server.
                form.Busy = true; confirm.IsEnabled = false; feedback.IsOpen = false;
                var receipt = await Commands.Sell(owner, operation, new RetailCheckoutRequest(form.Quote.Quote, lines, key, received, note.Text.Trim(), customerId, payments), connectionLifetime.Token);
                if (!SameConnection(owner)) return;
                // The completed sale is finished locally before the till returns and the retail
                // views refresh.
                await FinishLocalSale(owner, receipt);
                complete.TrySetResult();
                RetailChanged();
                await ShowNoticeAsync("Sale completed", receipt.Reference + "\nChange · " + Money.Format(receipt.Change));
            } catch (Exception error) when (error is not OutOfMemoryException) {
                // A sale that may have reached the server locks the basket until Check sale
                // confirms its result.
                if (form.Busy && SameConnection(owner) && await Commands.PendingSale(owner) is not null) {
                    // The basket is saved and marked uncertain, and the payment step closes, so
                    // the same sale cannot be sent again.
                    uncertainSale = true; await SaveBasket(); complete.TrySetResult();
                    await ShowNoticeAsync("Sale needs checking", Friendly(error));
                    return;
                }
                feedback.Message = Friendly(error); feedback.IsOpen = true;
            } finally { form.Busy = false; confirm.IsEnabled = true; }
        };
        var panel = UI.Stack(UI.PageTitle("Payment"), UI.Text(Money.Format(quote.Total), 28, true),
            UI.Muted($"Subtotal {Money.Format(quote.Subtotal)} · Discount {Money.Format(quote.Discount)} · Tax {Money.Format(quote.Tax)}"),
            method, editorHost, customer, note, feedback, UI.Columns((back, 1), (confirm, 2)));
        // Scoped to the payment panel, so Escape goes back only while this panel has focus.
        var escape = new KeyboardAccelerator { Key = global::Windows.System.VirtualKey.Escape, ScopeOwner = panel };
        escape.Invoked += form.EscapeInvoked;
        panel.KeyboardAccelerators.Add(escape);
        panel.Loaded += form.FocusBack;
        form.ShowMethod();
        // The till's children are copied before they are cleared, so they can be put back
        // afterwards.
        var till = tab.Body.Children.ToArray();
        tab.Body.Children.Clear(); tab.Body.Children.Add(panel);
        // The finally block restores the till even if waiting on the task throws.
        try { await complete.Task; }
        finally {
            tab.Body.Children.Clear();
            foreach (var child in till) tab.Body.Children.Add(child);
        }
    }
}
