/*
 * Builds the editable WinUI rows behind policy-term values (time slots, tax bands, component
 * mappings) and the product edit form. Each row captures its input boxes in a reader delegate,
 * adds it to a shared list or dictionary, and removes both the row and that delegate on "Remove",
 * so a list's Read collects only the rows still on screen. ProductEditor builds fields that mark
 * the tab dirty when changed. Its SubmitAsync either confirms an earlier pending save or uploads
 * photos and files, sends the assembled values through window.Commands, and reloads the workspace
 * tab.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ObbeLio.Core;
using ObbeLio.Windows.Infrastructure;
using Windows.Storage;

namespace ObbeLio.Windows;

public sealed partial class MainWindow : Window
{
    private sealed partial class PolicyTermEditor
    {
        /// <summary>
        /// Throws ArgumentException before reading any value when the effective date is missing or
        /// the reason is blank after trimming; otherwise returns an anonymous object for the caller
        /// to serialize.
        /// </summary>
        internal object Read()
        {
            if (date.Date is null || reason.Text.Trim().Length == 0) throw new ArgumentException("Choose an effective date and enter the reason.");
            var selected = new Dictionary<string, object>();
            // Only fields whose include box is ticked are sent, and input.Read may itself throw on
            // bad text. Unticked fields are simply absent from values, not sent as null.
            foreach (var (field, include, input) in values)
                if (include.IsChecked == true) selected[field.Key] = input.Read();
            return new
            {
                category = model.Category,
                employeeId = model.EmployeeId,
                packVersionId = model.PackVersionId,
                effectiveFrom = date.Date.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                effectiveUntil = until.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                previousVersion = previous.SelectedItem is int version ? version : (int?)null,
                expectedRevision = model.History.Revision,
                values = selected,
                reason = reason.Text.Trim()
            };
        }
    }

    /// <summary>
    /// Its handlers fit RoutedEventHandler, e.g. a checkbox's Checked and Unchecked events, to
    /// toggle one host control. host must be assigned before either event fires.
    /// </summary>
    private sealed class HostSwitch
    {
        public ContentControl host = null!;

        internal void Enable(object sender, RoutedEventArgs e) => host.IsEnabled = true;

        internal void Disable(object sender, RoutedEventArgs e) => host.IsEnabled = false;
    }

    private sealed class TimeSlotReaders
    {
        public Dictionary<int, List<Func<int[]>>> readers = null!;

        /// <summary>
        /// Calls every reader only now, so the result reflects the current text. Each key maps to
        /// an array of [start, end] minute pairs, one per remaining row.
        /// </summary>
        internal object Read() => readers.ToDictionary(p => p.Key, p => p.Value.Select(read => read()).ToArray());
    }

    /// <summary>
    /// index picks this panel's entry in owner.readers, so that key must already exist there, or
    /// Add and Remove throw KeyNotFoundException.
    /// </summary>
    private sealed class TimeSlotList
    {
        public StackPanel slots = null!;
        public int index;
        public TimeSlotReaders owner = null!;

        internal void Add(int start, int end)
        {
            // Minutes are shown as clock text through PolicyTermValues.Clock and parsed back by
            // PolicyTermValues.Minute when read.
            var from = new TextBox { Text = PolicyTermValues.Clock(start), Width = 90, Header = "From" };
            var to = new TextBox { Text = PolicyTermValues.Clock(end), Width = 90, Header = "To" };
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // The closure holds the two boxes rather than their values, so later edits are picked
            // up.
            Func<int[]> read = () => new[] { PolicyTermValues.Minute(from.Text), PolicyTermValues.Minute(to.Text) };
            row.Children.Add(from);
            row.Children.Add(to);
            row.Children.Add(UI.Action("Remove", () =>
            {
                slots.Children.Remove(row);
                // Each Add creates a new closure, so this removes only this row's reader and
                // leaves the other rows' readers in place.
                owner.readers[index].Remove(read);
            }, false));
            slots.Children.Add(row);
            owner.readers[index].Add(read);
        }

        /// <summary>
        /// The default slot runs from 540 to 1020 minutes, that is 9 to 17 hours.
        /// </summary>
        internal void AddDefault() => Add(540, 1020);
    }

    private sealed class TaxBandList
    {
        public StackPanel panel = null!;
        public List<Func<object>> rows = null!;

        internal void Add(long lower, long? upper, long rate)
        {
            // Amounts are held in hundredths and shown with two decimals. For example, lower
            // 150000 displays "1500.00" and rate 2500 displays "25.00".
            var from = new TextBox { Header = "From (ZMW)", Text = (lower / 100m).ToString("0.00", CultureInfo.InvariantCulture) };
            // A null upper bound shows as an empty box, and an empty or whitespace box reads back
            // as null.
            var to = new TextBox { Header = "To (blank for no limit)", Text = upper is { } limit ? (limit / 100m).ToString("0.00", CultureInfo.InvariantCulture) : "" };
            var percent = new TextBox { Header = "Rate (%)", Text = (rate / 100m).ToString("0.00", CultureInfo.InvariantCulture) };
            var row = UI.Stack(new UIElement[] { from, to, percent });
            // Parsing happens only when Read runs, so a bad number surfaces at save time rather
            // than while typing.
            Func<object> read = () => new
            {
                lower = PolicyTermValues.Number(from.Text, 2),
                upper = string.IsNullOrWhiteSpace(to.Text) ? (long?)null : PolicyTermValues.Number(to.Text, 2),
                rate = PolicyTermValues.Number(percent.Text, 2)
            };
            row.Children.Add(UI.Action("Remove band", () =>
            {
                panel.Children.Remove(row);
                rows.Remove(read);
            }, false));
            rows.Add(read);
            panel.Children.Add(row);
        }

        /// <summary>
        /// The starting band covers everything from 0 with no upper limit, at a 0% rate.
        /// </summary>
        internal void AddDefault() => Add(0, null, 0);

        /// <summary>
        /// Bands come back in the order they were added, not sorted by lower bound.
        /// </summary>
        internal object Read() => rows.Select(read => read()).ToArray();
    }

    private sealed class ComponentMappingList
    {
        public PolicyTermLookups lookups = null!;
        public StackPanel panel = null!;
        public List<Func<object>> rows = null!;

        internal void Add(long? componentId, string treatment, string code)
        {
            var mapping = new ComponentMapping { list = this, componentId = componentId, code = code };
            // Preselects the component whose Id equals the given componentId; when none matches,
            // nothing is selected.
            mapping.component = new ComboBox { Header = "Component", ItemsSource = lookups.Components, SelectedItem = lookups.Components.FirstOrDefault(mapping.Matches) };
            mapping.kind = new ComboBox { Header = "Treatment", ItemsSource = new[] { "earning", "deduction", "statutory" }, SelectedItem = treatment };
            mapping.target = new ComboBox { Header = "Definition" };
            // The handler is attached and FillTargets runs once here, so the definition list
            // matches the initial treatment before the user changes anything.
            mapping.kind.SelectionChanged += mapping.KindChanged;
            mapping.FillTargets();
            mapping.row = UI.Stack(new UIElement[] { mapping.component, mapping.kind, mapping.target });
            // Stored once, so the delegate added to rows is the same one Remove later takes out.
            mapping.read = mapping.Read;
            mapping.row.Children.Add(UI.Action("Remove mapping", mapping.Remove, false));
            rows.Add(mapping.read);
            panel.Children.Add(mapping.row);
        }

        internal void AddDefault() => Add(null, "earning", "");

        internal object Read() => rows.Select(read => read()).ToArray();
    }

    private sealed class ComponentMapping
    {
        public long? componentId;
        public ComboBox target = null!;
        public ComboBox kind = null!;
        public string code = "";
        public ComboBox component = null!;
        public StackPanel row = null!;
        public Func<object> read = null!;
        public ComponentMappingList list = null!;

        internal bool Matches(PolicyTermComponent c) => c.Id == componentId;

        internal void FillTargets()
        {
            // "earning" and "deduction" use the lookup code lists. Any other treatment, including
            // "statutory" or no selection, gets the fixed four statutory codes.
            IReadOnlyList<string> codes = kind.SelectedItem as string == "earning" ? list.lookups.EarningCodes
                : kind.SelectedItem as string == "deduction" ? list.lookups.DeductionCodes
                : new[] { "paye", "napsa", "nhima", "sdl" };
            target.ItemsSource = codes;
            // Reapplies the code given when the row was created, not the user's last pick.
            target.SelectedItem = code;
        }

        internal void KindChanged(object sender, SelectionChangedEventArgs e) => FillTargets();

        /// <summary>
        /// Members are evaluated in order, so the error names the first missing choice: component,
        /// then treatment, then definition.
        /// </summary>
        internal object Read() => new
        {
            componentId = (component.SelectedItem as PolicyTermComponent ?? throw new ArgumentException("Choose a salary component.")).Id,
            treatment = kind.SelectedItem as string ?? throw new ArgumentException("Choose a component treatment."),
            code = target.SelectedItem as string ?? throw new ArgumentException("Choose an earning or deduction definition.")
        };

        internal void Remove()
        {
            list.panel.Children.Remove(row);
            list.rows.Remove(read);
        }
    }

    private sealed partial class ProductEditor
    {
        public MainWindow window = null!;
        public NativeConnection owner = null!;
        public WorkspacePage tab = null!;
        public RecordViewState state = null!;
        public CatalogueProduct? product;
        public ComboBox subcategory = null!;
        public CatalogueSetup setup = null!;
        public ComboBox category = null!;
        public TextBox cost = null!;
        public CheckBox track = null!;
        public ComboBox type = null!;
        public TextBox opening = null!;
        public StackPanel photoHost = null!;
        public HashSet<long> removed = null!;
        public long? coverId;
        public ProductPhoto? coverPhoto;
        public List<ProductPhoto> uploads = null!;
        public StorageFile? download;
        public TextBlock downloadLabel = null!;
        public CheckBox downloadable = null!;
        public Dictionary<string, StorageFile> customUploads = null!;
        public ContentControl host = null!;
        public Button save = null!;
        public TextBox name = null!;
        public TextBox price = null!;
        public CheckBox purchase = null!;
        public Dictionary<string, Func<JsonElement>> customGetters = null!;
        public TextBox sku = null!;
        public ComboBox unit = null!;
        public (CatalogueOption, CheckBox)[] taxBoxes = null!;
        public TextBox code = null!;
        public CheckBox allow = null!;
        public TextBox description = null!;
        public string? originalDescription;
        public InfoBar feedback = null!;

        /// <summary>
        /// Fire-and-forget: SubmitAsync reports its own failures in feedback, so the discarded task
        /// is not awaited.
        /// </summary>
        internal void Save() => _ = SubmitAsync(false);

        internal void Cancel() => _ = SubmitAsync(true);

        /// <summary>
        /// Uploads new photos and files, then saves the form through NativeCommands.SaveProduct.
        /// While an earlier save is unconfirmed it checks that save instead; cancel withdraws it
        /// when the server never applied it.
        /// </summary>
        internal async Task SubmitAsync(bool cancel)
        {
            // Disabling the button blocks a second submit while this one runs, and the finally
            // block turns it back on.
            if (save is not null) save.IsEnabled = false;
            feedback.IsOpen = false;
            // Cancelling the window's connection lifetime aborts the uploads and commands below.
            var ct = window.connectionLifetime.Token;
            try
            {
                // The check path runs when cancelling or when window.Commands.PendingProduct
                // reports an unconfirmed save, so a new save is not sent on top of an unresolved
                // one.
                if (cancel || await window.Commands.PendingProduct(owner) is not null)
                {
                    var result = await window.Commands.CheckProduct(owner, cancel, ct);
                    // After each await, the result is dropped if the window has since switched
                    // connections.
                    if (!window.SameConnection(owner)) return;
                    if (!result.Confirmed) throw new InvalidOperationException("The previous save is still being checked. Try again shortly.");
                    // When the check returns a product, the tab leaves edit mode and shows that
                    // product's Id. Otherwise only the reload happens.
                    if (result.Product is { } checkedSave) tab.State = state with { Id = checkedSave.Id, Edit = false };
                    window.ReloadWorkspace(tab);
                    return;
                }
                using var client = owner.Open();
                var imageTokens = new List<string>();
                string? coverUpload = null;
                foreach (var photo in uploads)
                {
                    // The media type comes from the extension: .png and .webp are matched
                    // case-insensitively, and anything else is sent as image/jpeg.
                    var media = photo.Name.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : photo.Name.EndsWith(".webp", StringComparison.OrdinalIgnoreCase) ? "image/webp" : "image/jpeg";
                    // Photos that already carry a token reuse it. Others are uploaded one at a
                    // time under a fresh Guid.
                    var token = photo.Token ?? (await client.UploadProductFileAsync(Guid.NewGuid(), "image", photo.Name, media, photo.Bytes, ct)).Token;
                    imageTokens.Add(token);
                    // Reference comparison: the cover upload token is set only when this exact
                    // photo object is the chosen cover.
                    if (photo == coverPhoto) coverUpload = token;
                }
                var files = new FileUploadContext { client = client };
                var downloadToken = download is null ? null : await files.UploadFileAsync(download);
                var custom = customGetters.ToDictionary(x => x.Key, x => x.Value());
                // An uploaded file replaces any getter value with the same key, because uploads
                // are written after the getters run.
                foreach (var (key, file) in customUploads) custom[key] = JsonSerializer.SerializeToElement(await files.UploadFileAsync(file));
                var values = new CatalogueProductValues
                {
                    Name = name.Text.Trim(), Type = SelectedValue(type) ?? "goods", Sku = sku.Text.Trim(), Price = ProductNumber(price, "selling price"),
                    UnitId = SelectedValue(unit), CategoryId = SelectedValue(category), SubCategoryId = SelectedValue(subcategory),
                    Taxes = taxBoxes.Where(x => x.Item2.IsChecked == true).Select(x => x.Item1.Value).ToArray(), HsnSacCode = code.Text.Trim(),
                    // An unchanged description is sent as stored, so its server-side formatting is kept.
                    Description = description.Text == originalDescription ? product?.Description : description.Text,
                    PurchaseInformation = purchase.IsChecked == true, PurchasePrice = purchase.IsChecked == true ? ProductNumber(cost, "cost price") : null,
                    AllowPurchase = allow.IsChecked == true, TrackInventory = track.IsChecked == true,
                    OpeningStock = opening.IsEnabled ? ProductNumber(opening, "opening stock", true) : null,
                    Downloadable = downloadable.IsChecked == true, DownloadUpload = downloadToken, ImageUploads = imageTokens,
                    RemoveImageIds = removed.ToArray(), CoverImageId = coverId, CoverUpload = coverUpload, CustomFields = custom
                };
                // A null product means a new product: no Id and no revision are passed. For an
                // existing product, its stored revision travels with the save.
                var saved = await window.Commands.SaveProduct(owner, product?.Id, new CatalogueSave(values, product?.Revision), ct);
                if (!window.SameConnection(owner)) return;
                // Dirty is cleared only after the save succeeds on the same connection, so a
                // failed save keeps the unsaved-changes state.
                tab.Dirty = false;
                tab.State = state with { Id = saved.Id, Edit = false };
                window.ReloadWorkspace(tab);
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                // Any failure except OutOfMemoryException, including validation ArgumentExceptions
                // from ProductNumber, is turned into a message by Friendly and shown in the error
                // bar.
                feedback.Title = "Product not saved"; feedback.Message = Friendly(error); feedback.Severity = InfoBarSeverity.Error; feedback.IsOpen = true;
            }
            finally { if (save is not null) save.IsEnabled = true; }
        }

        internal void Edit()
        {
            // Switches the same record into edit mode by changing tab state and reloading, instead
            // of changing controls in place.
            tab.State = state with { Edit = true };
            window.ReloadWorkspace(tab);
        }

        internal void MarkDirty() => tab.Dirty = true;

        internal TextBox Field(string label, string value, bool multiline = false)
        {
            // Single-line boxes are capped at 191 characters and multiline ones at 100000. A null
            // value shows as an empty box.
            var box = new TextBox
            {
                Header = label,
                Text = value ?? "",
                VerticalAlignment = VerticalAlignment.Top,
                AcceptsReturn = multiline,
                TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
                MinHeight = multiline ? 110 : 0,
                MaxLength = multiline ? 100000 : 191
            };
            box.TextChanged += (_, _) => MarkDirty();
            return box;
        }

        internal ComboBox Choice(string label, IReadOnlyList<CatalogueOption> choices, string value, bool blank = true)
        {
            // With blank set, a "None" option whose value is the empty string is placed first.
            var options = (blank ? new[] { new CatalogueOption("", "None", null, false) }.Concat(choices) : choices).ToArray();
            var box = new ComboBox { Header = label, ItemsSource = options, DisplayMemberPath = "Label", HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Top };
            // Selection order: the option whose value matches; otherwise "None" when blank;
            // otherwise the option flagged Default; otherwise the first option, or nothing when
            // choices is empty.
            box.SelectedItem = options.FirstOrDefault(x => x.Value == value) ?? (blank ? options[0] : options.FirstOrDefault(x => x.Default) ?? options.FirstOrDefault());
            box.SelectionChanged += (_, _) => MarkDirty();
            return box;
        }

        internal CheckBox Check(string label, bool value)
        {
            var box = new CheckBox { Content = label, IsChecked = value };
            box.Checked += (_, _) => MarkDirty();
            box.Unchecked += (_, _) => MarkDirty();
            return box;
        }

        /// <summary>
        /// Compares against the loaded product's category. For a new product it matches options
        /// whose Parent is null.
        /// </summary>
        internal bool InProductCategory(CatalogueOption o) => o.Parent == product?.CategoryId;

        internal void CategoryChanged(object sender, SelectionChangedEventArgs e)
        {
            // Each category change rebuilds the subcategory list from the new category and resets
            // the selection to "None", discarding any earlier subcategory.
            subcategory.ItemsSource = new[] { new CatalogueOption("", "None", null, false) }.Concat(setup.Subcategories.Where(InSelectedCategory)).ToArray();
            subcategory.SelectedIndex = 0;
        }

        internal bool InSelectedCategory(CatalogueOption o) => o.Parent == SelectedValue(category);

        /// <summary>
        /// A tax starts ticked only for an existing product that already includes that tax value.
        /// </summary>
        internal (CatalogueOption, CheckBox) TaxBox(CatalogueOption t) => (t, Check(t.Label, product != null && product.Taxes.Contains(t.Value)));

        internal void EnableCost(object sender, RoutedEventArgs e) => cost.IsEnabled = true;

        internal void DisableCost(object sender, RoutedEventArgs e) => cost.IsEnabled = false;

        internal void UpdateStock()
        {
            // A new product (product null) is editable by default. Only goods can be tracked.
            track.IsEnabled = (product?.InventoryEditable ?? true) && SelectedValue(type) == "goods";
            // Opening stock is editable only while tracking is ticked and the product allows it. A
            // ticked but disabled track box still enables it.
            opening.IsEnabled = track.IsChecked == true && (product?.OpeningStockEditable ?? true);
        }

        internal void TrackChecked(object sender, RoutedEventArgs e) => UpdateStock();

        internal void TrackUnchecked(object sender, RoutedEventArgs e) => UpdateStock();

        internal void TypeChanged(object sender, SelectionChangedEventArgs e)
        {
            // Moving to "service" clears tracking only while the box is enabled. If it is
            // disabled, its checked state is kept, and UpdateStock then runs either way.
            if (SelectedValue(type) == "service" && track.IsEnabled) track.IsChecked = false;
            UpdateStock();
        }
    }
}
