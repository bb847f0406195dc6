using Microsoft.UI.Xaml.Controls;
using ObbeLio.Core;

namespace ObbeLio.Windows.Controls;

/// <summary>
/// Shown in place of a section that failed to load: the reason and a "Try again" button that runs
/// the caller's retry once. The client is the one the failed load used; the retry makes its own call.
/// </summary>
public sealed class WorkspaceRetry : UserControl
{
    public WorkspaceRetry(ObbeLioApi api, string message, Action retry)
    {
        var again = UI.Button("Try again");
        // The button is disabled on the first click so that one failure starts one retry.
        again.Click += (_, _) => { again.IsEnabled = false; retry(); };
        Content = UI.Stack(UI.Muted(message), again);
    }
}
