/*
 * Declares two immutable positional records for compliance data: a calendar whose Items list holds
 * deadline entries, plus overdue, due-soon and needs-review counts.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObbeLio.Core;

/// <summary>
/// Dates here are strings. Value equality compares the list members by reference, so two deadlines
/// holding equal but separate lists can be unequal.
/// </summary>
public sealed record ComplianceDeadline(
    string Id,
    string Key,
    string Code,
    string Title,
    string Agency,
    string Action,
    string PeriodBasis,
    int MonthOffset,
    int Day,
    string DueOn,
    int DaysUntil,
    string Timing,
    string Applicability,
    string Status,
    IReadOnlyList<string> Reminders,
    IReadOnlyList<DeadlineSource> SourceEvidence,
    DeadlineCoverage CoverageEvidence,
    string SourceDigest,
    string EvidenceRevision,
    IReadOnlyList<ComplianceEvidenceEntry> History,
    ComplianceEvidenceEntry ActiveEvidence);

/// <summary>
/// Overdue, DueSoon and NeedsReview are stored as given, not computed from Items, so nothing here
/// keeps them in step.
/// </summary>
public sealed record ComplianceCalendar(
    string Period,
    string EffectiveDate,
    string Today,
    string Timezone,
    PayrollCalculationProfile Profile,
    bool Configured,
    bool CanManage,
    int Overdue,
    int DueSoon,
    int NeedsReview,
    IReadOnlyList<ComplianceDeadline> Items);
