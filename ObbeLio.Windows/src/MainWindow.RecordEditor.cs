using System.Text.Json;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ObbeLio.Core;
using ObbeLio.Windows.Infrastructure;
using ObbeLio.Windows.Controls;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace ObbeLio.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds the editor for one record, or for a new one when record is null. If an unresolved
    /// save exists for this resource, it shows a reconciliation panel instead and returns without
    /// building the form.
    /// </summary>
    private async Task EditRecord(WorkspacePage tab, ResourceDefinition definition,
        BusinessRecord? record, CancellationToken ct)
    {
        // A failed or cancelled save leaves the draft in this tab. Recheck the latest record before
        // offering Save again, otherwise the same form can create a duplicate after a lost response.
        var connection = CaptureConnection();
        var owner = SessionOwner;
        var state = (RecordViewState)tab.State;
        var route = tab.Route;
        // For a new record, any pending save of this resource matches. For an existing record, the
        // pending save must also carry the same record ID.
        var previous = (await Commands.PendingRecords(connection))
            .FirstOrDefault(p => p.Resource == definition.Key
                && (record is null || p.Id == record.Id));
        if (previous is not null)
        {
            // The server is asked about the save by its operation: a confirmed save opens the
            // saved record, a cancelled one reopens the editor, anything else keeps this panel.
            ContentArea.Children.Add(UI.Panel(
                UI.Text("Check the previous save", 18, true),
                UI.Action("Check save", () => _ = RecoverRecord(tab, connection, previous, false), false),
                UI.Action("Cancel if not saved", () => _ = RecoverRecord(tab, connection, previous, true), false)));
            return;
        }
        var getters = new Dictionary<string, Func<object?>>();
        var controls = new Dictionary<string, FrameworkElement>();
        var selectedFiles = new Dictionary<string, StorageFile>();
        var uploadOperations = new Dictionary<string, Guid>();
        var feedback = UI.Alert("", "", InfoBarSeverity.Informational);
        feedback.IsOpen = false;
        var form = new StackPanel { Spacing = 20 };
        if (state.Summary?.Count > 0)
            form.Children.Add(UI.Panel(state.Summary.Select(m => (UIElement)UI.Columns(
                (UI.Muted(m.Label), 1), (UI.Text(m.Value, 16, true), 1))).ToArray()));
        var formHost = new ContentControl { Content = form,
            HorizontalContentAlignment = HorizontalAlignment.Stretch };
        var fields = definition.Fields.Where(f => f.Editable).ToArray();
        // Every lookup field is resolved in parallel with an empty query, including the record's
        // current choices, before any control is built. This guarantees that lookupOptions holds a key for each lookup field read below.
        var lookupOptions = (await Task.WhenAll(fields.Where(f => f.Lookup is not null)
            .Select(async f => (f.Key, (await api.LookupAsync(f.Lookup!, string.Empty, ct,
                SelectedValues(record, f.Key))).Options)))).ToDictionary(x => x.Key, x => x.Item2);
        // The lookups awaited above may outlast the view. Stop here before any control is added
        // for a cancelled view.
        ct.ThrowIfCancellationRequested();
        foreach (var section in fields.GroupBy(f => f.Group ?? "Details"))
        {
            var controlsInSection = new List<UIElement>();
            var wideControls = new HashSet<UIElement>();
            foreach (var field in section)
            {
                // For an existing record, its stored text wins. For a new record, the view's
                // defaults come first, then the field default, then an empty string.
                var current = record is null
                    ? (state.Defaults?.TryGetValue(field.Key, out var def) == true
                        ? def.ToString() ?? "" : field.DefaultValue ?? "")
                    : RecordValues.Text(record, field.Key);
                FrameworkElement control;
                if (field.Kind == "file")
                {
                    // A non-empty current value means a file is already stored, so the label tells
                    // the user it stays unless it is replaced or removed.
                    var label = UI.Muted(current.Length > 0 ? "Existing file will be kept." :
                        definition.Key == "employees" && field.Key == "photo_upload"
                            ? "Current photo will be kept." : "No file selected.");
                    // Keep the new file and its removal choice together. A removal checkbox
                    // elsewhere makes data loss invisible until save time.
                    CheckBox? remove = null;
                    var fileControl = UI.Stack(
                        UI.Text(field.Label + (field.Required ? " *" : ""), 14, false), label,
                        UI.Action(definition.Key == "employees" && field.Key == "photo_upload"
                            ? "Choose photo" : "Choose file", async () =>
                        {
                            try
                            {
                                var picked = await PickFileAsync(definition.Key == "employees" && field.Key == "photo_upload");
                                if (picked is not null)
                                {
                                    // The upload's operation id is chosen at pick time and kept
                                    // for every save attempt, so a retried upload after a timeout
                                    // is recognised by the server instead of stored twice.
                                    uploadOperations[field.Key] = Guid.NewGuid();
                                    selectedFiles[field.Key] = picked;
                                    label.Text = picked.Name;
                                    // The closure captures the variable, so it sees the checkbox
                                    // assigned further down. Picking a file re-enables removal
                                    // even when no file existed before.
                                    if (remove is not null) remove.IsEnabled = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                label.Text = "Could not choose a file: " + ex.Message;
                            }
                        }, false));
                    if (definition.Key == "employees" && field.Key.StartsWith("employee_field_", StringComparison.Ordinal))
                    {
                        remove = new CheckBox { Content = "Remove attachment", IsEnabled = current.Length > 0 };
                        remove.Checked += (_, _) =>
                        {
                            // Ticking removal drops any newly picked file and its operation. The
                            // getter then returns an empty string, which marks the attachment for
                            // removal.
                            selectedFiles.Remove(field.Key);
                            uploadOperations.Remove(field.Key);
                            label.Text = "Attachment will be removed on save.";
                        };
                        // Unticking only changes the label. A file dropped while removal was
                        // ticked stays dropped, so the getter falls back to the existing file, if
                        // any.
                        remove.Unchecked += (_, _) => label.Text = "Existing file selection restored.";
                        fileControl.Children.Add(remove);
                    }
                    control = fileControl;
                    // Getter priority: a newly picked file, then removal as "", then the existing
                    // file as an id/name/url map, otherwise null.
                    getters[field.Key] = () => selectedFiles.TryGetValue(field.Key, out var file)
                        ? (object)file : remove?.IsChecked == true ? (object)""
                            : current.Length > 0
                                ? new Dictionary<string,object?>{["id"]=current,["name"]=current,["download_url"]="sessions/current/files/"+Uri.EscapeDataString(current)+"?download=1"}
                                : null;
                }
                else if (field.Kind == "choices")
                {
                    var panel = new StackPanel { Spacing = 8 };
                    panel.Children.Add(UI.Text(field.Label + (field.Required ? " *" : ""), 14, false));
                    // Stored choices arrive as one ", "-joined string. Empty pieces are skipped so
                    // that an empty value selects nothing.
                    var values = current.Split(", ", StringSplitOptions.RemoveEmptyEntries);
                    var boxes = new List<(CheckBox Box, string Value)>();
                    foreach (var option in field.Options ?? [])
                    {
                        var box = new CheckBox { Content = option.Label,
                            IsChecked = values.Contains(option.Value) };
                        box.Checked += Dirty; box.Unchecked += Dirty;
                        panel.Children.Add(box); boxes.Add((box, option.Value));
                    }
                    getters[field.Key] = () => boxes.Where(x => x.Box.IsChecked == true)
                        .Select(x => x.Value).ToArray();
                    control = panel;
                }
                else if (field.Kind == "password")
                {
                    var password = new PasswordBox { Header = field.Label + (field.Required ? " *" : ""),
                        Password = current, MaxLength = field.Key.StartsWith("employee_field_", StringComparison.Ordinal) ? 20000 : 1000 };
                    password.PasswordChanged += Dirty;
                    getters[field.Key] = () => password.Password;
                    control = password;
                }
                else if (field.Kind == "items")
                {
                    control = QuotationItems(tab, connection, record, out var value);
                    getters[field.Key] = value;
                }
                else if (field.Lookup is not null)
                {
                    var options = lookupOptions[field.Key];
                    // A new record with a default yields that single ID. Otherwise the IDs come
                    // from the record. An ID missing from the preloaded options still shows as
                    // "Current selection", so saving does not silently drop it.
                    var all = ((record is null && current.Length > 0)
                        ? new[] { current }
                        : SelectedValues(record, field.Key)).Select(id =>
                        options.FirstOrDefault(o => o.Value == id)
                        ?? new FieldOption(id, "Current selection")).ToArray();
                    var lookup = new RecordLookup(field.Label + (field.Required ? " *" : ""),
                        field.Kind == "multiselect", all, options,
                        async (query, token) => (await api.LookupAsync(field.Lookup, query, token)).Options);
                    getters[field.Key] = () => lookup.Value;
                    lookup.Changed += Dirty;
                    control = lookup;
                }
                else if (field.Options?.Count > 0)
                {
                    // Only optional employee_field_ choices get a leading "None" entry with an
                    // empty value. All other option lists force a real choice.
                    var choices = field.Required || !field.Key.StartsWith("employee_field_", StringComparison.Ordinal)
                        ? field.Options : new[] { new FieldOption("", "None") }.Concat(field.Options).ToArray();
                    var combo = new ComboBox { Header = field.Label + (field.Required ? " *" : ""),
                        ItemsSource = choices, DisplayMemberPath = "Label",
                        HorizontalAlignment = HorizontalAlignment.Stretch };
                    // When no option matches the current value, the box starts unselected and the
                    // getter returns null.
                    combo.SelectedItem = choices.FirstOrDefault(o => o.Value == current);
                    getters[field.Key] = () => ((FieldOption?)combo.SelectedItem)?.Value;
                    combo.SelectionChanged += Dirty;
                    control = combo;
                }
                else if (field.Kind == "date")
                {
                    var date = new CalendarDatePicker
                    {
                        Header = field.Label + (field.Required ? " *" : ""),
                        HorizontalAlignment = HorizontalAlignment.Stretch
                    };
                    // Parsing is culture-invariant, and a value without an offset is read as UTC.
                    // Unparseable text leaves the picker empty.
                    if (DateTimeOffset.TryParse(current,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal,
                        out var parsedDate))
                        date.Date = parsedDate;
                    // The date is sent as yyyy-MM-dd, or null when cleared. This null is what the
                    // required check below treats as missing.
                    getters[field.Key] = () => date.Date?.ToString(
                        "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                    date.DateChanged += Dirty;
                    control = date;
                }
                else if (field.Kind == "boolean")
                {
                    var check = new CheckBox { Content = field.Label };
                    // Only these four spellings, in any letter case, count as checked. Any other
                    // stored text starts unchecked.
                    check.IsChecked = new[] { "yes", "1", "true", "on" }.Contains(
                        current, StringComparer.OrdinalIgnoreCase);
                    getters[field.Key] = () => check.IsChecked == true;
                    check.Checked += Dirty; check.Unchecked += Dirty;
                    control = check;
                }
                else
                {
                    // employee_field_ text keeps its raw stored value and gets the 20000-character
                    // limit. Other text is passed through PlainText first.
                    var wide = field.Key.StartsWith("employee_field_", StringComparison.Ordinal);
                    var text = new TextBox { Header = field.Label + (field.Required ? " *" : ""),
                        Text = wide ? current : PlainText(current), PlaceholderText = field.Help ?? "",
                        MaxLength = field.Kind == "textarea" || wide ? 20000 : 1000,
                        AcceptsReturn = field.Kind == "textarea",
                        TextWrapping = field.Kind == "textarea" ? TextWrapping.Wrap : TextWrapping.NoWrap,
                        MinHeight = field.Kind == "textarea" ? 100 : 0 };
                    getters[field.Key] = () => SanitizeText(text.Text);
                    text.TextChanged += Dirty;
                    control = text;
                }
                controls[field.Key] = control;
                control.VerticalAlignment = VerticalAlignment.Top;
                if (field.Kind is "items" or "textarea") wideControls.Add(control);
                controlsInSection.Add(control);
            }
            // Columns are at least 260 wide, with at most 2 per row. Items and textarea controls
            // take the full row.
            var grid = UI.AdaptiveColumns(260, controlsInSection.ToArray(), 2, wideControls.Contains);
            if (definition.Key == "jobs" && (section.Key == "Applications" || section.Key == "Career page"))
            {
                // Maintenance workflows sit next to everyday career data, but they should not
                // permanently consume half of every job editor. Keep each subgroup individually
                // collapsible so the primary workflow controls stay prominent.
                form.Children.Add(new Expander { Header = section.Key, Content = grid,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch });
            }
            else
            {
                form.Children.Add(UI.Section(UI.Stack(UI.SectionTitle(section.Key), grid)));
            }
        }
        if (definition.Key == "employees"
            && controls.GetValueOrDefault("photo_remove") is CheckBox removePhoto)
            removePhoto.Checked += (_, _) => selectedFiles.Remove("photo_upload");
        if (definition.Key == "jobs")
        {
            // Salary is shown while it holds a value or a pay type is chosen (or there is no pay type box). It is
            // re-evaluated when pay type or the open-ended flag changes.
            void ShowSalary()
            {
                if (!controls.TryGetValue("salary", out var control)) return;
                bool hasValue = SanitizeText(control switch
                {
                    TextBox text => text.Text,
                    RecordLookup lookup => lookup.Value,
                    _ => FormValue(control)
                }).Length > 0 || controls.GetValueOrDefault("paytype") is not ComboBox pay || FormValue(pay).Length > 0;
                control.Visibility = hasValue ? Visibility.Visible : Visibility.Collapsed;
            }
            if (controls.GetValueOrDefault("paytype") is ComboBox paytype) paytype.SelectionChanged += (_, _) => ShowSalary();
            if (controls.GetValueOrDefault("without_end_date") is CheckBox openEnded)
            {
                openEnded.Checked += (_, _) =>
                {
                    // Marking a job open-ended clears any chosen end date, so the two cannot both
                    // be set.
                    if (controls.GetValueOrDefault("end_date") is CalendarDatePicker p) p.Date = null;
                    ShowSalary();
                };
                openEnded.Unchecked += (_, _) => ShowSalary();
            }
            ShowSalary();
        }
        // This snapshot is taken after all controls are wired and initialised. Later comparisons
        // use the same serializer options, so equal values give equal strings.
        var original = getters.ToDictionary(x => x.Key, x => JsonSerializer.Serialize(x.Value(), ApiJson.Options));
        form.Children.Add(feedback);
        Control? save = null;
        save = UI.Action(record is null ? "Create " + definition.Singular.ToLowerInvariant()
                : "Save changes", async () =>
        {
            // Disabling Save blocks a second submit while uploads and the save are in flight.
            // Every return path that keeps the form re-enables it.
            save!.IsEnabled = false;
            // Leaving the view cancels the uploads and the save.
            var saveCts = new CancellationTokenSource();
            var leave = ct.Register(saveCts.Cancel);
            try
            {
                // This early no-change check applies only to existing records. A new record always
                // goes on to validation. It runs inside the try because reading a line item that
                // is not complete throws.
                if (record is not null && getters.All(x =>
                    JsonSerializer.Serialize(x.Value(), ApiJson.Options) == original.GetValueOrDefault(x.Key)))
                { feedback.Severity = InfoBarSeverity.Informational; feedback.Message = record is null
                        ? "Fill the required fields before saving." : "No changes to save."; feedback.IsOpen = true; save.IsEnabled = true; return; }
                ct.ThrowIfCancellationRequested();
                // The connection, session owner or tab route may have changed while the button
                // waited. In that case nothing is written, and the tab is left to its new owner.
                if (CaptureConnection() != connection || SessionOwner != owner
                    || tab.Route != route || ct.IsCancellationRequested) return;
                var values = new Dictionary<string, object?>();
                var missing = new List<string>();
                var invalid = new List<string>();
                foreach (var f in fields)
                {
                    if (selectedFiles.TryGetValue(f.Key, out var file))
                    {
                        var contentType = file.ContentType;
                        if (string.IsNullOrWhiteSpace(contentType) || contentType == "*/*")
                            contentType = "application/octet-stream";
                        try
                        {
                            // An employee photo is decoded, size-checked and re-encoded as JPEG
                            // before it is sent; any other file is sent as read, up to 20 MB.
                            var photo = f.Key == "photo_upload";
                            var name = file.Name; byte[] bytes;
                            if (photo) { var prepared = await ReadAndPrepareProductPhotoAsync(file); name = prepared.Name; bytes = prepared.Bytes; contentType = "image/jpeg"; }
                            else bytes = await ImageBytesAsync(file, 20 * 1024 * 1024);
                            // Reuse the operation chosen at pick time so a timed-out upload is
                            // replayed rather than stored twice.
                            if (!uploadOperations.TryGetValue(f.Key, out var operationId)) uploadOperations[f.Key] = operationId = Guid.NewGuid();
                            using var client = connection.Open();
                            var uploaded = await client.UploadRecordFileAsync(definition.Key, operationId, name, contentType, bytes, saveCts.Token, photo ? "image" : "attachment");
                            values[f.Key] = new Dictionary<string,object?>{["id"]=uploaded.Token,
                                ["name"]=uploaded.Name,["mime"]=contentType,
                                ["size"]=uploaded.Size};
                        }
                        // A file the Core refuses keeps its own reason; any other failure is reported
                        // as a lost session or save.
                        catch (Exception error) when (error is not (ArgumentException or OperationCanceledException)) { throw new InvalidOperationException("Your session expired or the file could not be saved. Sign in again and retry."); }
                    }
                }
                // A status change on an existing expense is refused before any field validation.
                // The uploads above have already run at this point.
                if (definition.Key == "expenses" && record is not null
                    && JsonSerializer.Serialize(getters["status"](), ApiJson.Options)
                        != original["status"])
                    throw new InvalidOperationException("Add this to an expense report before changing its status.");
                foreach (var f in fields)
                {
                    // Files uploaded above are already in values and skip the required and
                    // validation checks.
                    if (values.ContainsKey(f.Key)) continue;
                    // Null, an empty string and an empty array all count as missing for a required
                    // field.
                    if (f.Required && getters[f.Key]() is null or "" or object[] { Length: 0 })
                    {
                        missing.Add(f.Label);
                        continue;
                    }
                    var value = getters[f.Key]();
                    if (FieldValidation.IsInvalid(value, f, out var error)) { invalid.Add(f.Label + ": " + error); continue; }
                    values[f.Key] = value;
                }
                if (missing.Count > 0 || invalid.Count > 0)
                {
                    // Validation errors take priority and go to the error handler. Missing fields
                    // alone only give an informational notice.
                    if (invalid.Count > 0) throw new InvalidOperationException(string.Join("\n", invalid));
                    feedback.Severity = InfoBarSeverity.Informational;
                    feedback.Message = "Fill the required fields before saving.";
                    feedback.IsOpen = true;
                    save.IsEnabled = true;
                    return;
                }
                // An edit of an existing record saves nothing when both the count and every value
                // match the snapshot. A field left out of values makes the counts differ, so the
                // save goes ahead; a new record is always sent, even when left as it was filled.
                if (record is not null && values.Count == original.Count && values.All(x =>
                    JsonSerializer.Serialize(x.Value, ApiJson.Options) == original.GetValueOrDefault(x.Key)))
                { feedback.Severity = InfoBarSeverity.Informational; feedback.Message = "No changes to save."; feedback.IsOpen = true;
                    save.IsEnabled = true; return; }
                // A quotation's totals are reviewed before it is saved; Keep editing saves nothing.
                if (definition.Key == "quotations" && !await ConfirmQuotationReviewAsync(connection, record?.Id, values))
                { save.IsEnabled = true; return; }
                // The attempt is stored before it is sent, so reopening the editor can ask the
                // server whether Save actually reached it.
                var result = await Commands.SaveRecord(connection, definition.Key, record?.Id, state.Draft,
                    record?.Revision ?? "", values, saveCts.Token, state.Source);
                // The action may have been cancelled up to this response. Do not mutate a tab
                // reused by table navigation.
                if (CaptureConnection() != connection || SessionOwner != owner
                    || tab.Route != route || ct.IsCancellationRequested) return;
                // The tab becomes the view of the saved record, under its own route and key.
                tab.Dirty = false; tab.State = new RecordViewState(result.Resource, result.Id, null, false);
                tab.Route = "record:" + result.Resource + "/" + result.Id; tab.Key = result.Resource + "/" + result.Id;
                ReloadWorkspace(tab);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Let the view load its reconciliation state after this operation returns.
            }
            catch (Exception ex)
            {
                // A Retry attempt may already have re-locked a different tab; do not show a stale
                // action failure or unlock work on that unrelated document.
                if (CaptureConnection() != connection || SessionOwner != owner
                    || tab.Route != route || ct.IsCancellationRequested) return;
                // The person still needs to see what failed while they repair the entry.
                // Replacing the whole form would discard long unsaved work; silence is worse.
                feedback.Severity = InfoBarSeverity.Error; feedback.Message = ex.Message; feedback.IsOpen = true;
                // Busy state and Save are restored only when this tab still belongs to the same
                // session and route.
                save.IsEnabled = true;
            }
            finally { leave.Dispose(); saveCts.Dispose(); }
        }, true);
        var saveBar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        saveBar.Children.Add(save);
        // Cancel leaves the editor: after confirming any unsaved edits, a new record's tab closes
        // and an existing record goes back to its view.
        saveBar.Children.Add(UI.Action("Cancel", () => _ = CancelEdit(), false));
        form.Children.Add(saveBar);
        ContentArea.Children.Add(formHost);

        async Task CancelEdit()
        { await LeaveRecordEdit(record, tab, state); }

        // Any edit hides the last notice, so a stale message never sits beside changed data.
        void Dirty(object? _, object? __) { feedback.IsOpen = false; tab.Dirty = true; }
    }

    /// <summary>
    /// The line items of a quotation or invoice: one card per line, "Add item", a running subtotal
    /// and the server's preview of the totals. Lines come from the record, or for a new record from
    /// its defaults (a linked draft); the getter returns them as QuotationLine values and throws
    /// ArgumentException while a line is incomplete.
    /// </summary>
    private FrameworkElement QuotationItems(WorkspacePage tab, NativeConnection owner, BusinessRecord? record, out Func<object?> value)
    {
        var state = (RecordViewState)tab.State;
        var items = new QuotationItemsEditor { window = this, tab = tab, owner = owner, rows = [], list = UI.Stack(), total = UI.Muted("") };
        JsonElement lines = default;
        if (record is not null) record.Values.TryGetValue("line_items", out lines);
        else state.Defaults?.TryGetValue("line_items", out lines);
        if (lines.ValueKind == JsonValueKind.Array)
            foreach (var line in lines.EnumerateArray()) items.AddLine(QuotationLineOf(line), false);
        Func<object?> read = () => items.rows.Select(row => row()).ToArray();
        value = read;
        items.UpdateTotal();
        var preview = UI.Muted("");
        var busy = false;
        var check = UI.Action("Preview totals", async () =>
        {
            if (busy) return;
            busy = true; preview.Text = "Calculating…";
            try
            {
                using var client = owner.Open();
                var values = new Dictionary<string, object?> { ["line_items"] = read() };
                // A draft billed from a project is previewed against its source; other documents
                // get the quotation or invoice totals.
                if (state.Source is { Resource: "projects" } source)
                    preview.Text = string.Join(" · ", (await client.ProjectInvoicePreviewAsync(source, values, CancellationToken.None)).Summary.Select(metric => metric.Label + " " + metric.Value));
                else
                {
                    var totals = await client.BusinessDocumentPreviewAsync(state.Resource, values, CancellationToken.None);
                    preview.Text = $"Subtotal {Money.Format(totals.Subtotal, totals.Currency)} · Discount {Money.Format(totals.Discount, totals.Currency)} · Tax {Money.Format(totals.Tax, totals.Currency)} · Total {Money.Format(totals.Total, totals.Currency)}";
                }
            }
            catch (Exception error) when (error is not OutOfMemoryException) { preview.Text = Friendly(error); }
            finally { busy = false; }
        });
        return UI.Stack(UI.SectionTitle("Items"), items.list, items.total,
            UI.Actions(UI.Action("Add item", () => items.AddLine(new QuotationLine(null, "", "", 1, 0), true)), check), preview);
    }

    /// <summary>
    /// A saved line as the record holds it: item_name, description, quantity and unit_price, with
    /// optional id, product_id, unit_id, taxes and hsn_sac_code. Unreadable numbers read as 0.
    /// </summary>
    private static QuotationLine QuotationLineOf(JsonElement line)
    {
        long? number(string key) => line.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : null;
        decimal amount(string key) => decimal.TryParse(JsonValue(line, key), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
        var taxes = line.TryGetProperty("taxes", out var t) && t.ValueKind == JsonValueKind.Array ? t.EnumerateArray().Select(x => x.ToString()).ToArray() : null;
        return new QuotationLine(number("id"), JsonValue(line, "item_name"), JsonValue(line, "description"), amount("quantity"), amount("unit_price"),
            number("product_id"), number("unit_id"), taxes, JsonValue(line, "hsn_sac_code") is { Length: > 0 } hsn ? hsn : null);
    }

    /// <summary>
    /// Text as it is sent: control characters other than tabs and line breaks are removed and the
    /// ends trimmed. A non-text value uses its string form, and null gives "".
    /// </summary>
    private static string SanitizeText(object? value) =>
        new string((value?.ToString() ?? "").Where(c => !char.IsControl(c) || c is '\n' or '\r' or '\t').ToArray()).Trim();

    /// <summary>The value a choice, date, check box or password control currently holds, as text.</summary>
    private static string FormValue(FrameworkElement control) => control switch
    {
        ComboBox { SelectedItem: FieldOption option } => option.Value,
        CalendarDatePicker { Date: { } date } => date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
        CheckBox box => box.IsChecked == true ? "true" : "",
        PasswordBox password => password.Password,
        _ => ""
    };

    /// <summary>
    /// Checks a field's value against its kind before save: numbers must parse with the invariant
    /// culture (whole numbers for "integer"), and an email needs one "@" with text on both sides.
    /// Other kinds and empty values pass.
    /// </summary>
    private static class FieldValidation
    {
        public static bool IsInvalid(object? value, ResourceField field, out string error)
        {
            error = "";
            if (value is not string text || text.Length == 0) return false;
            var styles = field.Kind == "integer" ? System.Globalization.NumberStyles.Integer : System.Globalization.NumberStyles.Number;
            if (field.Kind is "number" or "money" or "decimal" or "integer" && !decimal.TryParse(text, styles, System.Globalization.CultureInfo.InvariantCulture, out _))
                error = field.Kind == "integer" ? "Enter a whole number." : "Enter a number.";
            else if (field.Kind == "email" && (text.IndexOf('@') is var at && (at < 1 || at != text.LastIndexOf('@') || at == text.Length - 1)))
                error = "Enter a valid email address.";
            return error.Length > 0;
        }
    }
}
