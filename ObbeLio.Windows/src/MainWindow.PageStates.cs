/*
 * Declares small private state types nested in MainWindow. Most are immutable records, so a
 * changed filter or selection is built as a new value, while ResourceViewState is a mutable class
 * whose Page can be changed in place. Each paging type starts at page 1.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using ObbeLio.Core;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObbeLio.Windows;

public sealed partial class MainWindow : Window
{
    private sealed partial class OvertimeEntry
    {
    }

    private sealed record PayrollPending(Guid Operation, string Action);
    /// <summary>
    /// ToString returns only Label, so showing a month as text displays the label, not the record's
    /// generated form.
    /// </summary>
    private sealed record PayrollMonth(string Label, string Value) { public sealed override string ToString() => Label; }
    /// <summary>
    /// From and To are plain strings, so this record does not parse or check their format.
    /// </summary>
    private sealed record AuditFilter(string From, string To, int Page = 1, string Search = "");
    private sealed record ScenarioFilter(long? Employee, int Page = 1);
    private sealed record PolicyCategory(string Key, string Title) { public sealed override string ToString() => Title; }
    /// <summary>
    /// Pairs an input view with a delegate that reads its current value, which may be null.
    /// </summary>
    private sealed record PolicyInput(UIElement View, Func<object?> Read);
    /// <summary>
    /// Token defaults to null when no token is given.
    /// </summary>
    private sealed record ProductPhoto(string Name, byte[] Bytes, string? Token = null);
    private sealed class ResourceViewState { public int Page { get; set; } = 1; }
    private sealed partial record RecordViewState(string Resource, long? Id, ResourceDefinition Definition = null!, bool Edit = false, Guid Draft = default, Dictionary<string, JsonElement>? Defaults = null, RecordSource Source = null!, IReadOnlyList<RecordConnectionMetric> Summary = null!);
}
