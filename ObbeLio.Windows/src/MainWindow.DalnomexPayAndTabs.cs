/*
 * Runs several main-window flows: the Dalnomex Pay checkout form for a retail quote, leaving
 * record edit mode, the point-of-sale shortcut list, closing workspace tabs and a dashboard
 * records dialog. Each flow shows a themed ContentDialog and acts on its result. The payment flow
 * rechecks SameConnection after each await so that a changed session stops it. Pending retail
 * collections are read twice: first an earlier one matched by SameBasket is resumed or forgotten,
 * and after a request is sent the new one is found by basket operation and collected online.
 */
using ObbeLio.Core;
using ObbeLio.Windows.Controls;
using ObbeLio.Windows.Infrastructure;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using global::Windows.Storage;
using VirtualKey = global::Windows.System.VirtualKey;
using VirtualKeyModifiers = global::Windows.System.VirtualKeyModifiers;
using Windows.UI;

namespace ObbeLio.Windows;

public sealed partial class MainWindow
{
    /// <summary>
    /// Refuses totals of zero or less, settles any pending collection of this basket, and shows the
    /// form. The primary button sends the request. After the dialog closes, the new pending
    /// collection is collected online.
    /// </summary>
    private async Task DalnomexPayRetailQuoteAsync(
        long? customerId,
        NativeConnection owner,
        RetailQuote quote,
        IReadOnlyList<RetailLine> lines,
        RetailWorkspace retail,
        string saleNote)
    {
        if (quote.Total <= 0m) throw new ArgumentException("Complete this sale without collecting payment.");
        // A request of this basket still on the device, such as one the server refused, is checked
        // or forgotten first; a forgotten one leaves the basket a new operation for the new request.
        if ((await Commands.PendingRetailCollections(owner)).FirstOrDefault(SameBasket) is { } existing)
        {
            // Closing the prompt (None) stops here. Primary resumes the existing collection
            // instead of starting another. Any other choice forgets it and continues to a fresh
            // request.
            var choice = await AskAboutPaymentInProgress();
            if (!SameConnection(owner) || choice == ContentDialogResult.None) return;
            if (choice == ContentDialogResult.Primary) { await CollectRetailOnline(owner, existing); return; }
            await ForgetRetailCollection(owner, existing);
            if (!SameConnection(owner)) return;
        }

        var phone = new TextBox { Header = "Customer mobile number", PlaceholderText = "0971234567", MaxLength = 32 };
        // Entry 0 is a walk-in placeholder with Id 0, so a null Customers list still leaves one
        // choice. The selection falls back to it when customerId is null or not in the list.
        var customers = new[] { new RetailCustomer(0, "Walk-in customer", null) }
            .Concat(retail.Customers ?? [])
            .ToArray();
        var customer = new ComboBox
        {
            Header = "Customer",
            ItemsSource = customers,
            DisplayMemberPath = nameof(RetailCustomer.Name),
            SelectedItem = customers.FirstOrDefault(c => c.Id == customerId) ?? customers[0],
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var note = new TextBox { Header = "Sale note", MaxLength = 1000, Text = saleNote };
        var feedback = UI.Muted("");
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = $"Dalnomex Pay · {Money.Format(quote.Total)}",
            Content = UI.Stack(phone, customer, note, feedback),
            PrimaryButtonText = "Request payment",
            CloseButtonText = "Back"
        };
        // The form object carries the controls and the busy and sent flags shared by the click
        // handlers and the code that runs after the dialog closes.
        var form = new RetailCheckoutForm { customerId = customerId, dialog = dialog, window = this, owner = owner, phone = phone, customer = customer,
            quote = quote, lines = lines, note = note, feedback = feedback };
        // The request is tied to the basket's operation, so a retried basket cannot start a second
        // payment request.
        var operation = basketOperation;
        dialog.CloseButtonClick += form.OnCloseClick;
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // The deferral keeps the dialog open while the request is awaited. Setting args.Cancel
            // keeps it open afterwards so the message in feedback stays visible, and finally
            // always completes the deferral.
            var deferral = args.GetDeferral();
            form.busy = true;
            try
            {
                if (!SameConnection(owner)) { args.Cancel = true; feedback.Text = "Your session changed. Close this window and start again."; return; }
                // The walk-in entry (Id 0) becomes null, so no customer is sent. Choosing a
                // customer with Id 42 sends 42.
                form.customerId = customer.SelectedItem is RetailCustomer { Id: > 0 } chosen ? chosen.Id : null;
                await Commands.BeginRetailCollection(owner, operation, quote.Total,
                    new RetailCollectionRequest(quote.Quote, lines, form.customerId, note.Text.Trim(), phone.Text.Trim()), connectionLifetime.Token);
                // This is set only when BeginRetailCollection returns without throwing. It is the
                // only thing that lets the code after the dialog continue.
                form.sent = true;
            }
            catch (Exception error) when (error is not OutOfMemoryException) { args.Cancel = true; feedback.Text = Friendly(error); }
            finally { form.busy = false; deferral.Complete(); }
        };
        await UI.ShowThemedAsync(dialog);
        // Pressing Back, a failed request or a changed session all end the flow here without
        // collecting.
        if (!form.sent || !SameConnection(owner)) return;
        retailCollectionPending = true;
        var pending = await Commands.PendingRetailCollections(owner);
        // The basket's operation picks the new collection out of the pending list.
        var row = pending.FirstOrDefault(form.IsBasketCollection);
        // If no pending row matches the basket's operation, the flow ends without opening
        // collection.
        if (row is not null) await CollectRetailOnline(owner, row);
    }

    private async Task LeaveRecordEdit(BusinessRecord? record, WorkspacePage tab, RecordViewState state)
    {
        // With no record to return to, the tab is closed, and CloseTab asks about unsaved changes
        // itself.
        if (record is null)
        {
            await CloseTab(tab);
            return;
        }
        if (tab.Dirty)
        {
            var discard = new ContentDialog
            {
                XamlRoot = Root.XamlRoot,
                Title = "Discard these changes?",
                PrimaryButtonText = "Keep editing",
                SecondaryButtonText = "Discard changes",
                DefaultButton = ContentDialogButton.Primary
            };
            // Any result but Discard, including None from Escape, leaves the tab in edit mode.
            if (await UI.ShowThemedAsync(discard) != ContentDialogResult.Secondary) return;
        }
        // Reopened records start clean.
        tab.Dirty = false; tab.State = state with { Edit = false };
        // The state copy made with `with` turns edit mode off before the workspace reloads it as a
        // clean view.
        ReloadWorkspace(tab);
    }

    private async Task ShowPosShortcuts()
    {
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = "Point of sale shortcuts",
            Content = UI.Text("F2  New sale\nF4  Product search\nF5  Hold sale\nF6  Held sales\nF9  Review payment\nF10  Sales & receipts\nEsc  Exit full screen", 14, false),
            PrimaryButtonText = "Open checkout guide",
            CloseButtonText = "Close"
        };
        // Only the primary button opens the guide. Close does nothing further.
        if (await UI.ShowThemedAsync(dialog) == ContentDialogResult.Primary) ProductHelp("pos-checkout");
    }

    private async Task CloseTab(WorkspacePage page)
    {
        // The home tab is never closed. Other tabs with unsaved changes close only when the user
        // chooses Discard.
        if (page.Key != "home")
        {
            if (page.Dirty && await UI.ShowThemedAsync(new ContentDialog
            {
                XamlRoot = Root.XamlRoot, Title = "Keep your changes?", DefaultButton = ContentDialogButton.Primary,
                Content = UI.Text("This workspace has unsaved changes.", 14), PrimaryButtonText = "Keep editing",
                SecondaryButtonText = "Discard changes"
            }) != ContentDialogResult.Secondary) return;
            // The page is marked closed and its token cancelled before disposal, so work still
            // running for it can see both.
            page.Closed = true;
            page.Cancellation.Cancel();
            page.Cancellation.Dispose();
            workspaces.Remove(page);
            WorkspaceTabs.TabItems.Remove(page.Item);
            // Removing the selected tab can leave no selection, so home is reopened to keep a tab
            // visible.
            if (WorkspaceTabs.SelectedItem is null) OpenWorkspace("home");
        }
    }

    private async Task ShowDashboardRecords(string key, CommandFilter filter)
    {
        // The owner is captured once, before the dialog opens, and handed to the view for its
        // loads.
        var owner = SessionOwner;
        var content = UI.Stack(new WorkspaceSkeleton());
        var dialog = new ContentDialog
        {
            Title = "Dashboard records",
            XamlRoot = Root.XamlRoot,
            CloseButtonText = "Close",
            Content = new ScrollViewer { Content = content, MaxHeight = 550 }
        };
        using var cancel = new CancellationTokenSource();
        var view = new CommandDetailView { cancel = cancel, content = content, window = this, key = key, filter = filter, owner = owner, dialog = dialog };
        dialog.Closed += view.Closed;
        // The dialog is started without awaiting so the first page loads while the skeleton is
        // shown. It is awaited afterwards, and the using disposes the token source only once it
        // has closed.
        var shown = UI.ShowThemedAsync(dialog);
        await view.LoadPage(1);
        await shown;
    }
}
