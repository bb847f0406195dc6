using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Windows.System;
using Microsoft.UI.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Windowing;
using ObbeLio.Core;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI.Core;
using WinRT.Interop;

namespace ObbeLio.Windows;

public sealed partial class MainWindow
{
    private sealed partial class WorkspacePage
    {
        /// <summary>
        /// Each page owns its own scroll host, the content of its tab, so the tab view shows only the
        /// active page; its content is always a StackPanel.
        /// </summary>
        public ScrollViewer Scroll { get; } = new() { Content = new StackPanel(), Padding = new Thickness(32, 28, 32, 28) };
        /// <summary>
        /// Created with the page, so the first load has one to cancel; replacing it lets an older
        /// load be cancelled and its results dropped.
        /// </summary>
        public System.Threading.CancellationTokenSource Cancellation { get; set; } = new();
        public TextBlock Notice { get; } = new() { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        public string Search { get; set; } = "";
        public bool Loaded { get; set; }
        public bool Closed { get; set; }
        public bool Dirty { get; set; }
        public string PeopleSection { get; set; } = "directory";
        public string PayrollTab { get; set; } = "current";
        /// <summary>
        /// Empty means no payroll period has been chosen yet.
        /// </summary>
        public string PayrollPeriod { get; set; } = "";
        public int PayrollPage { get; set; }
        public string PayrollMessage { get; set; } = "";
        public long FocusEmployee { get; set; }
        public object State { get; set; }
    }
    private sealed record SavedToken(string Token, DateTimeOffset ExpiresAt);
    private sealed record CatalogueCache(DraftOwner Owner, DateTimeOffset CachedAt, IReadOnlyList<ProductRow> Products);
    /// <summary>
    /// Optional members default so older saved baskets still deserialize: a default Guid means no
    /// snapshot, and null means no scanner state or held baskets.
    /// </summary>
    private sealed record SavedBasket(
        Guid OperationId,
        IReadOnlyList<BasketLine> Lines,
        bool Uncertain,
        Guid SnapshotId = default,
        bool NeedsQueue = false,
        RetailScannerCursor Scanner = null,
        IReadOnlyList<HeldRetailBasket> Holds = null);
    /// <summary>
    /// The operation id ties a pending command to the basket that created it.
    /// </summary>
    private sealed record PendingCommand(Guid OperationId, string Kind, DateTimeOffset CreatedAt);
}
