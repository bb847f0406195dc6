/*
 * Builds the product page for a workspace tab: it loads the product and its setup data, then
 * renders one of three layouts into ContentArea. These are a recovery panel when an earlier
 * product save is still pending on the connection, a read-only summary, or the create/edit form.
 * Every ProductEditor receives the captured connection, the tab and its state. In the form, the
 * editor also holds each control, the photo lists, the download choice and the custom-field
 * readers, so its Save handler can collect them later. Small helpers map catalogue values to
 * labels, read combo-box selections and open a file picker bound to the main window handle.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using ObbeLio.Core;
using ObbeLio.Windows.Infrastructure;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace ObbeLio.Windows;

public sealed partial class MainWindow : Window
{
    private async Task Product(WorkspacePage tab, RecordViewState state, CancellationToken ct)
    {
        // The connection is captured before any await, and that same value goes to the
        // pending-save check and to every editor built below.
        var connection = CaptureConnection();
        var loaded = await api.EditProductAsync(state.Id, ct);
        // Cancellation is checked right after the load, so a cancelled load throws before anything
        // on the page is changed.
        ct.ThrowIfCancellationRequested();
        var product = loaded.Product;
        var setup = loaded.Setup;
        // A null product means the page is creating a new product, which affects the title here
        // and the button text further down.
        tab.Title = product is null ? "New product" : product.Name;
        tab.Item.Header = tab.Title;
        // Only a TextBlock already sitting first in ContentArea is retitled; any other first child
        // is left alone.
        if (ContentArea.Children.FirstOrDefault() is TextBlock first)
            first.Text = tab.Title;
        // A pending save takes over the whole page, with no view and no form, until the user
        // checks or cancels it.
        if (await Commands.PendingProduct(connection) is not null)
        {
            // The feedback alert starts empty and hidden; the editor's Save and Cancel use it to
            // report their outcome.
            var pending = new ProductEditor { window = this, owner = connection, tab = tab, state = state, product = product, setup = setup, feedback = UI.Alert("", "") };
            pending.feedback.IsOpen = false;
            ContentArea.Children.Add(UI.Panel(UI.Text("Check your previous product save", 18, true),
                UI.Action("Check saved product", pending.Save, false),
                UI.Action("Cancel if not saved", pending.Cancel, false), pending.feedback));
            return;
        }

        // Read-only view; Edit sets Edit on the tab's state and reloads it, which rebuilds the page
        // as the form.
        if (product is not null && !state.Edit)
        {
            // Each image URL gets a fixed 140 by 130 tile, cropped by UniformToFill.
            var images = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            foreach (var image in product.Images)
                images.Children.Add(new Image
                {
                    Source = new BitmapImage(new Uri(image.Url)), Width = 140, Height = 130, Stretch = Stretch.UniformToFill
                });
            // Any Type other than "service" is shown as Goods.
            var info = new List<UIElement>
            {
                UI.Text(product.Type == "service" ? "Service" : "Goods", 16, true),
                UI.Text(Money.Format(product.Price, setup.Currency), 26, true)
            };
            // The photo row is added only when the product has at least one image.
            if (images.Children.Count > 0)
                info.Add(images);
            info.Add(UI.Columns((UI.Muted("SKU"), 1), (UI.Text(product.Sku ?? "—"), 2)));
            // PickedText shows a dash when the stored id matches no option, for example a category
            // that no longer exists.
            info.Add(UI.Columns((UI.Muted("Category"), 1), (UI.Text(PickedText(setup.Categories, product.CategoryId)), 2)));
            info.Add(UI.Columns((UI.Muted("Unit"), 1), (UI.Text(PickedText(setup.Units, product.UnitId)), 2)));
            // Cost price appears only when purchase information is recorded, and a null price
            // shows as zero.
            if (product.PurchaseInformation)
                info.Add(UI.Columns((UI.Muted("Cost price"), 1), (UI.Text(Money.Format(product.PurchasePrice ?? 0, setup.Currency)), 2)));
            info.Add(UI.Columns((UI.Muted("Stock tracking"), 1), (UI.Text(product.TrackInventory ? "On" : "Off"), 2)));
            if (!string.IsNullOrWhiteSpace(product.Description))
                info.Add(UI.Text(PlainText(product.Description)));
            ContentArea.Children.Add(UI.Panel(info.ToArray()));
            if (product.CanEdit)
                ContentArea.Children.Add(UI.Action("Edit product", new ProductEditor { window = this, owner = connection, tab = tab, state = state, product = product, setup = setup }.Edit));
            // Connected records for the product are loaded under the "products" key after the
            // summary is in place.
            await ConnectedRecordWork(tab, "products", product.Id, ct);
            return;
        }

        // Because the read-only branch returns first, a product that cannot be edited can still be
        // viewed; only opening its form, or creating without setup permission, is denied.
        if (product is { CanEdit: false } || (product is null && !setup.CanCreate))
        {
            Denied();
            return;
        }

        var stack = new StackPanel { Spacing = 20 };
        // The editor holds the form's controls; its Field, Choice and Check mark the tab dirty on
        // every change.
        var editor = new ProductEditor { window = this, owner = connection, tab = tab, state = state, product = product, setup = setup };
        // Keep normal WinUI text width predictable on the minimum desktop viewport.
        editor.host = new ContentControl { Content = stack, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        // Each control is stored on the editor and also kept in a local for layout; new products
        // start from empty or default values.
        var name = editor.name = editor.Field("Product name *", product?.Name ?? "");
        var sku = editor.sku = editor.Field("SKU / barcode", product?.Sku ?? "");
        var type = editor.type = editor.Choice("Product type *", new[]
        {
            new CatalogueOption("goods", "Goods"), new CatalogueOption("service", "Service")
        }, product?.Type ?? "goods", false);
        var category = editor.category = editor.Choice("Category", setup.Categories, product?.CategoryId ?? "", true);
        // Only subcategories that pass editor.InProductCategory are offered at load, and
        // CategoryChanged handles later category changes.
        var subcategory = editor.subcategory = editor.Choice("Subcategory", setup.Subcategories.Where(editor.InProductCategory).ToArray(),
            product?.SubCategoryId ?? "", true);
        category.SelectionChanged += editor.CategoryChanged;
        // The unit falls back from the product's unit to the first setup unit marked Default, and
        // then to no selection.
        var unit = editor.unit = editor.Choice("Unit", setup.Units, product?.UnitId ?? setup.Units.FirstOrDefault(x => x.Default)?.Value ?? "", true);
        stack.Children.Add(UI.Panel(UI.Text("Product details", 18, true), UI.AdaptiveColumns(260, type, name,
            sku, unit, category, subcategory)));
        // Prices are formatted in the current culture, so 12.5 shows as "12,5" under a
        // comma-decimal culture; a new product starts at "0".
        var price = editor.price = editor.Field($"Selling price ({setup.Currency}) *", product?.Price.ToString(CultureInfo.CurrentCulture) ?? "0");
        var code = editor.code = editor.Field("HSN / SAC code", product?.HsnSacCode ?? "");
        var allow = editor.allow = editor.Check("Customers can purchase this item", product?.AllowPurchase ?? false);
        // TaxBox yields one pair per setup tax; only the second item of each pair is placed in the
        // Taxes stack.
        editor.taxBoxes = setup.Taxes.Select(editor.TaxBox).ToArray();
        var taxes = UI.Stack(editor.taxBoxes.Select(x => (UIElement)x.Item2).ToArray());
        stack.Children.Add(UI.Panel(UI.Text("Sales", 18, true), UI.AdaptiveColumns(260, price, code),
            UI.Text("Taxes", 14, true), taxes, allow));
        var purchase = editor.purchase = editor.Check("Record purchase information", product?.PurchaseInformation ?? false);
        var cost = editor.cost = editor.Field($"Cost price ({setup.Currency}) *", product?.PurchasePrice?.ToString(CultureInfo.CurrentCulture) ?? "0");
        // The checkbox handlers only react to later changes, so the initial enabled state of the
        // cost field is set here.
        cost.IsEnabled = purchase.IsChecked == true;
        purchase.Checked += editor.EnableCost;
        purchase.Unchecked += editor.DisableCost;
        var track = editor.track = editor.Check("Track stock for this item", product?.TrackInventory ?? false);
        var opening = editor.opening = editor.Field("Opening stock", product?.OpeningStock?.ToString(CultureInfo.CurrentCulture) ?? "0");
        // Opening stock is editable only while tracking is on and the server allows it.
        track.Checked += editor.TrackChecked;
        track.Unchecked += editor.TrackUnchecked;
        type.SelectionChanged += editor.TypeChanged;
        // UpdateStock applies the starting stock state for the same reason: no Checked or
        // SelectionChanged event has fired yet.
        editor.UpdateStock();
        if (product?.InventoryEditable == false)
            type.IsEnabled = false;
        // When purchasing is off, the purchase, cost, track and opening controls are still created
        // and held by the editor, but they are not shown.
        if (setup.Purchasing)
        {
            stack.Children.Add(UI.Panel(UI.Text("Purchasing", 18, true), purchase, cost));
            var inventory = new List<UIElement> { UI.Text("Inventory", 18, true), track, opening };
            if (product?.OpeningStockEditable == false)
                inventory.Add(UI.Muted("Change existing stock using a stock adjustment."));
            stack.Children.Add(UI.Panel(inventory.ToArray()));
        }
        var description = editor.description = editor.Field("Description", PlainText(product?.Description ?? ""), true);
        // This keeps the description as first shown, after PlainText conversion.
        editor.originalDescription = description.Text;
        stack.Children.Add(UI.Panel(description));
        // The upload list and the removed-id set are created fresh for each page build and are
        // shared with the photo handlers below.
        editor.uploads = new List<ProductPhoto>();
        editor.removed = new HashSet<long>();
        // The existing cover id; a chosen upload cover sets this to null and records the photo in
        // coverPhoto instead, so only one cover source is active.
        editor.coverId = product?.Images.FirstOrDefault(x => x.Cover)?.Id;
        editor.photoHost = new StackPanel { Spacing = 12 };
        editor.ShowPhotos();
        var photoButton = UI.Action("Add product photo",async()=>
        {
            if(await PickProductFile(true) is not {} file)return;
            // The three-image limit counts existing images not marked removed plus pending
            // uploads; for example, two kept and one upload already makes three, so the new pick
            // is refused. The check runs after the file has been picked.
            if((product?.Images.Count(x=>!editor.removed.Contains(x.Id))??0)+editor.uploads.Count>=3)
            {
                 await ShowNoticeAsync("Product limit","A product can have up to 3 images.");return;
            }
            try
            {
                // ImageBytesAsync is given a limit of 5 * 1024 * 1024 = 5,242,880 bytes; any
                // failure other than running out of memory is shown as a notice.
                var photo = new ProductPhoto(file.Name, await ImageBytesAsync(file, 5 * 1024 * 1024));
                editor.uploads.Add(photo);
                // The first upload becomes the cover only when the product has no images and no
                // cover has been chosen yet.
                if (product is null or {Images.Count:0} && editor.coverPhoto is null && editor.coverId is null) editor.coverPhoto = photo;
                // The photo list is redrawn after every accepted upload so the limit and cover
                // markers stay current.
                editor.MarkDirty(); editor.ShowPhotos();
            }
            catch (Exception error) when (error is not OutOfMemoryException) { await ShowNoticeAsync("Product photo", Friendly(error)); }
        },false);
        stack.Children.Add(UI.Panel(UI.Text("Product photos",18,true),editor.photoHost,photoButton));
        editor.downloadable = editor.Check("Downloadable product", product?.Downloadable ?? false);
        // The label reflects the saved download until ChooseDownload picks a new file.
        editor.downloadLabel = UI.Muted(product?.HasDownload == true ? "Existing download will be kept." : "No download selected.");
        stack.Children.Add(UI.Panel(UI.Text("Digital delivery", 18, true), editor.downloadable, editor.downloadLabel,
            UI.Action("Choose download file", editor.ChooseDownload, false)));
        // Each custom field gets a getter, keyed by field key, that returns its JsonElement value
        // when saving.
        editor.customGetters = new Dictionary<string, Func<JsonElement>>();
        editor.customUploads = new Dictionary<string, StorageFile>();
        var custom = new List<UIElement> { UI.Text("Company fields", 18, true) };
        foreach (var field in setup.CustomFields)
        {
            // The existing value is looked up by the field's key and stays null for new products
            // or fields that are absent.
            var context = new CustomFieldContext { field = field, existing = product?.CustomFields.TryGetValue(field.Key, out var value) == true ? value : null, editor = editor };
            // JSON strings are taken as they are, and other kinds use their JSON text, so a number
            // 5 becomes "5".
            var existingText = context.existing?.ValueKind == JsonValueKind.String ? context.existing.Value.GetString() ?? "" : context.existing?.ToString() ?? "";
            var label = field.Label + (field.Required ? " *" : "");
            // The order of the checks matters: file fields first, then any field with options
            // whatever its kind, then dates, and plain text for everything else.
            if (field.Kind == "file")
            {
                var files = new CustomFileContext { fileLabel = UI.Muted(existingText.Length > 0 ? "Existing file will be kept." : "No file selected."), fieldContext = context };
                custom.Add(UI.Stack(UI.Text(label, 14), files.fileLabel, UI.Action("Choose file", files.ChooseFile, false)));
                // A kept file sends its existing value; a newly chosen one is uploaded on save.
                editor.customGetters[field.Key] = context.ReadExisting;
            }
            else if (field.Options.Count > 0)
            {
                var choice = new ChoiceContext { choice = editor.Choice(label, field.Options, existingText, true) };
                custom.Add(choice.choice);
                editor.customGetters[field.Key] = choice.Read;
            }
            else if (field.Kind == "date")
            {
                var date = new DateContext { date = new CalendarDatePicker { Header = label, HorizontalAlignment = HorizontalAlignment.Stretch } };
                // The stored date is parsed with the invariant culture; text that cannot be parsed
                // leaves the picker empty.
                if (DateTimeOffset.TryParse(existingText, CultureInfo.InvariantCulture, DateTimeStyles.None, out var when)) date.date.Date = when;
                date.date.DateChanged += editor.OnDateChanged;
                custom.Add(date.date);
                editor.customGetters[field.Key] = date.Read;
            }
            else
            {
                var text = new TextContext { text = editor.Field(label, existingText, field.Kind == "textarea") };
                custom.Add(text.text);
                editor.customGetters[field.Key] = text.Read;
            }
        }

        // A count above one means at least one field sits under the heading, so an empty section
        // is never shown.
        if (custom.Count > 1)
            stack.Children.Add(UI.Panel(custom.ToArray()));
        editor.feedback = UI.Alert("", "");
        editor.feedback.IsOpen = false;
        stack.Children.Add(editor.feedback);
        // The save button text follows whether the page is creating or updating.
        editor.save = UI.Action(product is null ? "Create product" : "Save changes", editor.Save);
        stack.Children.Add(UI.Columns((editor.save, 1), (UI.Action("Cancel", editor.CancelEditing, false), 1)));
        // The host is added only after the whole form has been built, so the page appears
        // complete.
        ContentArea.Children.Add(editor.host);
    }

    /// <summary>
    /// The value is matched exactly against option values; a null value matches no option and gives
    /// a dash.
    /// </summary>
    private static string PickedText(IReadOnlyList<CatalogueOption> options, string? value) =>
        options.FirstOrDefault(x => x.Value == value)?.Label ?? "—";

    /// <summary>
    /// Returns null both when nothing is selected and when the selected option's value is empty.
    /// </summary>
    private static string? SelectedValue(ComboBox box) => box.SelectedItem is CatalogueOption { Value: { Length: > 0 } value } ? value : null;

    /// <summary>Picks a product photo (JPEG, PNG or WebP) or any file for a download or custom field.</summary>
    private async Task<StorageFile?> PickProductFile(bool image)
    {
        // Photos start in the Pictures library and other files in Documents; other files accept
        // any type through the "*" filter.
        var picker = new FileOpenPicker { SuggestedStartLocation = image ? PickerLocationId.PicturesLibrary : PickerLocationId.DocumentsLibrary };
        if (image) { picker.FileTypeFilter.Add(".jpg"); picker.FileTypeFilter.Add(".jpeg"); picker.FileTypeFilter.Add(".png"); picker.FileTypeFilter.Add(".webp"); }
        else picker.FileTypeFilter.Add("*");
        // A desktop WinUI picker needs an owner window handle; initialization is skipped while the
        // main handle is still zero.
        if (App.MainHandle != 0) WinRT.Interop.InitializeWithWindow.Initialize(picker, App.MainHandle);
        return await picker.PickSingleFileAsync();
    }
}
