/*
 * Runs the return-and-refund flow for a retail sale. An editor dialog collects return quantities,
 * a reason, a refund method and a reference. A confirmation dialog then shows the server preview
 * and records the return. The loop shows the editor again after the user backs out of
 * confirmation. It stops when the connection changes, the tab closes, the editor is cancelled, or
 * the return is recorded. Shared state passes through the RetailReturnReview object, whose input
 * and preview are reset before each showing so an earlier result is never reused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ObbeLio.Core;
using ObbeLio.Windows.Infrastructure;

namespace ObbeLio.Windows;

public sealed partial class MainWindow {
    private async Task StartRetailReturn(NativeConnection owner, RetailSaleDetail sale, WorkspacePage tab) {
        var panel = new StackPanel { Spacing = 14 };
        var quantities = new List<(RetailSaleItem Item, NumberBox Box)>();
        // Only items with an unreturned quantity get a box, capped at what remains; for example,
        // quantity 5 with 2 refunded allows up to 3.
        foreach (var item in sale.Items.Where(i => i.Quantity > i.QuantityRefunded)) {
            var remaining = item.Quantity - item.QuantityRefunded;
            var box = new NumberBox { Header = "Quantity to return", Minimum = 0, Maximum = (double)remaining, Value = 0, SmallChange = 1, Width = 170 };
            ToolTipService.SetToolTip(box, "Up to three decimal places");
            quantities.Add((item, box));
            panel.Children.Add(UI.Panel(UI.Text(item.Name, 16, bold: true), UI.Muted("Remaining · " + remaining.ToString("0.###")), box));
        }
        // With nothing left to return, a notice is shown and no dialog is built.
        if (quantities.Count == 0) { await ShowNoticeAsync("Return items", "There are no items remaining to return."); return; }

        var reason = new TextBox { Header = "Reason", MaxLength = 255, AcceptsReturn = true, MinHeight = 70 };
        var methods = new[] { new RetailPaymentMethod("cash", "Cash"), new RetailPaymentMethod("card", "Card"), new RetailPaymentMethod("bank_transfer", "Bank transfer"), new RetailPaymentMethod("mobile_money", "Mobile money"), new RetailPaymentMethod("customer_credit", "Customer credit") };
        // The default refund method follows the sale's payment only when there is exactly one;
        // with none or several it falls back to cash.
        var source = sale.Payments.Count == 1 ? sale.Payments[0].Method : "cash";
        // These two methods are not in the list, so they map to mobile_money.
        if (source is "melopay" or "mobile_money_verified") source = "mobile_money";
        // FindIndex gives -1 for an unlisted method, and Math.Max turns that into index 0, which
        // selects Cash.
        var selected = Array.FindIndex(methods, candidate => candidate.Key == source);
        var method = new ComboBox { Header = "Refund method", ItemsSource = methods, DisplayMemberPath = nameof(RetailPaymentMethod.Name), SelectedIndex = Math.Max(0, selected), HorizontalAlignment = HorizontalAlignment.Stretch };
        // At first the reference box is visible only when the preselected method is not cash.
        var reference = new TextBox { Header = "Confirmed refund reference", MaxLength = 120, Visibility = methods[Math.Max(0, selected)].Key == "cash" ? Visibility.Collapsed : Visibility.Visible };
        var returnDialog = new RetailReturnDialog(source, reference, method, sale);
        method.SelectionChanged += returnDialog.MethodChanged;
        var feedback = UI.Muted("");
        panel.Children.Add(reason); panel.Children.Add(method); panel.Children.Add(reference); panel.Children.Add(UI.Action("Help", () => ProductHelp("pos-checkout"))); panel.Children.Add(feedback);
        var editor = new ContentDialog { XamlRoot = Root.XamlRoot, Title = "Return · " + sale.Reference, Content = new ScrollViewer { Content = panel, MaxHeight = 540 }, PrimaryButtonText = "Review refund", CloseButtonText = "Cancel" };
        // The review checks the quantities, reason and reference, then asks the server for a
        // preview; it closes the editor only once the preview has arrived.
        var review = new RetailReturnReview { window = this, owner = owner, editor = editor, sale = sale, tab = tab, quantities = quantities.Select(x => (x.Item, x.Box)).ToList(),
            reason = reason, method = method, reference = reference, feedback = feedback };
        editor.PrimaryButtonClick += review.Review;
        // The review's reviewing flag is copied in before GuardClose runs, so the guard sees the
        // current state.
        editor.CloseButtonClick += (sender, e) => { returnDialog.Reviewing = review.reviewing; returnDialog.GuardClose(sender, e); };
        while (SameConnection(owner) && !tab.Closed) {
            review.input = null; review.preview = null;
            await editor.ShowThemedAsync();
            if (review.input is not { } input || review.preview is not { } preview || !SameConnection(owner) || tab.Closed) return;

            // The revision and total from the preview travel with the input that is sent when the
            // return is recorded.
            input["revision"] = preview.Revision;
            input["expected_total"] = preview.Total;
            var confirmPanel = UI.Stack(UI.Text(Money.Format(preview.Total, sale.Currency), 28, bold: true), UI.Table(["Item", "Return quantity", "Refund"], preview.Items.Select(returnDialog.PreviewRow)), UI.Muted("Refund method · " + RetailMethod((string)input["refund_method"]!)));
            var result = UI.Muted(""); confirmPanel.Children.Add(result);
            var confirm = new ContentDialog { XamlRoot = Root.XamlRoot, Title = "Confirm return", Content = new ScrollViewer { Content = confirmPanel, MaxHeight = 500 }, PrimaryButtonText = "Record return & refund", CloseButtonText = "Back" };
            var confirmation = new ReturnConfirmation { confirm = confirm, result = result, review = review };
            confirm.CloseButtonClick += confirmation.KeepOpenWhileSaving;
            confirm.PrimaryButtonClick += async (_, e) => {
                // Cancelling keeps the dialog open, so errors stay visible in result; the dialog
                // closes only through Hide after success.
                e.Cancel = true;
                // The saving flag ignores repeat clicks while a request is in flight.
                if (confirmation.saving) return; confirmation.saving = true; result.Text = "";
                // The finally block completes the deferral and clears saving on both success and
                // failure.
                var deferral = e.GetDeferral();
                try {
                    // The refund is drawn from the cashier's open shift.
                    var shift = (await api.RetailShiftAsync(connectionLifetime.Token)).Shift?.Id ?? 0;
                    await Commands.RetailTask(owner, new RetailTaskRequest("return", shift, input, sale.Id), connectionLifetime.Token);
                    confirmation.completed = true; RetailChanged(); confirm.Hide();
                } catch (Exception ex) when (ex is not OutOfMemoryException) { result.Text = Friendly(ex); }
                finally { confirmation.saving = false; deferral.Complete(); }
            };
            await confirm.ShowThemedAsync();
            if (confirmation.completed) { ReloadWorkspace(tab); return; }
            // If the dialog closed without completing but a retail task is still pending, the
            // workspace is reloaded instead of showing the editor again.
            if (SameConnection(owner) && await Commands.PendingRetailTask(owner) is not null) { ReloadWorkspace(tab); return; }
            // Re-enabling the button lets the user review again on the next pass of the loop.
            editor.IsPrimaryButtonEnabled = true;
        }
    }

}
