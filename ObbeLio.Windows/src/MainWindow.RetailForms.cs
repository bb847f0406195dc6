/*
 * Builds the retail pieces of the main window: a receipt download handler that fetches, verifies,
 * saves and then wipes PDF bytes, and dashboard metric, alert and chart views that send
 * drill-downs to ShowDashboardRecords with an adjusted filter. It also holds small state objects
 * for the shift, payment and return dialogs. Their Busy or Reviewing flag blocks closing,
 * cancelling and editing while work runs. RetailPaymentForm rebuilds one host panel for the
 * selected payment method and recomputes the cash status whenever ShowMethod or TenderedChanged
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using ObbeLio.Core;
using Window = Microsoft.UI.Xaml.Window;

namespace ObbeLio.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Each returned handler has its own pdfBusy flag, so a second click while a download is in
    /// flight is ignored.
    /// </summary>
    Action RetailReceiptDownload(long id, WorkspacePage tab, TextBlock feedback)
    {
        var pdfBusy = false;
        return async () =>
        {
            if (pdfBusy)
            {
                return;
            }
            pdfBusy = true;
            // Captured so the handler can tell after each await whether the session changed or the
            // tab closed; it then returns without saving.
            var owner = SessionOwner;
            feedback.Text = "Preparing receipt…";
            byte[]? bytes = null;
            try
            {
                var file = await api.RetailReceiptAsync(id, tab.Cancellation.Token);
                // Verification runs on the thread pool. Assigning bytes here lets the finally
                // block wipe them even if a later step fails.
                bytes = await Task.Run<byte[]>(file.VerifiedBytes);
                if (owner != SessionOwner || tab.Closed)
                {
                    return;
                }
                var picker = new FileSavePicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
                // Drops the last four characters, so "receipt-12.pdf" becomes "receipt-12" and the
                // picker adds the chosen extension. A name shorter than four characters throws,
                // and the general catch reports it.
                picker.SuggestedFileName = file.FileName[..^4];
                picker.FileTypeChoices.Add("PDF receipt", new List<string> { ".pdf" });
                // In a desktop WinUI app, a picker must be tied to the window handle before it is
                // shown.
                InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
                var target = await picker.PickSaveFileAsync();
                if (target is null)
                {
                    feedback.Text = "";
                    return;
                }
                // Checked again because the user may keep the picker open for a long time.
                if (owner != SessionOwner || tab.Closed)
                {
                    return;
                }
                await FileIO.WriteBytesAsync(target, bytes);
                feedback.Text = "Receipt saved.";
            }
            catch (OperationCanceledException)
            {
                feedback.Text = "Receipt download cancelled.";
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // OutOfMemoryException is excluded from this catch, so it propagates.
                feedback.Text = Friendly(ex);
            }
            finally
            {
                if (bytes is not null)
                {
                    // Runs on every exit, including cancellation, picker dismissal and a session
                    // change, so the receipt bytes do not stay in memory.
                    CryptographicOperations.ZeroMemory(bytes);
                }
                pdfBusy = false;
            }
        };
    }

    /// <summary>
    /// The definition is used as the tooltip. A "View details" link is added only when the metric
    /// has a drill-down key.
    /// </summary>
    UIElement CommandMetricView(CommandMetric metric, CommandFilter filter)
    {
        var panel = UI.MetricValue(metric.Label, metric.Display, metric.Change);
        ToolTipService.SetToolTip(panel, metric.Definition);
        var key = metric.Drilldown;
        if (key is not null)
        {
            var details = new HyperlinkButton { Content = "View details", Padding = new Thickness(0) };
            details.Click += (_, _) => _ = ShowDashboardRecords(key, filter);
            AutomationProperties.SetName(details, $"View {metric.Label} details");
            AutomationProperties.SetHelpText(details, metric.Definition);
            panel.Children.Add(details);
        }
        return panel;
    }

    void CommandAlertDetail(CommandAlert alert, CommandFilter filter) => _ = ShowDashboardRecords(alert.Drilldown, filter);

    /// <summary>
    /// A chart without a drill-down key does nothing. A point with From gives a custom period whose
    /// To defaults to From. Otherwise a bar chart filters by the point's key as segment, and other
    /// chart kinds clear the segment.
    /// </summary>
    void CommandChartDetail(CommandChart chart, CommandPoint? point, CommandFilter filter)
    {
        if (chart.Drilldown is not { } key)
        {
            return;
        }
        var from = point?.From;
        var detail = from is null
            ? filter with { Segment = chart.Kind == "bar" ? point?.Key : null }
            : filter with { Period = "custom", From = from, To = point!.To ?? from };
        _ = ShowDashboardRecords(key, detail);
    }

    /// <summary>
    /// GuardClose cancels a button-triggered close while Busy is set.
    /// </summary>
    sealed class RetailShiftDialog
    {
        public bool Busy;

        public void GuardClose(ContentDialog sender, ContentDialogButtonClickEventArgs e)
        {
            if (Busy)
            {
                e.Cancel = true;
            }
        }
    }

    /// <summary>
    /// Holds the payment dialog's controls. Completing the task source ends the dialog.
    /// </summary>
    sealed class RetailPaymentForm(
        TaskCompletionSource complete,
        TextBox tendered,
        TextBlock status,
        Button confirm,
        RetailQuote quote,
        StackPanel editorHost,
        InfoBar feedback,
        ComboBox method,
        TextBox reference,
        Button back)
    {
        public bool Busy;
        public RetailQuote Quote { get; set; } = quote;
        public List<RetailPaymentEditor> Editors { get; } = [];

        public void Cancel()
        {
            if (!Busy)
            {
                complete.TrySetResult();
            }
        }

        public void UpdateTendered()
        {
            // Invariant culture and decimal point only: "1,000" or "-5" fail to parse and disable
            // confirm.
            if (!decimal.TryParse(tendered.Text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var received))
            {
                status.Text = "Enter the amount received.";
                confirm.IsEnabled = false;
                return;
            }
            // Confirm needs at least the total and no more than two decimals. For a total of
            // 12.50, "20" enables it with change 7.50, while "20.005" keeps it disabled.
            confirm.IsEnabled = !Busy && received >= Quote.Total && decimal.Round(received, 2) == received;
            status.Text = received >= Quote.Total
                ? "Change due  " + Money.Format(received - Quote.Total)
                : "Remaining  " + Money.Format(Quote.Total - received);
        }

        public void AddPayment(decimal amount)
        {
            // Split payment is capped at ten editors.
            if (Busy || Editors.Count == 10)
            {
                return;
            }
            // Removal is ignored while busy. Otherwise the editor is removed from both the list
            // and the host, keeping them in step.
            var editor = new RetailPaymentEditor("Cash", amount, removed =>
            {
                if (Busy)
                {
                    return;
                }
                Editors.Remove(removed);
                editorHost.Children.Remove(removed.View);
            });
            Editors.Add(editor);
            editorHost.Children.Add(editor.View);
        }

        public void ShowMethod()
        {
            // Every method change starts from an empty host and editor list. Confirm is re-enabled
            // here, then the cash branch may disable it again through UpdateTendered.
            editorHost.Children.Clear();
            Editors.Clear();
            feedback.IsOpen = false;
            confirm.IsEnabled = !Busy;
            confirm.Content = "Complete sale  ·  " + Money.Format(Quote.Total);
            // A zero total skips all method-specific controls.
            if (Quote.Total == 0)
            {
                editorHost.Children.Add(UI.Muted("No payment due."));
                return;
            }
            switch (method.SelectedItem as string)
            {
                case "Cash":
                    editorHost.Children.Add(tendered);
                    var amounts = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                    // Quick amounts are the total plus note values not below it, deduplicated,
                    // first four. A total of 75 gives 75, 100, 200 and 500. A total of 50 gives
                    // 50, 100, 200 and 500. A total of 600 gives only "Exact amount".
                    foreach (var amount in new[] { Quote.Total, 50m, 100m, 200m, 500m }.Where(x => x >= Quote.Total).Distinct().Take(4))
                    {
                        var button = UI.Action(
                            amount == Quote.Total ? "Exact amount" : Money.Format(amount),
                            () => tendered.Text = amount.ToString("0.00", CultureInfo.InvariantCulture),
                            false);
                        button.MinHeight = 40;
                        amounts.Children.Add(button);
                    }
                    editorHost.Children.Add(new ScrollViewer
                    {
                        Content = amounts,
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                        VerticalScrollMode = ScrollMode.Disabled
                    });
                    editorHost.Children.Add(status);
                    UpdateTendered();
                    break;
                case "Dalnomex Pay":
                    confirm.Content = "Continue to Dalnomex Pay";
                    editorHost.Children.Add(UI.Muted("The customer authorises the request on their phone."));
                    break;
                case "Card" or "Bank transfer":
                    editorHost.Children.Add(reference);
                    break;
                case "Customer credit":
                    editorHost.Children.Add(UI.Muted("Select a customer before completing the sale."));
                    break;
                case "Split payment":
                    editorHost.Children.Add(UI.Action("Add payment", AddRemaining, false));
                    // A split payment starts with one editor holding the full total.
                    AddPayment(Quote.Total);
                    break;
            }
        }

        public void AddRemaining()
        {
            // Unparsable amounts count as zero, and the new amount never goes below zero. With a
            // total of 100 and entries "60" and "abc", the new editor gets 40.
            var entered = Editors.Sum(editor =>
                decimal.TryParse(editor.Amount.Text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value) ? value : 0);
            AddPayment(Math.Max(0, Quote.Total - entered));
        }

        public void MethodChanged(object sender, SelectionChangedEventArgs e) => ShowMethod();

        public void TenderedChanged(object sender, TextChangedEventArgs e) => UpdateTendered();

        /// <summary>
        /// The reference is trimmed. A blank value throws ArgumentException for the caller to show.
        /// </summary>
        public string RequireReference()
        {
            var value = reference.Text.Trim();
            if (value is not { Length: > 0 })
            {
                throw new ArgumentException("Enter the confirmed transaction reference.");
            }
            return value;
        }

        /// <summary>
        /// The key is marked handled even while busy, so Escape never falls through to other
        /// handlers.
        /// </summary>
        public void EscapeInvoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
        {
            if (!Busy)
            {
                complete.TrySetResult();
            }
            args.Handled = true;
        }

        public void FocusBack(object sender, RoutedEventArgs e) => back.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// source is the key of the sale's original payment method, matched by IsSource.
    /// </summary>
    sealed class RetailReturnDialog(string? source, TextBox reference, ComboBox method, RetailSaleDetail sale)
    {
        public bool Reviewing;

        public bool IsSource(RetailPaymentMethod candidate) => candidate.Key == source;

        /// <summary>
        /// The reference box is hidden only for the "cash" key. No selection leaves it visible.
        /// </summary>
        public void MethodChanged(object sender, SelectionChangedEventArgs e) =>
            reference.Visibility = (method.SelectedItem as RetailPaymentMethod)?.Key == "cash" ? Visibility.Collapsed : Visibility.Visible;

        public void GuardClose(ContentDialog sender, ContentDialogButtonClickEventArgs e)
        {
            if (Reviewing)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Quantity shows up to three decimals with trailing zeros dropped, so 2.500 becomes "2.5".
        /// The total is formatted in the sale's currency.
        /// </summary>
        public string[] PreviewRow(RetailReturnPreviewLine line) =>
            [line.Name, line.Quantity.ToString("0.###"), Money.Format(line.Total, sale.Currency)];
    }
}
