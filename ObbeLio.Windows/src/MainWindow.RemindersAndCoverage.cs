/*
 * Shows three kinds of dialog: a paged list of compliance reminders, a yes/no confirmation, and a
 * list of coverage rules where checked rules go on to the coverage editor. Each async method
 * stores SessionOwner before its first await and checks it again after every await, so a dialog or
 * request that finishes after the session has changed does nothing more. Server calls take
 * connectionLifetime.Token, so ending the connection can cancel them.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using ObbeLio.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using WinRT.Interop;
using System.Runtime.CompilerServices;

namespace ObbeLio.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Loops once per page. Next and Previous change the page number and show a new dialog, and
    /// Close or a picked reminder ends the loop.
    /// </summary>
    private async Task ComplianceReminders()
    {
        string owner = SessionOwner;
        var page = 1;
        // The loop also ends if the session owner changes between pages.
        while (owner == SessionOwner)
        {
            var feed = await api.ComplianceRemindersAsync(page, connectionLifetime.Token);
            if (owner != SessionOwner) return;
            var reminders = UI.Stack();
            ComplianceReminder? selected = null;
            ContentDialog? dialog = null;
            foreach (var item in feed.Items)
                reminders.Children.Add(UI.Action($"{item.Title} · {item.DueOn} · {item.Period}", () => { selected = item; dialog!.Hide(); }));
            if (feed.Items.Count == 0) reminders.Children.Add(UI.Muted("No compliance reminders have been delivered to your current account."));
            // An empty button text hides that button. For example, on page 2 of 3 both Next and
            // Previous are shown, and on page 1 of 1 neither is.
            dialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = "Your compliance reminders", Content = new ScrollViewer { Content = reminders, MaxHeight = 500 }, CloseButtonText = "Close", PrimaryButtonText = feed.Page < feed.Pages ? "Next" : "", SecondaryButtonText = feed.Page > 1 ? "Previous" : "" };
            var action = await UI.ShowThemedAsync(dialog);
            if (owner != SessionOwner) return;
            // This check must come before the button checks. Hide ends the dialog with no button
            // result, so the else branch would otherwise return without opening the calendar.
            if (selected != null) { OpenComplianceCalendar(selected.Period); return; }
            if (action == ContentDialogResult.Primary) page++;
            else if (action == ContentDialogResult.Secondary) page--;
            else return;
        }
    }
    private async Task<bool> ConfirmAsync(string title, string description, string action)
    {
        var dialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = title, Content = UI.Text(description, 14, false), PrimaryButtonText = action, CloseButtonText = "Cancel" };
        var result = await UI.ShowThemedAsync(dialog);
        // Cancel and dismissing the dialog both give false.
        return result == ContentDialogResult.Primary;
    }
    private async Task Coverage(long pack, string date, string category, long? employee)
    {
        string owner = SessionOwner;
        var workspace = await api.CoverageAsync(pack, date, category, employee, connectionLifetime.Token);
        if (owner != SessionOwner) return;
        var stack = UI.Stack(UI.Muted($"{workspace.Unknown} rules require coverage review"));
        var selections = new List<(CoverageRule Rule, CheckBox Box)>();
        foreach (var rule in workspace.Items)
        {
            // Boxes can only be checked when the workspace allows managing.
            var box = new CheckBox { Content = rule.Title, IsEnabled = workspace.CanManage };
            selections.Add((rule, box));
            var details = UI.Stack(UI.Muted($"{rule.Key} · {rule.Decision.Replace('_', ' ')}"), UI.Text(rule.Summary, 14, false));
            if (rule.RequiredFacts.Count > 0) details.Children.Add(UI.Muted("Required facts: " + string.Join(", ", rule.RequiredFacts.Select(PensionTermControls.Label))));
            // Each source entry must have title and clause properties, or GetProperty throws.
            if (rule.Sources.ValueKind == JsonValueKind.Array) foreach (var source in rule.Sources.EnumerateArray()) details.Children.Add(UI.Muted(source.GetProperty("title").GetString() + " · " + source.GetProperty("clause").GetString()));
            // Changes are listed in the reverse of their stored order.
            foreach (var change in rule.History.Reverse()) details.Children.Add(UI.Muted(change.EffectiveFrom + " · " + change.Decision.Replace('_', ' ') + " · " + change.Evidence.Summary));
            stack.Children.Add(UI.Panel(box, new Expander { Header = "Evidence & history", Content = details, HorizontalAlignment = HorizontalAlignment.Stretch }));
        }
        if (workspace.Items.Count == 0) stack.Children.Add(UI.Muted("No published rules require assessment at this scope in this category."));
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = employee == null ? "Company coverage reviews" : "Employee coverage reviews",
            Content = new ScrollViewer { Content = stack, MaxHeight = 560 },
            CloseButtonText = "Close",
            PrimaryButtonText = workspace.CanManage && workspace.Items.Count > 0 ? "Review selected" : "",
            IsPrimaryButtonEnabled = false
        };
        var scope = new CoverageSelectionScope { dialog = dialog, selections = selections };
        foreach (var selection in selections)
        {
            // Every box sends its Checked and Unchecked events to one shared scope object, which
            // holds the dialog and the full selection list.
            selection.Box.Checked += scope.SelectionChecked;
            selection.Box.Unchecked += scope.SelectionUnchecked;
        }
        if (await UI.ShowThemedAsync(dialog) != ContentDialogResult.Primary || owner != SessionOwner) return;
        // IsChecked is a nullable bool, so only boxes that are truly checked pass; unchecked and
        // indeterminate boxes are left out.
        await CoverageEditor(workspace, selections.Where(v => v.Box.IsChecked == true).Select(v => v.Rule).ToArray());
    }
}
