/*
 * Holds the nested state types that MainWindow keeps for its retail screens: catalogue and history
 * paging and filters, display projections of product rows, held baskets, admin settings drafts and
 * workspace tab pages. RetailPaymentEditor builds the input controls for one payment line and
 * turns what was typed back into a RetailPayment, throwing ArgumentException with a user-facing
 * message when the input is incomplete.
 */
using System.Net.Http.Headers;
using ObbeLio.Core;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.Windows.AppNotifications;
using WinColor = Windows.UI.Color;
using System.Security.Cryptography;
using System.Windows.Input;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace ObbeLio.Windows;

public sealed partial class MainWindow : Window {
    private sealed partial record RecordViewState;
    /// <summary>
    /// Paging starts at page 1 with 200 rows per page, and the category label starts as "All
    /// items".
    /// </summary>
    private sealed class RetailCatalogueState { public int Total; public string Category = "All items"; public int Page = 1, PerPage = 200; public long? CategoryId; public IReadOnlyList<CatalogueCategory> Categories = []; }
    /// <summary>
    /// Stock is formatted with N3 and then trailing zeros and the point are trimmed, so 12.500
    /// shows as "Stock · 12.5" and 4.000 as "Stock · 4". A null stock shows "Service". Image is
    /// non-null only for an absolute https URL.
    /// </summary>
    private sealed record RetailTile(ProductRow Product) { public string Name => Product.Name; public string Price => Money.Format(Product.Price, Product.Currency); public string Stock => Product.Stock is { } stock ? $"Stock · {stock:N3}".TrimEnd('0').TrimEnd('.') : "Service"; public string? Image => Uri.TryCreate(Product.ImageUrl, UriKind.Absolute, out var url) && url.Scheme == "https" ? url.AbsoluteUri : null; }
    private sealed record HeldRetailBasket(Guid Operation, string Label, DateTimeOffset HeldAt, IReadOnlyList<BasketLine> Lines);
    /// <summary>
    /// The default range runs from midnight on the first day of the current month, at zero offset,
    /// up to the moment the state is created.
    /// </summary>
    private sealed class RetailHistoryState { public int Page = 1; public string Search = ""; public DateTimeOffset From = new(DateTime.Today.Year, DateTime.Today.Month, 1, 0, 0, 0, TimeSpan.Zero), To = DateTimeOffset.Now; }
    private sealed record RetailPaymentMethod(string Key, string Name);
    private sealed class RetailPaymentEditor {
        public ComboBox Method { get; }
        public TextBox Amount { get; }
        public TextBox Tendered { get; }
        public TextBox Reference { get; }
        public Border View { get; }
        public RetailPaymentEditor(string method, decimal amount, Action<RetailPaymentEditor> remove) {
            Method = new ComboBox { Header = "Payment method", ItemsSource = RetailPaymentMethods, DisplayMemberPath = nameof(RetailPaymentMethod.Name), HorizontalAlignment = HorizontalAlignment.Stretch };
            Amount = new TextBox { Header = "Amount · ZMW", MaxLength = 15 };
            Tendered = new TextBox { Header = "Cash received · ZMW", MaxLength = 15 };
            Reference = new TextBox { Header = "Transaction reference", MaxLength = 120 };
            // An amount of zero or less leaves the field blank. Cash received starts equal to the
            // amount, so the default assumes exact cash.
            Amount.Text = amount > 0 ? amount.ToString("0.00", CultureInfo.InvariantCulture) : "";
            Tendered.Text = Amount.Text;
            // A name with no match in RetailPaymentMethods falls back to the first method.
            Method.SelectedItem = RetailPaymentMethods.FirstOrDefault(m => m.Name == method) ?? RetailPaymentMethods[0];
            // Shows cash received only for "cash", and the reference only for "card" or
            // "bank_transfer".
            void Sync() {
                var key = (Method.SelectedItem as RetailPaymentMethod)?.Key;
                Tendered.Visibility = key == "cash" ? Visibility.Visible : Visibility.Collapsed;
                Reference.Visibility = key is "card" or "bank_transfer" ? Visibility.Visible : Visibility.Collapsed;
            }
            Method.SelectionChanged += (_, _) => Sync();
            // Runs once now so the initial visibility matches the preselected method.
            Sync();
            // Remove hands this editor to the owner's callback, which takes care of removing it.
            View = UI.Panel(UI.Columns((Method, 2), (UI.Action("Remove", () => remove(this), false), 1)), UI.Columns((Amount, 1), (Tendered, 1)), Reference);
        }
        public RetailPayment Read() {
            var method = (Method.SelectedItem as RetailPaymentMethod)?.Key ?? throw new ArgumentException("Choose a payment method.");
            var amount = Money.Parse(Amount.Text);
            var receivedCash = method == "cash" ? Money.Parse(Tendered.Text) : (decimal?)null;
            // For non-cash methods receivedCash is null, the lifted comparison is false, and the
            // check is skipped. For cash, an amount of 50 with 40 received throws.
            if (receivedCash < amount) throw new ArgumentException("Cash received is less than the applied cash amount.");
            var reference = method is "card" or "bank_transfer" ? Reference.Text.Trim() : null;
            // A card or transfer reference that is blank after trimming throws. Other methods have
            // a null reference, which passes this check.
            if (reference?.Length == 0) throw new ArgumentException("Enter the confirmed transaction reference.");
            return new(method, amount, receivedCash, reference);
        }
    }
    private sealed record RetailSettingsDraft(string Revision, string Threshold, bool Negative, bool Fiscal, string Footer);
    private sealed class RetailAdminViewState { public RetailSettingsDraft? Draft; public int Page = 1; public string Search = ""; }
    private sealed record HighestRelease(string Version);
    private sealed record WorkIdPage(long Employee, int Page = 1);
    private sealed partial class WorkspacePage(string key, string route, string title) {
        public string Key { get; set; } = key;
        public string Route { get; set; } = route;
        public string Title { get; set; } = title;
        public StackPanel Body { get; set; } = UI.WorkspaceBody();
        /// <summary>
        /// The "home" tab is the only one that cannot be closed.
        /// </summary>
        public TabViewItem Item { get; } = new() { Header = title, IsClosable = key != "home" };
        public DateTimeOffset LoadedAt;
        public bool Stale, Loading, ReloadRequested;
        public int Generation;
    }
}
