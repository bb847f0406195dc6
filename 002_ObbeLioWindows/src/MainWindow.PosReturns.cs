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
    /// <summary>
    /// Two-step flow. The editor sends a preview request. The confirm dialog then sends the same
    /// input with the preview's revision and total. "Back" returns to the editor with the values as
    /// entered.
    /// </summary>
    private async Task StartRetailReturn(NativeConnection owner, RetailSaleDetail sale, WorkspacePage tab) {
        var panel = new StackPanel { Spacing = 14 };
        var quantities = new List<(RetailSaleItem Item, NumberBox Box)>();
        // Only lines with quantity left to refund are offered, so each box's maximum is the
        // remaining amount, for example 5 sold and 2 refunded allows up to 3.
        foreach (var item in sale.Items.Where(i => i.Quantity > i.QuantityRefunded)) {
            var remaining = item.Quantity - item.QuantityRefunded;
            var box = new NumberBox { Header = "Quantity to return", Minimum = 0, Maximum = (double)remaining, Value = 0, SmallChange = 1, Width = 170 };
            ToolTipService.SetToolTip(box, "Up to three decimal places");
            quantities.Add((item, box));
            panel.Children.Add(UI.Panel(UI.Text(item.Name, 16, bold: true), UI.Muted("Remaining · " + remaining.ToString("0.###")), box));
        }
        if (quantities.Count == 0) { await ShowNoticeAsync("Return items", "There are no items remaining to return."); return; }

        var reason = new TextBox { Header = "Reason", MaxLength = 255, AcceptsReturn = true, MinHeight = 70 };
        var methods = new[] { new RetailPaymentMethod("cash", "Cash"), new RetailPaymentMethod("card", "Card"), new RetailPaymentMethod("bank_transfer", "Bank transfer"), new RetailPaymentMethod("mobile_money", "Mobile money"), new RetailPaymentMethod("customer_credit", "Customer credit") };
        // A single payment suggests its own method as the refund method. Split or absent payments
        // default to cash.
        var source = sale.Payments.Count == 1 ? sale.Payments[0].Method : "cash";
        // Verified mobile payment kinds have no refund option of their own, so they map to plain
        // mobile money.
        if (source is "melopay" or "mobile_money_verified") source = "mobile_money";
        // An unmatched method gives -1, and Math.Max below falls back to the first entry, cash.
        var selected = Array.FindIndex(methods, can => can.Key == source);
        var method = new ComboBox { Header = "Refund method", ItemsSource = methods, DisplayMemberPath = nameof(RetailPaymentMethod.Name), SelectedIndex = Math.Max(0, selected), HorizontalAlignment = HorizontalAlignment.Stretch };
        var reference = new TextBox { Header = "Confirmed refund reference", MaxLength = 120, Visibility = methods[Math.Max(0, selected)].Key == "cash" ? Visibility.Collapsed : Visibility.Visible };
        // Cash refunds need no confirmed reference, so the field is hidden for cash.
        method.SelectionChanged += (_, _) => reference.Visibility = methods[method.SelectedIndex].Key == "cash" ? Visibility.Collapsed : Visibility.Visible;
        var feedback = UI.Muted("");
        panel.Children.Add(reason); panel.Children.Add(method); panel.Children.Add(reference); panel.Children.Add(UI.Action("Help", () => ProductHelp("pos-checkout"))); panel.Children.Add(feedback);
        Dictionary<string, dynamic?>? input = null;
        RetailReturnPreview? preview = null;
        var reviewing = false;
        var editor = new ContentDialog { XamlRoot = Root.XamlRoot, Title = "Return · " + sale.Reference, Content = new ScrollViewer { Content = panel, MaxHeight = 540 }, PrimaryButtonText = "Review refund", CloseButtonText = "Cancel" };
        editor.CloseButtonClick += (_, _) => reviewing = true;
        editor.PrimaryButtonClick += async (_, e) => {
            if (reviewing) return;
            reviewing = true;
            feedback.Text = "";
            try {
                var request = new Dictionary<string, dynamic?>();
                // Lines left at zero are omitted, and every returned line is restocked.
                foreach (var (item, box) in quantities) if (box.Value > 0) request[item.Id] = new Dictionary<string, dynamic?> { ["quantity"] = RetailReturnQuantity(box.Value), ["restock"] = true };
                input = new() { ["items"] = request, ["reason"] = reason.Text, ["refund_method"] = ((RetailPaymentMethod)method.SelectedItem).Key, ["refund_reference"] = reference.Text };
                // The true flag asks only for a preview. The return is recorded by the second
                // call, which has no flag.
                preview = await Commands.RetailReturn(sale.Id, input, true);
                // The dialog is closed by Hide, not by the default close, so the state is set
                // before ShowThemedAsync returns.
                e.Cancel = true;
                feedback.Text = "";
                editor.Hide();
            } catch (Exception ex) { e.Cancel = true; feedback.Text = ex.Message; reviewing = false; input = null; preview = null; }
        };
        // The loop lets "Back" on the confirm dialog reopen the editor, until the connection
        // changes or the tab closes.
        while (SameConnection(owner) && !tab.Closed) {
            input = null; preview = null;
            await editor.ShowThemedAsync();
            if (input is null || preview is null || !SameConnection(owner) || tab.Closed) return;

            // Revision and expected total let the server refuse the return if the sale changed
            // after the preview.
            input["revision"] = preview.Revision;
            input["expected_total"] = preview.Total;
            var confirmPanel = UI.Stack(UI.Text(Money.Format(preview.Total, sale.Currency), 28, bold: true), UI.Table(["Item", "Return quantity", "Refund"], preview.Items.Select(i => new[] { i.ItemName, i.Quantity.ToString(), Money.Format(i.Refund, sale.Currency) })), UI.Muted("Refund method · " + RetailMethod((string)input["refund_method"]!)));
            var result = UI.Muted(""); confirmPanel.Children.Add(result); bool saving = false, completed = false;
            var confirm = new ContentDialog { XamlRoot = Root.XamlRoot, Title = "Confirm return", Content = new ScrollViewer { Content = confirmPanel, MaxHeight = 500 }, PrimaryButtonText = "Record return & refund", CloseButtonText = "Back" };
            confirm.CloseButtonClick += (_, _) => saving = true;
            confirm.PrimaryButtonClick += async (_, e) => {
                if (saving) return; saving = true; result.Text = "";
                try { await Commands.RetailReturn(sale.Id, input); e.Cancel = true; completed = true; confirm.Hide(); } catch (Exception ex) { e.Cancel = true; result.Text = ex.Message; saving = false; }
            };
            await confirm.ShowThemedAsync();
            if (completed) return;
            // When a pending task exists after backing out, the tab reloads and the stale editor
            // is not shown again.
            if (SameConnection(owner) && await Commands.PendingRetailTask(owner) is not null) { ReloadWorkspace(tab); return; }
            // The editor is re-enabled before it is shown again for another review.
            editor.IsPrimaryButtonEnabled = true;
        }
    }

}
