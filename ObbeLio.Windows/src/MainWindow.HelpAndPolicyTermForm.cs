/*
 * Lets the main window pick files, shrink product photos to JPEG, show a separate help window
 * backed by the knowledge-base API, and build the policy-terms dialog. Photo preparation rejects
 * oversized files and images, then decodes, scales and re-encodes them in memory. The help window
 * and its searches share a cancellation source that ends when the window closes. The policy form
 * fills a PolicyTermEditor with the override rows and version fields, and PayrollForm calls its
 * Read method on save, but only when the model allows managing.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Windowing;
using Microsoft.UI;
using ObbeLio.Core;
using System.Text.Json;
using Microsoft.UI.Text;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;

namespace ObbeLio.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Photo mode starts in the Pictures library and accepts only four image extensions, while
    /// other mode starts in Documents with the wildcard filter; a null result means the user
    /// cancelled.
    /// </summary>
    private async Task<global::Windows.Storage.StorageFile?> PickFileAsync(bool photo)
    {
        var picker = new global::Windows.Storage.Pickers.FileOpenPicker { SuggestedStartLocation = photo ? global::Windows.Storage.Pickers.PickerLocationId.PicturesLibrary : global::Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary };
        foreach (var filter in photo ? new[] { ".jpg", ".jpeg", ".png", ".webp" } : new[] { "*" }) picker.FileTypeFilter.Add(filter);
        // A WinUI 3 desktop picker must be tied to a window handle before it is shown, or the call
        // fails.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        return await picker.PickSingleFileAsync();
    }

    /// <summary>
    /// Produces a JPEG whose longer side is at most 2048 pixels, named after the source file with a
    /// .jpg extension.
    /// </summary>
    private async Task<ProductPhoto> ReadAndPrepareProductPhotoAsync(global::Windows.Storage.StorageFile file)
    {
        // Guard the compressed readable file size. The two-dimensional decompression guard
        // below rejects decompression bombs.
        if ((await file.GetBasicPropertiesAsync()).Size > 20_971_520UL) throw new ArgumentException("Choose a photo smaller than 20 MB.");
        using var raw = await file.OpenReadAsync();
        var decoder = await global::Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(raw);
        // The width is widened to ulong before multiplying so the pixel count cannot overflow 32
        // bits.
        if ((ulong)decoder.PixelWidth * decoder.PixelHeight > 40_000_000UL) throw new ArgumentException("Resize this photo before uploading it.");
        // Scale is taken from the oriented size, so a 4000x3000 photo gives 2048/4000 = 0.512, and
        // the transform asks for 2048x1536; smaller photos keep scale 1.
        double scale = Math.Min(1.0, 2048.0 / Math.Max(decoder.OrientedPixelWidth, decoder.OrientedPixelHeight));
        var transform = new global::Windows.Graphics.Imaging.BitmapTransform { ScaledWidth = Math.Max(1, (uint)(decoder.PixelWidth * scale)), ScaledHeight = Math.Max(1, (uint)(decoder.PixelHeight * scale)) };
        var pixels = await decoder.GetPixelDataAsync(global::Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, global::Windows.Graphics.Imaging.BitmapAlphaMode.Ignore, transform, global::Windows.Graphics.Imaging.ExifOrientationMode.RespectExifOrientation, global::Windows.Graphics.Imaging.ColorManagementMode.ColorManageToSRgb);
        using var jpeg = new global::Windows.Storage.Streams.InMemoryRandomAccessStream();
        var encoder = await global::Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(global::Windows.Graphics.Imaging.BitmapEncoder.JpegEncoderId, jpeg);
        // When EXIF rotation swaps the sides, the returned pixels are already rotated, so the
        // encoder gets the scaled sides swapped: a raw 4000x3000 photo turned 90 degrees is
        // written as 1536x2048.
        bool oriented = decoder.OrientedPixelWidth != decoder.PixelWidth;
        encoder.SetPixelData(global::Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, global::Windows.Graphics.Imaging.BitmapAlphaMode.Ignore, oriented ? transform.ScaledHeight : transform.ScaledWidth, oriented ? transform.ScaledWidth : transform.ScaledHeight, 96, 96, pixels.DetachPixelData());
        await encoder.FlushAsync();
        // Encoding leaves the stream position at the end, so it is rewound before the reader loads
        // the bytes.
        jpeg.Seek(0);
        using var reader = new global::Windows.Storage.Streams.DataReader(jpeg);
        await reader.LoadAsync((uint)jpeg.Size);
        byte[] bytes = new byte[jpeg.Size];
        reader.ReadBytes(bytes);
        return new(Path.GetFileNameWithoutExtension(file.Name) + ".jpg", bytes, null);
    }

    /// <summary>
    /// Holds the one open help window, if any, so a new search can close it.
    /// </summary>
    private Window? helpWindow;

    private void ShowPolicyHelp() => _ = ShowHelpAsync("policy");

    private void ShowOvertimeHelp() => _ = ShowHelpAsync("overtime");

    /// <summary>
    /// The in-app knowledge base opens in its own window, so it can be read beside an open dialog
    /// (help buttons sit inside dialogs, and only one dialog can be open at a time). A new search
    /// replaces the previous help window, and closing the main window closes it.
    /// </summary>
    private async Task ShowHelpAsync(string search)
    {
        // Closing the previous window also cancels its token, which ends any request it still has
        // running.
        helpWindow?.Close();
        var window = helpWindow = new Window { Title = "ObbeLio help" };
        var lifetime = new CancellationTokenSource();
        var box = new AutoSuggestBox { PlaceholderText = "Search help", Text = search, QueryIcon = new SymbolIcon(Symbol.Find) };
        var article = UI.Stack();
        var list = UI.Stack();
        window.Content = new ScrollViewer { Content = UI.Padded(UI.Stack(UI.PageTitle("Help"), box, article, list)), Background = UI.Brush("WorkspaceBrush"), RequestedTheme = Root.RequestedTheme };
        void CloseHelp(object sender, WindowEventArgs args) => window.Close();
        Closed += CloseHelp;
        // Unhooks the main window's Closed handler, and clears the field only if it still points
        // to this window, so a newer help window keeps its reference.
        window.Closed += (_, _) => { Closed -= CloseHelp; lifetime.Cancel(); if (helpWindow == window) helpWindow = null; };
        window.AppWindow.Resize(new SizeInt32(760, 760));
        window.Activate();
        box.QuerySubmitted += async (_, args) => await List(args.QueryText);
        await List(search);

        // Each search clears both the open article and the result list before calling the API with
        // the trimmed query.
        async Task List(string query)
        {
            article.Children.Clear(); list.Children.Clear();
            try
            {
                var found = await api.KnowledgeArticlesAsync(query.Trim(), lifetime.Token);
                if (found.Articles.Count == 0) list.Children.Add(UI.EmptyState("No articles found", "Try other words, such as a screen or task name."));
                foreach (var summary in found.Articles)
                {
                    var key = summary.Key;
                    list.Children.Add(UI.Panel(UI.Text(summary.Title, 16, true), UI.Muted(summary.Category + " · " + summary.Summary), UI.Action("Read", () => _ = Open(key))));
                }
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
            catch (Exception error) when (error is not OutOfMemoryException) { list.Children.Add(UI.Alert("Help unavailable", Friendly(error), InfoBarSeverity.Warning)); }
        }

        async Task Open(string key)
        {
            // Only the article area is cleared, so the search results stay visible below the
            // opened article.
            article.Children.Clear();
            try
            {
                var item = await api.KnowledgeArticleAsync(key, lifetime.Token);
                var parts = new List<UIElement> { UI.Text(item.Title, 20, true), UI.Muted(item.Category), UI.Text(item.Summary) };
                foreach (var section in item.Sections)
                {
                    parts.Add(UI.SectionTitle(section.Title));
                    // Empty or null bodies are skipped, and a null step list counts as no steps.
                    if (section.Body is { Length: > 0 } body) parts.Add(UI.Text(body));
                    // Steps are numbered in the order the article gives them.
                    parts.AddRange((section.Steps ?? []).Select((step, index) => (UIElement)UI.Text($"{index + 1}. {step}")));
                }
                article.Children.Add(UI.Panel(parts.ToArray()));
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
            catch (Exception error) when (error is not OutOfMemoryException) { article.Children.Add(UI.Alert("Article unavailable", Friendly(error), InfoBarSeverity.Warning)); }
        }
    }

    private async Task ShowPolicyTermFormAsync(PolicyTermForm model)
    {
        var controls = new List<UIElement>();
        // The editor holds the chosen overrides and the version fields, and reads them on save.
        var editor = new PolicyTermEditor { window = this, model = model, values = [] };
        var values = editor.values;
        foreach (var field in model.Fields)
        {
            controls.Add(UI.Text(field.Title, 16, true));
            // Rate fields stored in basis points get a percent sign, and minor-unit money fields
            // get the ZMW suffix after the displayed value.
            controls.Add(UI.Muted("Inherited: " + PolicyTermValues.Display(field.InheritedValue, field.Type) + (field.Type == "rate_basis_points" ? "%" : field.Type == "money_minor" ? " ZMW" : "")));
            // Each holiday entry must have string date and name properties, otherwise GetProperty
            // or GetString throws while the dialog is built.
            if (field.Type == "public_holiday_calendar" && field.InheritedValue.TryGetProperty("days", out var holidays)) controls.Add(new Expander { Header = "View public holidays", HorizontalAlignment = HorizontalAlignment.Stretch, Content = UI.Stack(holidays.EnumerateArray().Select(day => UI.Text($"{day.GetProperty("date").GetString()} · {day.GetProperty("name").GetString()}", 14)).ToArray()) });
            if (field.Type == "public_holiday_calendar") controls.Add(UI.Action("Holiday help", () => _ = ShowHelpAsync("Holiday calendar")));
            if (field.CanOverride)
            {
                // The label says employee when the form is for one employee and company otherwise;
                // the input stays disabled until the box is checked.
                var enabled = new CheckBox { Content = $"Use {(model.EmployeeId is null ? "company" : "employee")} value", IsChecked = field.HasOverride };
                var input = PolicyEditor(field, model.Lookups);
                var host = new ContentControl { Content = input.View, HorizontalContentAlignment = HorizontalAlignment.Stretch, IsEnabled = enabled.IsChecked == true };
                var toggle = new HostSwitch { host = host };
                enabled.Checked += toggle.Enable;
                enabled.Unchecked += toggle.Disable;
                controls.Add(enabled);
                controls.Add(host);
                values.Add((field, enabled, input));
            }
        }
        if (model.Fields.Count == 0) controls.Add(UI.Muted("No policy definitions are published in this category."));
        // EffectiveDate must parse under the invariant culture, or building the form throws.
        var date = new CalendarDatePicker { Header = "Effective from", Date = DateTimeOffset.Parse(model.EffectiveDate, System.Globalization.CultureInfo.InvariantCulture) };
        var until = new CalendarDatePicker { Header = "Effective until (optional)" };
        var reason = new TextBox { Header = "Reason", MaxLength = 4000, AcceptsReturn = true, MinHeight = 65 };
        var replaces = model.History.Versions.Where(v => v.Status == "published").ToArray();
        // The first entry stands for no predecessor, and only published versions follow it; the
        // active version is preselected when the model gives one.
        var previous = new ComboBox { Header = "Replaces version", ItemsSource = new object[] { "No previous version" }.Concat(replaces.Select(v => (object)v.VersionNumber)).ToArray(), SelectedItem = model.ActiveVersion ?? (object)"No previous version" };
        (editor.date, editor.until, editor.previous, editor.reason) = (date, until, previous, reason);
        controls.Add(date);
        controls.Add(until);
        controls.Add(previous);
        controls.Add(reason);
        controls.Add(UI.Action("Policy help", ShowPolicyHelp));
        // Published versions are listed in reverse of the order the history returns them.
        foreach (var v in replaces.Reverse()) controls.Add(UI.Muted($"Version {v.VersionNumber} · {v.EffectiveFrom} · {v.Reason}"));
        // Users who cannot manage get the same controls in a dialog with only a Close button, so
        // nothing is saved.
        if (!model.CanManage)
        {
            var close = new ContentDialog { Title = model.Title, Content = new ScrollViewer { Content = UI.Stack(controls.ToArray()) }, CloseButtonText = "Close", XamlRoot = Root.XamlRoot };
            await UI.ShowThemedAsync(close);
            return;
        }
        // PayrollForm receives editor.Read as the function that reads the entered values when Save
        // terms is pressed.
        await PayrollForm(model.Title, "Save terms", controls.ToArray(), "policy-terms", editor.Read);
    }
}
