/*
 * Immutable records holding a workspace dashboard summary and the row shapes for the employee and
 * product lists; as records, they compare by value.
 */
using System.Collections.Generic;

namespace ObbeLio.Core;

/// <summary>
/// The last four members default to null, so callers can leave out focus, scope label, quick
/// actions and attention; SetupPercent may also be null.
/// </summary>
public sealed record WorkspaceSummary(
    string Greeting,
    IReadOnlyList<SummaryValue> Metrics,
    int? SetupPercent,
    IReadOnlyList<ActivityItem> Activity,
    string? Focus = null,
    string? ScopeLabel = null,
    IReadOnlyList<DashboardQuickAction>? QuickActions = null,
    IReadOnlyList<DashboardAttention>? Attention = null);

/// <summary>
/// At is a plain string, so no date parsing or validation happens here.
/// </summary>
public sealed record ActivityItem(string At, string Description, string Actor);

/// employees LIST shape.
public sealed record EmployeeRow(
    long Id,
    string Name,
    string Code,
    string Department,
    string Branch,
    string Status,
    string PayrollStatus);

/// products LIST shape.
public sealed record ProductRow(
    long Id,
    string Name,
    string Sku,
    string Barcode,
    decimal Price,
    decimal? Stock,
    string Category,
    string Version,
    IReadOnlyList<string>? Barcodes = null,
    string Currency = "ZMW",
    string? ImageUrl = null);
