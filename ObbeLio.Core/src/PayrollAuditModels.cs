/*
 * Immutable data records with value equality, passed between layers: paged payroll audit rows,
 * single audit events with their payslip lines, and the figures for a payslip correction editor.
 */
using System.Collections.Generic;

namespace ObbeLio.Core;

public sealed record PayrollAuditPage(
    string From,
    string To,
    int Page,
    int Pages,
    int Count,
    IReadOnlyList<PayrollAuditRow> Items);

/// <summary>
/// RecordId is nullable, so an event can exist without a numeric record id.
/// </summary>
public sealed record PayrollAuditEvent(
    string Id,
    string Title,
    string Actor,
    string Record,
    string CreatedAt,
    IReadOnlyList<PayslipLine> Rows,
    string Seal,
    string RecordKind,
    long? RecordId);

public sealed record CorrectionEarning(
    string Resource,
    long Id,
    string Label,
    long AmountMinor);

public sealed record CorrectionEditor(
    long PayslipId,
    string Employee,
    string Period,
    long GrossMinor,
    long BasicMinor,
    IReadOnlyList<CorrectionEarning> Earnings);

/// <summary>
/// Every figure is a string, so formatting happens before a metric is built.
/// </summary>
public sealed record CorrectionMetric(
    string Label,
    string Original,
    string Corrected,
    string Adjustment);
