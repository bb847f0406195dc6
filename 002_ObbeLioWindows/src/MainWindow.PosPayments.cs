using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using ObbeLio.Core;
using ObbeLio.Windows.Infrastructure;

namespace ObbeLio.Windows;

public sealed partial class MainWindow {
    /// <summary>
    /// Lists unrecorded customer payments, newest first. Picking one closes the list and then opens
    /// that payment.
    /// </summary>
    private async Task ShowPendingRetailBills() {
        if (session is null) return;
        var owner = CaptureConnection();
        var bills = await Commands.PendingRetailCollections(owner);
        // If the user switched connection during the fetch, the bills belong to another session
        // and are dropped.
        if (!SameConnection(owner)) return;
        var list = UI.Stack(UI.Text("Pending customer payments", 20, bold: true));
        var dialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = "Dalnomex Pay", Content = new ScrollViewer { Content = list, MaxHeight = 500 }, CloseButtonText = "Close" };
        PendingRetailCollection? selected = null;
        foreach (var item in bills.OrderByDescending(p => p.CreatedAt))
            list.Children.Add(UI.Action(Money.Format(item.ExpectedTotal) + " · " + item.CreatedAt.ToLocalTime().ToString("dd MMM HH:mm"), () => { selected = item; dialog.Hide(); }));

        if (bills.Count == 0) list.Children.Add(UI.Muted("All customer payments have been recorded."));
        await dialog.ShowThemedAsync();
        // The chosen payment opens only after the list dialog has closed, because two
        // ContentDialogs cannot be shown at once.
        if (selected is not null && SameConnection(owner)) await ShowRetailCollection(owner, selected);
    }

}
