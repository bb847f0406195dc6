using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using ObbeLio.Core;
using ObbeLio.Windows.Controls;
using ObbeLio.Windows.Infrastructure;

namespace ObbeLio.Windows;

public sealed partial class MainWindow {
    /// <summary>
    /// Shows a till form when kind is "terminal" and a barcode-link form for any other kind.
    /// Reloads the tab only while the captured connection is still the current one.
    /// </summary>
    private async Task AddRetailTerminal(NativeConnection owner, string kind, WorkspacePage tab) {
        var name = new TextBox { Header = "Till name", MaxLength = 100 };
        var code = new TextBox { Header = "Till code", MaxLength = 30 };
        var product = new RecordLookup("Product", false, [], [], async (q, ct) => (await Commands.RetailLinkableProducts(owner, q, ct: ct)).Records.Select(p => new FieldOption(p.Id, p.Name, p.Secondary ?? p.Status, p.Status)).ToList());
        var barcode = new TextBox { Header = "Barcode", MaxLength = 64 };
        var type = new ComboBox { Header = "Barcode type", ItemsSource = new[] { "ean_13", "ean_8", "upc_a", "upc_e", "code_128" }, SelectedIndex = 4 };
        var primary = new ToggleSwitch { Header = "Primary barcode", IsOn = true };
        var feedback = UI.Muted("");
        var panel = kind == "terminal" ? UI.Stack(name, code, feedback) : UI.Stack(product, barcode, type, primary, feedback);
        var busy = false;
        var dialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = kind == "terminal" ? "Add till" : "Link product barcode", Content = panel, PrimaryButtonText = "Save", CloseButtonText = "Cancel" };
        // Setting busy on Cancel makes a Save click that lands after Cancel do nothing.
        dialog.CloseButtonClick += (_, _) => busy = true;
        // The busy flag stops a second Save from sending a duplicate create while the first await
        // is still running.
        dialog.PrimaryButtonClick += async (_, e) => {
            if (busy) return;
            busy = true;
            try {
                if (kind == "terminal") await Commands.RetailCreateTerminal(name.Text, code.Text);
                else if (product.SelectedId is not { } id) throw new ValidationException("Select a product.");
                else await Commands.RetailCreateBarcode(id, barcode.Text, type.SelectedItem?.ToString() ?? "code_128", primary.IsOn);
                if (SameConnection(owner)) ReloadWorkspace(tab);
            } catch (Exception ex) { e.Cancel = true; feedback.Text = ex.Message; }
            finally { busy = false; }
        };
        await dialog.ShowThemedAsync();
        // After the dialog closes, the tab also reloads when pending admin work exists, even if
        // nothing was saved here.
        if (SameConnection(owner) && await Commands.PendingRetailAdmin(owner) is not null) ReloadWorkspace(tab);
    }

}
