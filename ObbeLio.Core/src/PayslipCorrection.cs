/*
 * Immutable records describing a payslip correction preview: the payslip, the payslip it may
 * supersede, direction, metrics, statutory lines, dependent payslips with their period and status,
 * and a revision string.
 */
using System.Text.Json.Serialization;

namespace ObbeLio.Core;

public sealed record CorrectionDependent(long PayslipId, string Period, string Status);

public sealed record CorrectionPreview(
    long PayslipId, long? SupersedesId, string Direction,
    IReadOnlyList<CorrectionMetric> Metrics,
    IReadOnlyList<PayslipLine> Statutory,
    IReadOnlyList<CorrectionDependent> Dependents,
    string Revision);
