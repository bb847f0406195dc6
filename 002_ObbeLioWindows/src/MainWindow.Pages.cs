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
    /// <summary>
    /// Builds the product page: a read-only summary when an existing product is opened without
    /// Edit, otherwise the create/edit form. A pending unconfirmed save takes priority over both.
    /// </summary>
    private async Task Product(WorkspacePage tab, RecordViewState state, CancellationToken ct)
    {
        // Captured before the await so the pending-save check below uses the connection that was
        // current when the page started loading.
        var connect = CaptureConnection();
        var loaded = await api.EditProductAsync(state.Id, ct);
        // Stops here if the tab was closed or switched during the load, before any UI is touched.
        ct.ThrowIfCancellationRequested();
        var p = loaded.Product;
        var setup = loaded.Setup;
        tab.Title = p is null ? "New product" : p.Name;
        tab.Item.Header = tab.Title;
        // The first child is taken to be the page heading, so it is retitled to match the tab.
        if (ContentArea.Children.FirstOrDefault() is TextBlock first)
            first.Text = tab.Title;
        // While an earlier product save is unconfirmed, neither summary nor form is shown, which
        // prevents a second submit of the same product before the first one is resolved.
        if (await Commands.PendingProduct(connect) is not null)
        {
            ContentArea.Children.Add(UI.Panel(UI.Text("Check your previous product save", 18, true),
                UI.Action("Check saved product", () => ConnectedRecordPage(tab, "products", p?.Id, ct), false),
                UI.Action("Cancel if not saved", () => ConnectedRecordPage(tab, "products", p?.Id, ct), false)));
            return;
        }

        // Read-only view; Edit re-enters this method with Edit set to true instead of building the
        // form here.
        if (p is not null && !state.Edit)
        {
            var images = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            foreach (var image in p.Images)
                images.Children.Add(new Image
                {
                    Source = new BitmapImage(new Uri(image.Url)), Width = 140, Height = 130, Stretch = Stretch.UniformToFill
                });
            var info = new List<UIElement>
            {
                UI.Text(p.Type == "service" ? "Service" : "Goods", 16, true),
                UI.Text(Money.Format(p.Price, setup.Currency), 26, true)
            };
            // The photo strip is added only when at least one image exists, so a product without
            // photos shows no empty row.
            if (images.Children.Count > 0)
                info.Add(images);
            info.Add(UI.Columns((UI.Muted("SKU"), 1), (UI.Text(p.Sku ?? "—"), 2)));
            info.Add(UI.Columns((UI.Muted("Category"), 1), (UI.Text(PickedText(setup.Categories, p.CategoryId)), 2)));
            info.Add(UI.Columns((UI.Muted("Unit"), 1), (UI.Text(PickedText(setup.Units, p.UnitId)), 2)));
            if (p.PurchaseInformation)
                info.Add(UI.Columns((UI.Muted("Cost price"), 1), (UI.Text(Money.Format(p.PurchasePrice ?? 0, setup.Currency)), 2)));
            info.Add(UI.Columns((UI.Muted("Stock tracking"), 1), (UI.Text(p.TrackInventory ? "On" : "Off"), 2)));
            if (!string.IsNullOrWhiteSpace(p.Description))
                info.Add(UI.Text(PlainText(p.Description)));
            ContentArea.Children.Add(UI.Panel(info.ToArray()));
            if (p.CanEdit)
                ContentArea.Children.Add(UI.Action("Edit product", () => _ = Product(tab, state with { Edit = true }, ct)));
            await ConnectedRecordWork(tab, "products", p.Id, ct);
            return;
        }

        // An existing product that cannot be edited, or a new one when creation is not allowed,
        // stops before any form is built.
        if (p is { CanEdit: false } || (p is null && !setup.CanCreate))
        {
            Denied();
            return;
        }

        var stack = new StackPanel { Spacing = 20 };
        // Keep normal WinUI text width predictable on the minimum desktop viewport.
        var host = new ContentControl { Content = stack, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        var name = Field2("Product name *", p?.Name);
        var sku = Field2("SKU / barcode", p?.Sku);
        var type = Choice("Product type *", new[]
        {
            new CatalogueOption("goods", "Goods"), new CatalogueOption("service", "Service")
        }, p?.Type ?? "goods");
        var category = Choice("Category", setup.Categories, p?.CategoryId, true);
        // Initially only subcategories under the product's current category are offered; a new
        // product has a null category, so only parent-less entries match.
        var subcategory = Choice("Subcategory", setup.Subcategories.Where(x => x.ParentId == p?.CategoryId).ToArray(),
            p?.SubCategoryId, true);
        category.SelectionChanged += (_, _) =>
        {
            // Index minus one relies on Choice with its last argument true putting an empty entry
            // first. Selecting that entry gives -1 and would fail here.
            var cid = setup.Categories[category.SelectedIndex - 1].Value;
            var items = setup.Subcategories.Where(x => x.ParentId == cid).ToArray();
            subcategory.ItemsSource = Options(items);
            // Falls back to the subcategory marked Default, or no selection when none is marked.
            subcategory.SelectedItem = items.FirstOrDefault(x => x.Default);
            subcategory.IsEnabled = items.Length > 0;
        };
        var unit = Choice("Unit", setup.Units, p?.UnitId ?? setup.Units.FirstOrDefault(x => x.Default)?.Value, true);
        stack.Children.Add(UI.Panel(UI.Text("Product details", 18, true), Paired(type, name,
            sku, unit, category, subcategory)));
        var price = Field2($"Selling price ({setup.Currency}) *", p?.Price.ToString(CultureInfo.CurrentCulture) ?? "0");
        var code = Field2("HSN / SAC code", p?.HsnSacCode);
        var allow = CheckBox("Customers can purchase this item", p?.AllowPurchase ?? false);
        // A tax box starts checked only when the product already carries that tax id; new products
        // start with none.
        var taxBoxes = setup.Taxes.Select(option => (option, box: CheckBox(option.Label, p?.TaxIds.Contains(option.Value) == true))).ToArray();
        var taxes = UI.Stack(taxBoxes.Select(x => (UIElement)x.box).ToArray());
        stack.Children.Add(UI.Panel(UI.Text("Sales", 18, true), Paired(price, code),
            UI.Text("Taxes", 14, true), taxes, allow));
        var purchase = CheckBox("Record purchase information", p?.PurchaseInformation ?? false);
        var cost = Field2($"Cost price ({setup.Currency}) *", p?.PurchasePrice?.ToString(CultureInfo.CurrentCulture) ?? "0");
        cost.IsEnabled = purchase.IsChecked == true;
        purchase.Checked += (_, _) => cost.IsEnabled = true;
        purchase.Unchecked += (_, _) =>
        {
            cost.IsEnabled = false;
            // Cleared so a cost price is not kept once purchase information is turned off.
            cost.Text = "";
        };
        var track = CheckBox("Track stock for this item", p?.TrackInventory ?? false);
        var opening = Field2("Opening stock", p?.OpeningStock?.ToString(CultureInfo.CurrentCulture) ?? "0");
        // Opening stock becomes editable only when the server marked it editable; a new product
        // (null p) keeps it locked.
        track.Checked += (_, _) => { track.IsChecked = true; opening.IsEnabled = p?.OpeningStockEditable == true; };
        track.Unchecked += (_, _) =>
        {
            track.IsChecked = false;
            opening.IsEnabled = false;
            // Turning tracking off resets opening stock to zero rather than keeping the typed
            // value.
            opening.Text = "0";
        };
        type.SelectionChanged += (_, _) =>
        {
            // Index 1 is "service": services carry no purchase or stock data, so both are switched
            // off and the opening stock reset.
            if (type.SelectedIndex == 1)
            {
                purchase.IsChecked = false;
                track.IsChecked = false;
                opening.Text = "0";
            }
        };
        SyncProductSupport();
        // Once the server says inventory is not editable, the goods/service type is locked, since
        // switching it would clear stock fields.
        if (p?.InventoryEditable == false)
            type.IsEnabled = false;
        // The purchase and stock controls still exist when purchasing is off; they just are not
        // placed on the page, and their values are still sent.
        if (setup.Purchasing)
        {
            stack.Children.Add(UI.Panel(UI.Text("Purchasing", 18, true), purchase, cost));
            var inventory = new List<UIElement> { UI.Text("Inventory", 18, true), track, opening };
            if (p?.OpeningStockEditable == false)
                inventory.Add(UI.Muted("Change existing stock using a stock adjustment."));
            stack.Children.Add(UI.Panel(inventory.ToArray()));
        }
        var description = Field2("Description", PlainText(p?.Description ?? ""), true);
        // Kept so the plain-text description can be compared with its starting value.
        var originalDescription = description.Text;
        stack.Children.Add(UI.Panel(description));
        var uploads = new List<ProductPhoto>();
        var removed = new HashSet<long>();
        // The existing cover id; a chosen upload cover sets this to null and records the file in
        // coverPhoto instead, so only one cover source is active.
        long? coverId = p?.Images.FirstOrDefault(x => x.Cover)?.Id;
        StorageFile? coverPhoto = null;
        var photoHost = new StackPanel { Spacing = 12 };
        void DrawPhotos()
        {
            // Redrawn from scratch after every change to removals, uploads or the cover, so tiles
            // always match the three collections.
            photoHost.Children.Clear();
            foreach (var photo in p?.Images ?? [])
            {
                if (removed.Contains(photo.Id))
                    continue;
                // The server's CoverImageId, when present, outranks a locally chosen coverId for
                // existing photos.
                var cover = photo.Id == (p?.CoverImageId ?? coverId);
                photoHost.Children.Add(ProductPhotoTile(new UploadPhotoPreview(photo.Url, photo.Id, AltText: photo.AltText),
                    () => removed.Add(photo.Id), () => { coverId = photo.Id; coverPhoto = null; DrawPhotos(); },
                    cover));
            }
            foreach (var photo in uploads)
                photoHost.Children.Add(ProductPhotoTile(photo, () => uploads.Remove(photo), () =>
                {
                    // Only one upload may be the cover at a time, so the previous one is unmarked
                    // first.
                    var oldCover = uploads.FirstOrDefault(x => x.Cover);
                    if (oldCover is not null)
                        oldCover.Cover = false;
                    photo.Cover = true;
                    coverPhoto = photo.File;
                    coverId = null;
                    DrawPhotos();
                }));
            // Measured before the add tile is appended, so an empty list gets the large
            // first-image tile.
            var empty = photoHost.Children.Count == 0;
            var emptyPhoto = UI.Muted("Add an image for the catalogue, quote, or invoice.");
            emptyPhoto.HorizontalAlignment = HorizontalAlignment.Center;
            photoHost.Children.Add(Stack(empty ? Cell(Circle(Glyphs.ImageAdd,22,false,true),110,110,true,UploadImage,"Choose product image") : Cell(FilePlaceholderIcon(Glyphs.ImageAdd,20,true),76,70,UploadImage,"Add another product image"),emptyPhoto));
        }
        DrawPhotos();
        var photoButton = UI.Action("Add product photo",async()=>
        {
            if(await PickImageAsync() is not {Length:>0} file)return;
            // Existing photos not marked for removal plus pending uploads are capped at 3. For
            // example, 2 kept and 1 upload blocks a fourth.
            if((p?.Images.Count(x=>!removed.Contains(x.Id))??0)+uploads.Count>=3)
            {
                 WorkspaceMessage("Product limit","A product can have up to 3 images.",InfoBarSeverity.Warning);return;
            }
            // The first upload for a product without images becomes the cover automatically.
            uploads.Add(new(file,(p is null or {Images.Count:0})));
            DrawPhotos();
        },false);
        stack.Children.Add(UI.Panel(UI.Text("Product photos",18,true),photoHost,photoButton));
        var downloadable = CheckBox("Downloadable product", p?.Downloadable ?? false);
        StorageFile? download = null;
        var downloadLabel = UI.Muted(p?.HasDownload == true ? "Existing download will be kept." : "No download selected.");
        stack.Children.Add(UI.Panel(UI.Text("Digital delivery", 18, true), downloadable, downloadLabel,
            UI.Action("Choose download file", async () =>
            {
                var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
                picker.FileTypeFilter.Add("*");
                // Desktop WinUI pickers need the owner window handle; with no handle the picker is
                // used uninitialised.
                if (App.MainHandle != 0) WinRT.Interop.InitializeWithWindow.Initialize(picker, App.MainHandle);
                var file = await picker.PickSingleFileAsync();
                if (file is null) return;
                download = file;
                downloadLabel.Text = $"Selected: {file.Name}";
            }, false)));
        var customGetters = new Dictionary<string, Func<JsonElement>>();
        var customUploads = new Dictionary<string, StorageFile>();
        var custom = new List<UIElement> { UI.Text("Company fields", 18, true) };
        foreach (var field in setup.CustomFields)
        {
            var existing = p?.CustomFields.GetValueOrDefault(field.Key);
            // Existing custom values are matched by their string form, and an absent value becomes
            // an empty string.
            var existingText = existing?.ToString() ?? "";
            var label = field.Label + (field.Required ? " *" : "");
            if (field.Kind == "file")
            {
                var fileLabel = UI.Muted(existingText.Length > 0 ? "Existing file will be kept." : "No file selected.");
                custom.Add(UI.Stack(UI.Text(label, 14), fileLabel, UI.Action("Choose file", async () =>
                {
                    var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
                    picker.FileTypeFilter.Add("*");
                    if (App.MainHandle != 0)
                        WinRT.Interop.InitializeWithWindow.Initialize(picker, App.MainHandle);
                    var file = await picker.PickSingleFileAsync();
                    if (file is null) return;
                    customUploads[field.Key] = file;
                    fileLabel.Text = $"Selected: {file.Name}";
                }, false)));
                customGetters[field.Key] = () => JsonSerializer.SerializeToElement(
                    customUploads.TryGetValue(field.Key, out var file) ? file.Path : "");
            }
            else if (field.Options.Count > 0)
            {
                var choice = Choice(label, field.Options, existingText, true);
                custom.Add(choice);
                customGetters[field.Key] = () => JsonSerializer.SerializeToElement(StringChoice(choice) ?? "");
            }
            else if (field.Kind == "date")
            {
                var date = new CalendarDatePicker { Header = label, HorizontalAlignment = HorizontalAlignment.Stretch };
                // An unparseable stored date leaves the picker empty rather than failing the page.
                if (DateTimeOffset.TryParse(existingText, out var when)) date.Date = when;
                date.DateChanged += DateFieldChanged;
                custom.Add(date);
                customGetters[field.Key] = () => JsonSerializer.SerializeToElement(
                    date.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "");
            }
            else
            {
                var value = Field2(label, existingText, field.Kind == "textarea");
                custom.Add(value);
                customGetters[field.Key] = () => JsonSerializer.SerializeToElement(value.Text);
            }
        }

        // The heading is always the first item, so a count of one means there are no custom fields
        // and the panel is skipped.
        if (custom.Count > 1)
            stack.Children.Add(UI.Panel(custom.ToArray()));
        var feedback = UI.Alert("", "");
        feedback.IsOpen = false;
        stack.Children.Add(feedback);
        // Declared before assignment so Save, a local function, can disable and re-enable the
        // button it belongs to.
        Button? save = null;
        save = UI.Action(p is null ? "Create product" : "Save changes", Save);
        stack.Children.Add(UI.Columns((save, 1), (UI.Action("Cancel", () => ConnectedRecordPage(tab, "products", p?.Id, ct), false), 1)));
        ContentArea.Children.Add(host);
        async void Save()
        {
            ClearForm(host);
            feedback.IsOpen = false;
            // Disabled while the request runs to stop double submission.
            save?.IsEnabled = false;
            try
            {
                var saved = await api.ProductAsync(p?.Id, type.SelectedIndex == 0 ? "goods" : "service",
                    name.Text, sku.Text,
                    RecordText(unit, "unit_id"), RecordText(category, "sales_product_category_id"), RecordText(subcategory, "sales_product_sub_category_id"),
                    price.Text, code.Text, allow.IsChecked == true, purchase.IsChecked == true, cost.Text,
                    track.IsChecked == true, opening.Text,
                    taxBoxes.Where(x => x.box.IsChecked == true).Select(x => x.option.Value).ToArray(),
                    description.Text, downloadable.IsChecked == true, download, purchase.IsEnabled, track.IsEnabled, opening.IsEnabled,
                    type.IsEnabled, customGetters.ToDictionary(x => x.Key, x => x.Value()),
                    null, removed.ToArray(), (coverPhoto,setup.Media?.ProductImageLimit??3), uploads.Where(x => !x.Cover).Select(x => (x.File, x.Id, crop: new CatalogueCropArea
                    { X = x.X, Y = x.Y, Width = x.Width, Height = x.Height, Zoom = x.Zoom })).ToArray(), ConnectedRecordVersion(tab));
                SetConnectedRecord(tab, "products", saved.Id);
                // The saved id replaces the state, so a new product reopens as its own record in
                // read-only view.
                state = state with { Id = saved.Id, Edit = false, BackRecordVersion = null };
                // Discarded on purpose: the list refresh runs alongside reopening this page.
                _ = Pages.RefreshPageAsync<ProductsPage>();
                await Product(tab, state, ct);
            }
            catch (ApiException ex) { ShowFeedback(feedback,ValidationText(ex)); }
            finally { if (save?.IsEnabled == false) save.IsEnabled = true; }
        }
    }
}
