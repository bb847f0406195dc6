/*
 * Builds the editing UI for a product's photos, downloadable file and custom fields, and for the
 * item cards of a quotation, all nested in MainWindow. ProductEditor redraws its photo list after
 * every change, tracking removed stored images and a single cover choice, and asks before
 * discarding unsaved edits. Small context classes hold one field's control or data and either turn
 * it into a JsonElement or record a picked file. QuotationItemsEditor keeps one reader delegate
 * per item card; every edit marks the tab dirty and recomputes the subtotal by calling all
 * readers, any of which may throw ArgumentException.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using ObbeLio.Core;
using ObbeLio.Windows.Controls;
using ObbeLio.Windows.Infrastructure;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace ObbeLio.Windows;

public sealed partial class MainWindow : Window
{
    private sealed partial class ProductEditor
    {
        /// <summary>
        /// Rebuilds photoHost from scratch: stored images first, then pending uploads, each row
        /// with a thumbnail, name, cover button and remove button. Every button changes editor
        /// state and then calls ShowPhotos again to redraw. The cover is held either as coverId for
        /// a stored image or as coverPhoto for a pending one, and choosing one clears the other, so
        /// at most one row reads "Cover photo".
        /// </summary>
        internal void ShowPhotos()
        {
            photoHost.Children.Clear();
            foreach (CatalogueImage image in product?.Images ?? Array.Empty<CatalogueImage>())
            {
                // Removed images stay in product.Images. They are only hidden here until the changes are
                // applied.
                if (removed.Contains(image.Id))
                {
                    continue;
                }

                Image thumb = new Image
                {
                    Source = new BitmapImage(new Uri(image.Url)),
                    Width = 100.0,
                    Height = 90.0,
                    Stretch = Stretch.Uniform
                };
                photoHost.Children.Add(UI.Columns(
                    (thumb, 1.0),
                    (UI.Text(image.Name, 14.0), 2.0),
                    (UI.Action((coverId == image.Id) ? "Cover photo" : "Use as cover", () =>
                    {
                        // Clearing coverPhoto keeps the stored image as the only cover.
                        coverId = image.Id;
                        coverPhoto = null;
                        MarkDirty();
                        ShowPhotos();
                    }), 1.0),
                    (UI.Action("Remove", () =>
                    {
                        // Only the id is recorded; product.Images itself is left unchanged.
                        removed.Add(image.Id);
                        if (coverId == image.Id)
                        {
                            // Removing the cover image leaves the product with no cover until
                            // another is chosen.
                            coverId = null;
                        }

                        MarkDirty();
                        ShowPhotos();
                    }), 1.0)));
            }

            // Pending uploads are listed after the stored images, in list order.
            ProductPhoto[] pending = uploads.ToArray();
            for (int index = 0; index < pending.Length; index++)
            {
                ProductPhoto photo = pending[index];
                BitmapImage preview = new BitmapImage();
                // The task is not awaited, so the row appears at once and the preview fills in
                // when the bytes have been set on the bitmap.
                _ = SetImageSourceAsync(photo.Bytes, preview);
                Image thumb = new Image
                {
                    Source = preview,
                    Width = 100.0,
                    Height = 90.0,
                    Stretch = Stretch.Uniform
                };
                photoHost.Children.Add(UI.Columns(
                    (thumb, 1.0),
                    (UI.Text(photo.Name, 14.0), 2.0),
                    (UI.Action((coverPhoto == photo) ? "Cover photo" : "Use as cover", () =>
                    {
                        // Clearing coverId keeps the pending photo as the only cover.
                        coverPhoto = photo;
                        coverId = null;
                        MarkDirty();
                        ShowPhotos();
                    }), 1.0),
                    (UI.Action("Remove", () =>
                    {
                        // Unlike stored images, a pending photo is dropped from uploads outright,
                        // since it was never saved.
                        uploads.Remove(photo);
                        if (coverPhoto == photo)
                        {
                            coverPhoto = null;
                        }

                        MarkDirty();
                        ShowPhotos();
                    }), 1.0)));
            }
        }

        /// <summary>
        /// If the picker is cancelled, download becomes null and the label, checkbox and dirty flag
        /// are left as they were. Picking a file also ticks the downloadable box.
        /// </summary>
        internal async void ChooseDownload()
        {
            download = await window.PickProductFile(false);
            if (download != null)
            {
                downloadLabel.Text = download.Name;
                downloadable.IsChecked = true;
                MarkDirty();
            }
        }

        /// <summary>
        /// Any date change counts as an edit; the picked value itself is read elsewhere.
        /// </summary>
        internal void OnDateChanged(CalendarDatePicker sender, CalendarDatePickerDateChangedEventArgs args)
        {
            MarkDirty();
        }

        /// <summary>
        /// A clean tab is left without asking. A dirty tab is only left when Discard is chosen;
        /// Keep editing or closing the dialog any other way returns and keeps every change.
        /// </summary>
        internal async void CancelEditing()
        {
            if (tab.Dirty)
            {
                ContentDialog dialog = new ContentDialog
                {
                    XamlRoot = window.Root.XamlRoot,
                    Title = "Discard product changes?",
                    PrimaryButtonText = "Keep editing",
                    SecondaryButtonText = "Discard",
                    DefaultButton = ContentDialogButton.Primary
                };
                if (await UI.ShowThemedAsync(dialog) != ContentDialogResult.Secondary)
                {
                    return;
                }
            }

            tab.Dirty = false;
            // When product is null the workspace is closed. Otherwise edit mode is switched off and the
            // workspace is reloaded.
            if (product == null)
            {
                await window.CloseTab(tab);
            }
            else
            {
                // The with expression copies the current state with Edit switched off, leaving the
                // rest of the state as it was.
                tab.State = state with
                {
                    Edit = false
                };
                window.ReloadWorkspace(tab);
            }
        }
    }

    /// <summary>
    /// Uploads one file as a product attachment and returns the token from the response. The bytes
    /// are read with a limit of 20 * 1024 * 1024 = 20,971,520 bytes, each upload gets a new Guid,
    /// and an empty content type falls back to application/octet-stream.
    /// </summary>
    private sealed class FileUploadContext
    {
        /// <summary>
        /// Assigned by whoever creates the context; UploadFileAsync uses it directly.
        /// </summary>
        public ObbeLioApi? client;

        internal async Task<string> UploadFileAsync(StorageFile file)
        {
            byte[] bytes = await ImageBytesAsync(file, 20 * 1024 * 1024);
            return (await client.UploadProductFileAsync(Guid.NewGuid(), "attachment", file.Name, (file.ContentType.Length <= 0) ? "application/octet-stream" : file.ContentType, bytes, CancellationToken.None)).Token;
        }
    }

    private sealed class CustomFieldContext
    {
        public CatalogueCustomField field;

        public JsonElement? existing;

        public ProductEditor editor;

        /// <summary>
        /// Returns the stored JSON value, or a JSON empty string when the field had no value.
        /// </summary>
        internal JsonElement ReadExisting()
        {
            return existing ?? JsonSerializer.SerializeToElement("");
        }
    }

    private sealed class CustomFileContext
    {
        public TextBlock fileLabel;

        public CustomFieldContext fieldContext;

        /// <summary>
        /// Stores the picked file in the editor's customUploads under this field's key, replacing
        /// any earlier pick for the same key. A cancelled picker leaves the map, label and dirty
        /// flag untouched.
        /// </summary>
        internal async void ChooseFile()
        {
            StorageFile file = await fieldContext.editor.window.PickProductFile(false);
            if (file != null)
            {
                fieldContext.editor.customUploads[fieldContext.field.Key] = file;
                fileLabel.Text = file.Name;
                fieldContext.editor.MarkDirty();
            }
        }
    }

    private sealed class ChoiceContext
    {
        public ComboBox choice;

        /// <summary>
        /// The selected value is serialized as a JSON string; with nothing selected the result is a
        /// JSON empty string.
        /// </summary>
        internal JsonElement Read()
        {
            return JsonSerializer.SerializeToElement(SelectedValue(choice) ?? "");
        }
    }

    private sealed class DateContext
    {
        public CalendarDatePicker date;

        internal JsonElement Read()
        {
            // The date is written as four-digit year, two-digit month and two-digit day, in the
            // invariant culture so the format does not depend on the user's settings; no date
            // gives a JSON empty string.
            return JsonSerializer.SerializeToElement(date.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "");
        }
    }

    private sealed class TextContext
    {
        public TextBox text;

        internal JsonElement Read()
        {
            // The text is sent as typed, without trimming.
            return JsonSerializer.SerializeToElement(text.Text);
        }
    }

    private sealed partial class QuotationItemsEditor
    {
        public TextBlock total;

        /// <summary>
        /// One reader per item card, in the order the cards were added; UpdateTotal calls them all
        /// and RemoveLine takes one out.
        /// </summary>
        public List<Func<QuotationLine>> rows;

        public NativeConnection owner;

        public MainWindow window;

        public WorkspacePage tab;

        public StackPanel list;

        /// <summary>
        /// Each line is rounded to two decimals, midpoint away from zero, before summing; for
        /// example quantity 3 at 0.335 gives 1.005, which rounds to 1.01. With no rows the subtotal
        /// is zero. If any reader throws ArgumentException, the whole subtotal is replaced by a
        /// prompt, not a partial sum.
        /// </summary>
        internal void UpdateTotal()
        {
            try
            {
                total.Text = "Subtotal before tax · " + Enumerable.Sum(rows, (Func<QuotationLine> read) =>
                {
                    QuotationLine line = read();
                    return decimal.Round(line.Quantity * line.UnitPrice, 2, MidpointRounding.AwayFromZero);
                }).ToString("N2", CultureInfo.CurrentCulture);
            }
            catch (ArgumentException)
            {
                total.Text = "Complete the item quantities and prices.";
            }
        }

        /// <summary>
        /// Builds one item card from initial, registers its reader in rows and appends the card to
        /// list. Pass changed as true for a line the user adds, so the tab is marked dirty; lines
        /// loaded from stored data pass false and leave it clean.
        /// </summary>
        internal void AddLine(QuotationLine initial, bool changed)
        {
            QuotationLineCard line = new QuotationLineCard();
            line.editor = this;
            line.initial = initial;
            line.name = new TextBox
            {
                Header = "Item name *",
                Text = line.initial.Name,
                MaxLength = 191
            };
            // Quantity and price are shown in the current culture, the same culture ReadLine
            // parses with.
            line.quantity = new TextBox
            {
                Header = "Quantity *",
                Text = line.initial.Quantity.ToString(CultureInfo.CurrentCulture),
                VerticalAlignment = VerticalAlignment.Top
            };
            line.price = new TextBox
            {
                Header = "Unit price *",
                Text = line.initial.UnitPrice.ToString(CultureInfo.CurrentCulture),
                VerticalAlignment = VerticalAlignment.Top
            };
            line.productId = line.initial.ProductId;
            // A stored unit id becomes the only preset option, labelled "Current unit"; further
            // options come from LookupUnitsAsync.
            line.units = new RecordLookup("Unit", false, line.initial.UnitId.HasValue ? new[] { new FieldOption(line.initial.UnitId.Value.ToString(), "Current unit") } : Array.Empty<FieldOption>(), Array.Empty<FieldOption>(), LookupUnitsAsync);
            // Taxes allow several selections, and each stored tax code is used as both value and
            // label.
            line.taxes = new RecordLookup("Taxes", true, (line.initial.Taxes ?? Array.Empty<string>()).Select((string code) => new FieldOption(code, code)).ToArray(), Array.Empty<FieldOption>(), line.LookupTaxesAsync);
            line.descriptionText = PlainText(line.initial.Description ?? "");
            line.description = new TextBox
            {
                Header = "Item description",
                Text = line.descriptionText,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 75.0,
                MaxLength = 20000
            };
            line.hsn = new TextBox
            {
                Header = "HSN / SAC code",
                Text = line.initial.HsnSacCode ?? "",
                MaxLength = 191
            };
            // The bound delegate is stored on the card so RemoveLine can take this exact entry out
            // of rows.
            line.read = line.ReadLine;
            rows.Add(line.read);
            line.card = new ContentControl
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            StackPanel actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10.0
            };
            actions.Children.Add(UI.Action("Choose product", line.ChooseProduct));
            actions.Children.Add(UI.Action("Remove item", line.RemoveLine));
            TextBox[] boxes = new TextBox[5]
            {
                line.name,
                line.quantity,
                line.price,
                line.description,
                line.hsn
            };
            foreach (TextBox box in boxes)
            {
                // Any text edit marks the tab dirty and refreshes the subtotal, since quantity or
                // price may have changed.
                box.TextChanged += OnTextChanged;
            }

            // Unit and tax changes only mark the tab dirty; they do not enter the subtotal.
            line.units.Changed += delegate
            {
                tab.Dirty = true;
            };
            line.taxes.Changed += delegate
            {
                tab.Dirty = true;
            };
            Expander expander = new Expander();
            expander.Header = "Description and tax";
            expander.Content = UI.Stack(line.description, line.hsn, line.taxes);
            expander.HorizontalAlignment = HorizontalAlignment.Stretch;
            expander.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            line.card.Content = UI.Section(UI.Stack(line.name, UI.AdaptiveColumns(150.0, line.quantity, line.price, line.units), expander, actions));
            list.Children.Add(line.card);
            if (changed)
            {
                tab.Dirty = true;
            }

            UpdateTotal();
        }

        /// <summary>
        /// Opens a new client for each lookup and disposes it when the lookup finishes.
        /// </summary>
        internal async Task<IReadOnlyList<FieldOption>> LookupUnitsAsync(string q, CancellationToken ct)
        {
            using ObbeLioApi client = owner.Open();
            return (await client.LookupAsync("product-units", q, ct)).Options;
        }

        internal void OnTextChanged(object? sender, TextChangedEventArgs args)
        {
            tab.Dirty = true;
            UpdateTotal();
        }
    }

    /// <summary>
    /// One line card of the quotation items editor (built by QuotationItemsEditor.AddLine): its controls, how the
    /// line is read back, and its Choose product and Remove item actions.
    /// </summary>
    private sealed class QuotationLineCard
    {
        public QuotationItemsEditor editor;
        public QuotationLine initial;
        public TextBox name, quantity, price, description, hsn;
        /// <summary>
        /// Starts as the initial line's product and is replaced by ChooseProduct.
        /// </summary>
        public long? productId;
        public RecordLookup units, taxes;
        public string descriptionText;
        public Func<QuotationLine> read;
        public ContentControl card;

        /// <summary>
        /// Same pattern as the unit lookup: a fresh client per search, disposed afterwards.
        /// </summary>
        internal async Task<IReadOnlyList<FieldOption>> LookupTaxesAsync(string q, CancellationToken ct)
        {
            using ObbeLioApi client = editor.owner.Open();
            return (await client.LookupAsync("taxes", q, ct)).Options;
        }

        /// <summary>
        /// Quantity and price are read in the current culture, as they are shown; a missing name, a
        /// quantity that is not above zero or a negative price throws ArgumentException. An
        /// untouched description is sent as stored, so its formatting survives.
        /// </summary>
        internal QuotationLine ReadLine()
        {
            if (name.Text.Trim().Length == 0) throw new ArgumentException("Name every item.");
            if (!decimal.TryParse(quantity.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var count) || count <= 0) throw new ArgumentException("Enter a quantity above zero for every item.");
            if (!decimal.TryParse(price.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var unitPrice) || unitPrice < 0) throw new ArgumentException("Enter a unit price for every item.");
            // The unit counts only if its value is a string of plain digits, with no sign or
            // separators; anything else gives no unit. No taxes gives an empty array, and a blank
            // HSN / SAC code gives null.
            return new QuotationLine(initial.Id, name.Text.Trim(), description.Text == descriptionText ? initial.Description : description.Text, count, unitPrice, productId,
                long.TryParse(units.Value as string, NumberStyles.None, CultureInfo.InvariantCulture, out var unit) ? unit : null, (taxes.Value as string[]) ?? [], hsn.Text.Trim() is { Length: > 0 } code ? code : null);
        }

        /// <summary>Links the line to a catalogue product and takes the product's name.</summary>
        internal async void ChooseProduct()
        {
            // Collects labels from every lookup the dialog runs, so the chosen value's label can
            // be found afterwards.
            var labels = new Dictionary<string, string>();
            var product = new RecordLookup("Product", false, [], [], async (q, ct) =>
            {
                using ObbeLioApi client = editor.owner.Open();
                var options = (await client.LookupAsync("products", q, ct)).Options;
                foreach (var option in options) labels[option.Value] = option.Label;
                return options;
            });
            var dialog = new ContentDialog { XamlRoot = editor.window.Root.XamlRoot, Title = "Choose product", Content = product, PrimaryButtonText = "Use product", CloseButtonText = "Cancel" };
            // Returns without change when the dialog is cancelled, nothing is picked, or the value
            // is not a plain non-negative integer.
            if (await UI.ShowThemedAsync(dialog) != ContentDialogResult.Primary || product.Value is not string value || !long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var id)) return;
            productId = id;
            // If the chosen value's label was not seen in any lookup, the current name is kept.
            if (labels.TryGetValue(value, out var label)) name.Text = label;
            editor.tab.Dirty = true;
        }

        /// <summary>
        /// Removes the card's reader and the card itself, so the recomputed subtotal no longer
        /// includes this line.
        /// </summary>
        internal void RemoveLine()
        {
            editor.rows.Remove(read);
            editor.list.Children.Remove(card);
            editor.tab.Dirty = true;
            editor.UpdateTotal();
        }
    }
}
