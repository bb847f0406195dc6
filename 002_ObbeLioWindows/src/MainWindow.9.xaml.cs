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
        // For a new record, any pending save of this resource matches. For an existing record, the
        // pending save must also carry the same record ID.
        var previous = (await Commands.PendingRecords(connection))
            .FirstOrDefault(p => p.ResourceKey == definition.Key
                && (record is null || p.RecordID == record.Id));
        if (previous is not null)
        {
            ContentArea.Children.Add(UI.Panel(
                UI.Text("Check the previous save", 18, true),
                UI.Action("Check save", async () =>
                {
                    var latest = await Runtime.Records(connection, definition.Key);
                    var found = latest.Rows.FirstOrDefault(r => r.Id == previous.RecordID);
                    if (found is not null)
                    {
                        // Resolving runs without being awaited, so navigation does not wait for
                        // it. The found row's version is passed on as the final state.
                        _ = Commands.ResolvePendingRecordsAsync(connection,
                            [new FinalRecord(found.ResourceKey, found.Id, found.Version)],
                            definition.Key, previous.RecordID);
                        await Navigate(new Route(tab.Route.Area, tab.Route.Selection, null, definition.Key, found.Id));
                    }
                    else
                    {
                        _ = Commands.ResolvePendingRecordsAsync(connection, [],
                            definition.Key, previous.RecordID);
                        await Navigate(new Route(tab.Route.Area, tab.Route.Selection, null, definition.Key, null));
                    }
                }, false),
                UI.Action("Cancel if not saved", async () =>
                {
                    // An existing record already has its ID. Cancelling clears the pending entry
                    // and reopens that record without asking the server first.
                    if (record is not null)
                    {
                        _ = Commands.ResolvePendingRecordsAsync(connection, [],
                            definition.Key, previous.RecordID);
                        await Navigate(new Route(tab.Route.Area, tab.Route.Selection, null,
                            definition.Key, previous.RecordID));
                        return;
                    }
                    // A new record has a server ID only after the cancelled save succeeded. Prove
                    // there is still no such row before returning to an editable empty record.
                    var latest = await Runtime.Records(connection, definition.Key);
                    var found = latest.Rows.FirstOrDefault(r => r.Id == previous.RecordID);
                    // The row exists, so the cancelled save did land. Resolve with the found row
                    // and open it rather than offer an empty form that would duplicate it.
                    if (found is null)
                    {
                        _ = Commands.ResolvePendingRecordsAsync(connection, [],
                            definition.Key, previous.RecordID);
                        await Navigate(new Route(tab.Route.Area, tab.Route.Selection, null, definition.Key, null));
                    }
                    else
                    {
                        _ = Commands.ResolvePendingRecordsAsync(connection,
                            [new FinalRecord(found.ResourceKey, found.Id, found.Version)],
                            definition.Key, previous.RecordID);
                        await Navigate(new Route(tab.Route.Area, tab.Route.Selection, null,
                            definition.Key, found.Id));
                    }
                }, false)));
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
        // Every lookup field is resolved in parallel with an empty query before any control is
        // built. This guarantees that lookupOptions holds a key for each lookup field read below.
        var lookupOptions = (await Task.WhenAll(fields.Where(f => f.Lookup is not null)
            .Select(async f => (f.Key, await Runtime.ResolveLookup(connection,
                definition.Key, f.Key, string.Empty, record?.Id, ct))))).ToDictionary(x => x.Key, x => x.Item2);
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
                                var picker = new FileOpenPicker();
                                InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
                                picker.FileTypeFilter.Add("*");
                                var picked = await picker.PickSingleFileAsync();
                                if (picked is not null)
                                {
                                    // Record an upload operation so the desktop can recover a timeout.
                                    const int uploadChunkSize = 256 * 1024;
                                    var length = (long)(await picked.GetBasicPropertiesAsync().AsTask(ct)).Size;
                                    // Example: a 600 KiB file is 614400 bytes, and 614400 / 262144
                                    // = 2.34, which rounds up to 3 chunks. An empty file creates
                                    // no operation here.
                                    var chunks = (int)Math.Ceiling(length / (double)uploadChunkSize);
                                    var operationId = Guid.Empty;
                                    if (length > 0)
                                    {
                                        operationId = await Commands.CreateOperation(connection,
                                            definition.Key, record?.Id, picked.Name, (int)length, chunks);
                                        uploadOperations[field.Key] = operationId;
                                    }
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
                                ? new Dictionary<string,object?>{["id"]=current,["name"]=label.Text,["download_url"]="sessions/current/files/"+Uri.EscapeDataString(current)+"?download=1"}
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
                        (query, token) => Runtime.SearchLookup(connection, definition.Key, field.Key,
                            query, record?.Id, token));
                    getters[field.Key] = () => lookup.Value;
                    lookup.Changed += Dirty;
                    control = lookup;
                }
                else if (field.Options?.Count > 0)
                {
                    // Only optional employee_field_ choices get a leading "None" entry with an
                    // empty value. All other option lists force a real choice.
                    var box = field.Required || !field.Key.StartsWith("employee_field_", StringComparison.Ordinal)
                        ? field.Options : new[] { new FieldOption("", "None") }.Concat(field.Options).ToArray();
                    var combo = new ComboBox { Header = field.Label + (field.Required ? " *" : ""),
                        ItemsSource = box, DisplayMemberPath = "Label",
                        HorizontalAlignment = HorizontalAlignment.Stretch };
                    // When no option matches the current value, the box starts unselected and the
                    // getter returns null.
                    combo.SelectedItem = box.FirstOrDefault(o => o.Value == current);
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
            removePhoto.Checked += (_, _) => selectedFiles.Clear();
        if (definition.Key == "jobs")
        {
            // Salary is shown only while its control currently holds a non-empty value. It is
            // re-evaluated when pay type or the open-ended flag changes.
            void ShowSalary()
            {
                if (!controls.TryGetValue("salary", out var control)) return;
                bool hasValue = SanitizeText(control switch
                {
                    TextBox text => text.Text,
                    RecordLookup lookup => lookup.Value,
                    _ => FormValue(control)
                }).Length > 0;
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
            // This early no-change check applies only to existing records. A new record always
            // goes on to validation.
            if (record is not null && getters.All(x =>
                JsonSerializer.Serialize(x.Value(), ApiJson.Options) == original.GetValueOrDefault(x.Key)))
            { feedback.Severity = InfoBarSeverity.Informational; feedback.Message = record is null
                    ? "Fill the required fields before saving." : "No changes to save."; feedback.IsOpen = true; return; }
            // Disabling Save blocks a second submit while uploads and the save are in flight.
            // Every return path that keeps the form re-enables it.
            tab.IsBusy = true; save!.IsEnabled = false;
            var saveCts = new CancellationTokenSource();
            var leave = RegisterViewCancelable(saveCts);
            try
            {
                ct.ThrowIfCancellationRequested();
                // The connection, session owner or tab route may have changed while the button
                // waited. In that case nothing is written, and the tab is left to its new owner.
                if (CaptureConnection() != connection || SessionOwner != owner
                    || tab.Route != state.Route || ct.IsCancellationRequested) return;
                var values = new Dictionary<string, object?>();
                var missing = new List<string>();
                var invalid = new List<string>();
                foreach (var f in fields)
                {
                    if (selectedFiles.TryGetValue(f.Key, out var file))
                    {
                        var ct2 = file.ContentType;
                        if (string.IsNullOrWhiteSpace(ct2) || ct2 == "*/*")
                            ct2 = MimeTypes.ForName(file.Name);
                        try
                        {
                            using var stream = await file.OpenStreamForReadAsync();
                            if (stream.Length > ObbeLioClient.MaxChunkedUploadBytes)
                                throw new InvalidOperationException("The selected file is too large for the native uploader.");
                            // The same 256 KiB threshold decides whether an operation is marked
                            // uploading (chunked) or started.
                            bool chunked = stream.Length > 256 * 1024;
                            if (f.Key == "photo_upload")
                                PhotoValidation.Validate(ct2, (int)stream.Length, f.Key);
                            Guid operationId;
                            // Reuse the operation recorded at pick time so a timed-out upload can
                            // be recovered. Otherwise create one now with the same chunk
                            // arithmetic.
                            if (uploadOperations.TryGetValue(f.Key, out operationId))
                                await Commands.SetOperationState(connection, operationId,
                                    chunked ? "uploading" : "started");
                            else
                            {
                                const int uploadChunkSize = 256 * 1024;
                                operationId = await Commands.CreateOperation(
                                    connection, definition.Key, record?.Id, file.Name, (int)
                                    stream.Length, (int)Math.Ceiling(stream.Length / (double)
                                    uploadChunkSize));
                                if (chunked)
                                    await Commands.SetOperationState(connection, operationId, "uploading");
                            }
                            StoredFile uploaded;
                            try
                            {
                                // A zero-length file is never sent. Its stored entry is built
                                // locally.
                                uploaded = stream.Length == 0 ? EmptyFileFormat.EncryptedMember(file.Name, ct2)
                                    : IsDeviceArtifact(ct2, file.Name) ? EmptyFileFormat.PassthroughMember(
                                    "plaintext", file.Name, ct2, await ReadAllBytes(stream, ct))
                                    : EmptyFileFormat.PassthroughMember("plaintext", file.Name, ct2,
                                        await ReadAllBytes(stream, ct));
                                if (stream.Length > 0)
                                {
                                    // ReadAllBytes above consumed the stream, so it is rewound
                                    // before the real upload reads it again.
                                    if (stream.Position != 0) stream.Position = 0;
                                    if (IsDeviceArtifact(ct2, file.Name)) uploaded = await CheckedArtifact(
                                        connection, definition.Key, operationId, await ReadAllBytes(stream, ct), file.Name, ct2);
                                    else uploaded = await Runtime.UploadFile(connection, operationId, stream,
                                        file.Name, ct2, ct);
                                }
                            }
                            catch
                            {
                                // The operation is marked failed without waiting, and the original
                                // error is rethrown to the outer handler.
                                _ = Commands.SetOperationState(connection, operationId, "failed");
                                throw;
                            }
                            values[f.Key] = new Dictionary<string,object?>{["id"]=uploaded.Id,
                                ["name"]=uploaded.Name,["mime"]=uploaded.Mime,
                                ["size"]=uploaded.Size, ["download_url"]=uploaded.DownloadUrl};
                            // After a successful upload, the map holds the operation that actually
                            // carried the file.
                            uploadOperations[f.Key] = operationId;
                        }
                        catch { throw new InvalidOperationException("Your session expired or the file could not be saved. Sign in again and retry."); }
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
                    tab.IsBusy = false; save.IsEnabled = true;
                    return;
                }
                // Both the count and every value must match the snapshot. A field left out of
                // values makes the counts differ, so the save goes ahead.
                if (values.Count == original.Count && values.All(x =>
                    JsonSerializer.Serialize(x.Value, ApiJson.Options) == original.GetValueOrDefault(x.Key)))
                { feedback.Severity = InfoBarSeverity.Informational; feedback.Message = record is null
                    ? "Fill the required fields before saving." : "No changes to save."; feedback.IsOpen = true;
                    tab.IsBusy = false; save.IsEnabled = true; return; }
                // Persist the attempt so reopening can prove whether Save actually reached it.
                var command = await Runtime.RecordCommand(connection, definition.Key, record?.Id, null,
                    record is null ? "create" : "update", values);
                // Bound the mutation wait locally; a pending command is resumed by next launch.
                using var attempt = new CancellationTokenSource(TimeSpan.FromSeconds(ObbeLioClient.DefaultTimeoutSeconds));
                // Either leaving the view or the timeout cancels the save request.
                using var saveToken = CancellationTokenSource.CreateLinkedTokenSource(ct, attempt.Token);
                var result = await Runtime.SaveRecord(connection, definition.Key, record?.Id, values, saveToken.Token);
                // The action may have been cancelled up to this response. Do not mutate a tab
                // reused by table navigation.
                if (CaptureConnection() != connection || SessionOwner != owner
                    || tab.Route != state.Route || ct.IsCancellationRequested) return;
                // An existing record resolves its pending entry with the version returned by the
                // server.
                if (record is not null) _ = Commands.ResolvePendingRecordsAsync(connection, [new FinalRecord(definition.Key, record.Id, result.Version)], definition.Key, record.Id);
                else
                {
                    // A new record takes its ID from the response and falls back to the ID the
                    // command reserved. With neither, it resolves with no final record.
                    var newID = result.Data.TryGetValue("id", out var v) ? v.ToString() : command.RecordID;
                    _ = Commands.ResolvePendingRecordsAsync(connection, string.IsNullOrWhiteSpace(newID)
                        ? []
                        : [new FinalRecord(definition.Key, newID!, result.Version)], definition.Key, command.RecordID ?? "");
                }
                // The response data is shown directly, so navigation skips reloading the record.
                tab.IsBusy = false; await Navigate(new Route(tab.Route.Area, tab.Route.Selection, null, definition.Key, result.Data["id"]?.ToString() ?? record?.Id), suppressLoad: true);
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
                    || tab.Route != state.Route || ct.IsCancellationRequested) return;
                // The person still needs to see what failed while they repair the entry.
                // Replacing the whole form would discard long unsaved work; silence is worse.
                feedback.Severity = InfoBarSeverity.Error; feedback.Message = ex.Message; feedback.IsOpen = true;
                // Busy state and Save are restored only when this tab still belongs to the same
                // session and route.
                tab.IsBusy = false; save.IsEnabled = true;
            }
            finally { saveCts.Dispose(); leave(); }
        }, true);
        var saveBar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        saveBar.Children.Add(save);
        // Cancel reloads the tab, which discards unsaved edits in the form.
        saveBar.Children.Add(UI.Action("Cancel", () => _ = Reload(), false));
        form.Children.Add(saveBar);
        ContentArea.Children.Add(formHost);

        async Task Reload()
        { await LoadTab(tab); }

        // Any edit hides the last notice, so a stale message never sits beside changed data.
        void Dirty(object? _, object? __) { feedback.IsOpen = false; }
    }
}
