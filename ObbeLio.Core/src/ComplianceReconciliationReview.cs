/*
 * Immutable positional record that carries one obligation's reconciliation for a period, with
 * basis, components, evidence and payslip counts, status flags, totals held as strings, metric
 * lines and a nullable latest id.
 */
using System.Collections.Generic;

namespace ObbeLio.Core;

public sealed record ComplianceReconciliationReview(string Period, string ObligationId,
    string Title, string Agency, string Reference, string Basis, string BasisLabel,
    IReadOnlyList<string> Components, string Revision, long EvidenceId, int PayslipCount,
    bool Complete, bool AcknowledgementCurrent, string Status, string PayrollTotal,
    string AcknowledgedTotal, string Difference, IReadOnlyList<PayslipLine> Metrics,
    long? LatestId, bool SavedCurrent);
