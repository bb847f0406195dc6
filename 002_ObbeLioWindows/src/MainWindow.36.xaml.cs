using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Windows.Storage.Pickers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls.Primitives;
using System.Globalization;
using WinRT.Interop;
using ObbeLio.Core;

namespace ObbeLio.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Opens one pay item in a dialog. The session owner is captured once at the start. After every
    /// await it is compared again, and if the session has changed, the results are dropped instead
    /// of being shown or acted on.
    /// </summary>
    async Task OpenPayItem(PayItemRow row)
    {
        var owner = SessionOwner;
        var data = await api.PayItemAsync(row.Id, connectionLifetime.Token);
        // A different session took over while the item was loading, so nothing is built for the
        // stale result.
        if (owner != SessionOwner) return;
        // Amounts arrive in minor units and are divided by 100 for display, so 123456 shows as
        // 1234.56. Underscores in codes become spaces for readability.
        var panel = UI.Stack(UI.Text(Money.Format(row.AmountMinor / 100m), 28, bold: true), UI.Text($"{row.Code.Replace('_', ' ')} · {row.Status}", 14), UI.Muted(row.Reference));
        var dialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = row.Employee, Content = new ScrollViewer { Content = panel }, CloseButtonText = "Close" };
        // The dialog only runs this continuation after it has closed, and only if the session is
        // unchanged.
        Func<Task>? next = null;
        // Shared status line for every flow below. Handlers write their errors and progress
        // messages here rather than throwing.
        var pending = UI.Muted("");
        foreach (var item in OvertimePayPresentation.Rows(data)) panel.Children.Add(UI.Text($"{item.Key} · {item.Value}", 14));
        // History is listed in reverse of the order the server returns it. Each entry must carry
        // revision, action and created_at, because GetProperty throws if one of them is absent.
        foreach (var item in Enumerable.Reverse(data.History)) panel.Children.Add(UI.Muted($"Version {item.GetProperty("revision").GetInt32()} · {item.GetProperty("action").GetString()?.Replace('_', ' ')} · {item.GetProperty("created_at").GetString()}"));
        // Actions are offered only while no payroll preparation is stored as pending. Once one is
        // recorded, the item is shown read-only apart from its details.
        if (await store.ReadAsync<PayrollPending>(PayrollPendingKey) is null)
        {
        // Payroll preparation needs an approved item that is not yet claimed, plus the prepare
        // right. The employee's additional payroll for the item's month is reviewed first and
        // confirmed once this dialog has closed.
        if (row.Status == "approved" && !row.Claimed && Allowed("payroll.prepare")) panel.Children.Add(UI.Action("Review payroll", async () =>
        {
            pending.Text = "";
            try
            {
                var review = await api.ReviewAdditionalPayrollAsync(row.EmployeeId, row.Period, connectionLifetime.Token);
                if (owner != SessionOwner) return;
                next = () => AdditionalPayrollConfirmation(review, row.Employee);
                dialog.Hide();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { pending.Text = Friendly(ex); }
        }, true));
        // The approval flow needs the item to allow approval and the user to hold the review
        // right. The item's revision is sent, so the approval applies only to the version shown.
        if (row.CanApprove && Allowed("payroll.review")) panel.Children.Add(UI.Action("Review for approval", () =>
        {
            next = () => PayrollForm("Approve pay item", "Approve", [UI.Text(row.Employee + " · " + Money.Format(row.AmountMinor / 100m), 15, bold: true), UI.Muted(row.Code.Replace('_', ' ') + " · " + row.Period)],
                "pay-items", () => new { action = "approve", event_id = row.Id, revision = row.Revision });
            dialog.Hide();
        }, true));
        // Draft editing needs the edit permission on the row and the prepare right. The editor
        // reads the row from the button's Tag.
        if (row.CanEdit && Allowed("payroll.prepare"))
        {
            var edit = UI.Button("Edit draft");
            edit.Tag = row;
            edit.Click += (_, _) => { next = () => { AddPayItem_Click(edit, new RoutedEventArgs()); return Task.CompletedTask; }; dialog.Hide(); };
            panel.Children.Add(edit);
        }
        if (row.CanCancel) panel.Children.Add(UI.Action("Cancel item", () =>
        {
            next = () => PayrollForm("Cancel item", "Cancel item", [UI.Text("Confirm removal", 15, bold: true), UI.Muted(row.Employee + " · " + Money.Format(row.AmountMinor / 100m))],
                "pay-items", () => new { action = "cancel", event_id = row.Id, revision = row.Revision });
            dialog.Hide();
        }, false));
        }
        panel.Children.Add(pending);
        await dialog.ShowThemedAsync();
        if (owner == SessionOwner && next is not null) await next();
    }
}
