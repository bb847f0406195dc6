/*
 * Immutable records for a paged list of corrections, where each row keeps its net amount and
 * creation time as strings, alongside page-count fields.
 */
using System.Text.Json.Serialization;

namespace ObbeLio.Core;

public sealed record CorrectionRow(
    long Id, long PayslipId, long EmployeeId,
    string Status, string Net, string Direction, string CreatedAt, string Reason);

public sealed record CorrectionList(
    IReadOnlyList<CorrectionRow> Items, int Count, int Page, int Pages);
