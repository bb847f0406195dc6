/*
 * Builds the read-only view of a business record in the current workspace tab and handles record
 * saves that were sent but never confirmed. RecordWorkspace reads the tab's RecordViewState and
 * sends products and permitted edit requests to other builders. Otherwise it loads the record and
 * its definition and appends alerts, actions, field groups, line items, connected work and related
 * links to ContentArea, in that order. ShowRecordRecovery lists pending saves and passes the
 * chosen one to RecoverRecord, which can rewrite the tab's state, route and key.
 * SaveEmployeeAttachment fetches one custom-field file and writes it where the user picks.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Markup;
using ObbeLio.Core;
using ObbeLio.Windows.Infrastructure;
using System.Text.Json;
using System.Text.RegularExpressions;
using UIWindow = Microsoft.UI.Xaml.Window;

namespace ObbeLio.Windows;

public sealed partial class MainWindow : UIWindow, IComponentConnector
{
    private async Task RecordWorkspace(CancellationToken ct)
    {
        var tab = CurrentWorkspace;
        // Only a RecordViewState can be shown here, so any other state stops the build with an
        // exception.
        if (tab.State is not RecordViewState state) throw new InvalidOperationException("The record workspace could not be restored.");
        if (state.Resource == "products")
        {
            await Product(tab, state, ct);
            return;
        }
        ResourceDefinition definition;
        BusinessRecord? record = null;
        // With an id, the definition and record come from the api and the tab header takes the
        // record title. Without an id, this is a new record, and its definition must already be in
        // the state.
        if (state.Id is { } id)
        {
            var detail = await api.RecordAsync(state.Resource, id, ct);
            // This check runs after the await so that a cancelled load never renames the tab.
            ct.ThrowIfCancellationRequested();
            definition = detail.Definition;
            record = detail.Record;
            tab.Title = record.Title;
            tab.Item.Header = tab.Title;
        }
        else
        {
            definition = state.Definition ?? throw new InvalidOperationException("Record fields are unavailable.");
        }
        // All three must hold: the record's own CanEdit, the definition's Update permission and
        // the "workspace.write" grant. A null record always gives false.
        var canWorkspaceEdit = record?.CanEdit == true && definition.Permissions.Update && Allowed("workspace.write");
        // For a new record, edit mode depends only on Create. For an existing record it needs
        // canWorkspaceEdit. For example, Edit true with no record and Create false falls through
        // to Denied below.
        if (state.Edit && (record is null ? definition.Permissions.Create : canWorkspaceEdit))
        {
            await EditRecord(tab, definition, record, ct);
            return;
        }
        if (record is null) { Denied(); return; }
        // Clearing Edit in the stored state means the next reload opens the view rather than
        // asking for edit again.
        if (state.Edit && !canWorkspaceEdit)
        {
            tab.State = state with { Edit = false };
            ContentArea.Children.Add(UI.Alert("Profile access", "Your role can view this record but cannot edit it.", InfoBarSeverity.Informational));
        }

        // The first child, when it is a TextBlock, is treated as the page heading and takes the
        // record title.
        if (ContentArea.Children.FirstOrDefault() is TextBlock title) title.Text = record.Title;
        // A definition without Fields falls back to its Columns and shows only non-empty values,
        // with markup stripped.
        if (definition.Fields.Count == 0)
        {
            var rows = new List<UIElement>();
            foreach (var column in definition.Columns)
            {
                var value = RecordValues.Text(record, column.Key);
                if (value.Length > 0)
                    rows.Add(UI.Columns((UI.Muted(column.Label), 1), (UI.Text(PlainText(value)), 2)));
            }
            if (rows.Count > 0) ContentArea.Children.Add(UI.Panel(rows.ToArray()));
        }

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        // The Edit action only flips the Edit flag and reloads. The rebuilt workspace then takes
        // the edit branch above.
        if (canWorkspaceEdit) actions.Children.Add(UI.Action("Edit " + definition.Singular.ToLowerInvariant(), () => { tab.State = state with { Edit = true }; ReloadWorkspace(tab); }, true));
        if (state.Resource == "employees" && Allowed("work-id.read")) actions.Children.Add(UI.Action("Work ID", () => OpenEmployeeWorkId(record.Id, record.Title), false));
        actions.Children.Add(UI.Action("Refresh", () => ReloadWorkspace(tab), false));
        ContentArea.Children.Add(actions);
        // The photo is shown only for an absolute https URL. Relative values and other schemes are
        // skipped.
        if (state.Resource == "employees" && Uri.TryCreate(RecordValues.Text(record, "image_url"), UriKind.Absolute, out var photoUri) && photoUri.Scheme == Uri.UriSchemeHttps)
            ContentArea.Children.Add(new Image { Source = new BitmapImage(photoUri), Width = 112, Height = 112, Stretch = Stretch.UniformToFill, HorizontalAlignment = HorizontalAlignment.Left });

        // Fields with no group are collected under "Details". GroupBy keeps groups in the order
        // their first field appears.
        foreach (var group in definition.Fields.GroupBy(f => f.Group ?? "Details"))
        {
            var rows = new List<UIElement> { UI.Text(group.Key, 18, true) };
            foreach (var field in group)
            {
                // Fields of kind "items" are skipped here because line items are drawn from
                // "line_items" further down.
                if (field.Kind == "items") continue;
                // Employee custom file fields never show their value. They show a Save attachment
                // button, and only when the record holds something for that key.
                if (state.Resource == "employees" && field.Kind == "file" && field.Key.StartsWith("employee_field_", StringComparison.Ordinal))
                {
                    if (RecordValues.Text(record, field.Key).Length > 0) { var fieldKey = field.Key; rows.Add(UI.Columns((UI.Muted(field.Label), 1), (UI.Action("Save attachment", () => _ = SaveEmployeeAttachment(record.Id, fieldKey), false), 2))); }
                    continue;
                }
                // A password field shows only "Saved", never its value.
                if (field.Kind == "password") { rows.Add(UI.Columns((UI.Muted(field.Label), 1), (UI.Muted("Saved"), 2))); continue; }
                // The "__label" companion value is preferred. The raw value is used only when it
                // is empty, and the field is skipped when both are empty. A matching option then
                // replaces the stored value with its label.
                var value = RecordValues.Text(record, field.Key + "__label");
                if (value.Length == 0) value = RecordValues.Text(record, field.Key);
                if (value.Length == 0) continue;
                var option = field.Options?.FirstOrDefault(o => o.Value == value);
                if (option is not null) value = option.Label;
                // Dates that parse under the invariant culture are shown as day, abbreviated month
                // and four-digit year. Unparsable text is kept as it is.
                if (field.Kind == "date" && DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date))
                    value = date.ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
                // Employee custom field values are shown unchanged, while every other value goes
                // through PlainText.
                rows.Add(UI.Columns((UI.Muted(field.Label), 1), (UI.Text(field.Key.StartsWith("employee_field_", StringComparison.Ordinal) ? value : PlainText(value)), 2)));
            }
            // The group heading is always row one, so a count above 1 means at least one visible
            // field. Empty groups are left out.
            if (rows.Count > 1) ContentArea.Children.Add(UI.Panel(rows.ToArray()));
        }
        // Line items are drawn only when "line_items" is a JSON array. Each row reads four
        // properties of one element through JsonValue.
        if (record.Values.TryGetValue("line_items", out var lines) && lines.ValueKind == JsonValueKind.Array)
            ContentArea.Children.Add(UI.Panel([UI.Text("Items", 18, true), UI.Table(["Description", "Quantity", "Unit price", "Amount"], lines.EnumerateArray().Select(line => new[] { JsonValue(line, "item_name"), JsonValue(line, "quantity"), JsonValue(line, "unit_price"), JsonValue(line, "amount") }))]));
        // Connected work is awaited here so that its content lands before the related links panel.
        await ConnectedRecordWork(tab, state.Resource, record.Id, ct);
        if (record.Related?.Count > 0)
        {
            var related = new List<UIElement> { UI.Text("Related work", 18, true) };
            foreach (var item in record.Related)
            {
                // Each button captures its own target, so it opens the item it was built for.
                var target = item;
                related.Add(UI.Action(target.Label, () => OpenRecord(target.Resource, target.Id, target.Label), false));
            }
            ContentArea.Children.Add(UI.Panel(related.ToArray()));
        }
    }
    
    /// <summary>
    /// Each tag becomes a space, entities are then decoded, and the ends are trimmed. For example,
    /// "&lt;p&gt;A&amp;amp;B&lt;/p&gt;" becomes " A&amp;B " and then "A&amp;B".
    /// </summary>
    private static string PlainText(string value) => System.Net.WebUtility.HtmlDecode(Regex.Replace(value, "<[^>]+>", " ", RegexOptions.CultureInvariant)).Trim();
    /// <summary>
    /// A null record, a missing key or a JSON null gives an empty array. An array gives each
    /// element's text, and any other value gives a single element.
    /// </summary>
    private static string[] SelectedValues(BusinessRecord? record, string key) => record is null || !record.Values.TryGetValue(key, out var value) || value.ValueKind == JsonValueKind.Null ? [] : value.ValueKind == JsonValueKind.Array ? value.EnumerateArray().Select(v => v.ToString()).ToArray() : [value.ToString()];

    /// <summary>
    /// Settings › "Check unfinished saves": lists the record saves on this PC that were sent but
    /// never confirmed, and checks or cancels the one chosen through RecoverRecord once the list
    /// has closed (only one dialog can be open at a time).
    /// </summary>
    private async Task ShowRecordRecovery()
    {
        try
        {
            // The connection is captured first so that a choice made after it changes is not acted
            // on.
            var owner = CaptureConnection();
            var pending = await Commands.PendingRecords(owner);
            if (pending.Count == 0) { await ShowNoticeAsync("No unfinished saves", "Every record save made on this PC has been confirmed."); return; }
            (PendingNativeRecord Record, bool Cancel)? choice = null;
            var list = UI.Stack(UI.Muted("These saves were sent but not confirmed. Check each result, or cancel it if it was not sent."));
            var dialog = new ContentDialog { Title = "Unfinished saves", XamlRoot = Root.XamlRoot, CloseButtonText = "Close", Content = new ScrollViewer { Content = list, MaxHeight = 450 } };
            foreach (var item in pending)
            {
                var record = item;
                // Each entry is labelled with its resource and either "#id" or "· new record" when
                // no id exists yet.
                list.Children.Add(UI.Panel(UI.Text(record.Resource + (record.Id is { } id ? " #" + id : " · new record"), 14, true),
                    UI.Row(UI.Action("Check result", () => { choice = (record, false); dialog.Hide(); }),
                        UI.Action("Cancel if not sent", () => { choice = (record, true); dialog.Hide(); }))));
            }
            await UI.ShowThemedAsync(dialog);
            // Nothing happens when the dialog was closed without a choice or the connection
            // changed meanwhile.
            if (choice is { } picked && SameConnection(owner)) await RecoverRecord(CurrentWorkspace, owner, picked.Record, picked.Cancel);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { await ShowNoticeAsync("Unfinished saves unavailable", Friendly(exception)); }
    }

    /// <summary>
    /// Saves one employee custom-field attachment (field key "employee_field_{id}") where the user
    /// picks. The Core checks the size, file name and hash before anything is written; a key without
    /// a field id is refused there.
    /// </summary>
    private async Task SaveEmployeeAttachment(long employee, string fieldKey)
    {
        try
        {
            // The text after the prefix must be bare digits, because NumberStyles.None allows no
            // sign or spaces. For example, "employee_field_12" gives 12, while "employee_field_x"
            // gives 0.
            var field = long.TryParse(fieldKey["employee_field_".Length..], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var id) ? id : 0;
            var attachment = await api.EmployeeAttachmentAsync(employee, field, CancellationToken.None);
            var extension = System.IO.Path.GetExtension(attachment.FileName);
            var picker = new global::Windows.Storage.Pickers.FileSavePicker { SuggestedFileName = System.IO.Path.GetFileNameWithoutExtension(attachment.FileName) };
            // An extension of length 0 or 1 (none, or a lone dot) falls back to ".bin".
            picker.FileTypeChoices.Add("Attachment", [extension.Length > 1 ? extension : ".bin"]);
            // A desktop app must bind the WinRT picker to its window handle before showing it.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
            // A cancelled picker returns null, and nothing is written.
            if (await picker.PickSaveFileAsync() is { } file) await global::Windows.Storage.FileIO.WriteBytesAsync(file, attachment.Bytes);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { await ShowNoticeAsync("Attachment not saved", Friendly(exception)); }
    }

    private async Task RecoverRecord(WorkspacePage tab, NativeConnection owner, PendingNativeRecord pending, bool cancel)
    {
        try
        {
            // The cancel flag decides whether Commands checks the result or cancels an unsent
            // save.
            var operation = await Commands.CheckRecord(owner, pending.Operation, cancel, CancellationToken.None);
            // Results are dropped when the connection changed or the tab closed during the check.
            // After a receipt or a cancellation, an unresolved check only shows a notice.
            if (!SameConnection(owner) || tab.Closed) return;
            // A confirmed receipt turns the tab into a view of the saved record, updating state,
            // route and key together so the tab is identified by the new resource and id. From
            // Settings the record opens in its own tab instead.
            if (operation.Receipt is { } confirmed && tab.Route == "settings") OpenRecord(confirmed.Resource, confirmed.Id);
            else if (operation.Receipt is { } saved) { tab.Dirty = false; tab.State = new RecordViewState(saved.Resource, saved.Id, null, false); tab.Route = "record:" + saved.Resource + "/" + saved.Id; tab.Key = saved.Resource + "/" + saved.Id; ReloadWorkspace(tab); }
            else if (operation.Cancelled) ReloadWorkspace(tab);
            else await ShowNoticeAsync("Save is being checked", "This save has not been confirmed. Check again, or cancel it before starting another save.");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { await ShowNoticeAsync("Save not confirmed", Friendly(exception)); }
    }
}
