/*
 * Immutable records describe a retail cash shift: a summary of its cash figures, and a workspace
 * pairing that summary with permission flags.
 */
namespace ObbeLio.Core;

public sealed record RetailShiftSummary(
    long Id,
    string Reference,
    string Status,
    long TerminalId,
    string OpenedAt,
    decimal OpeningCash,
    decimal CashSales,
    decimal CashRefunds,
    decimal CashIn,
    decimal CashOut,
    decimal ExpectedCash,
    decimal? ClosingCash,
    decimal? Variance);

/// <summary>
/// CanManage must be supplied, while CanDiscount and CanCheckout default to false when omitted.
/// </summary>
public sealed record RetailShiftWorkspace(
    RetailShiftSummary Shift,
    bool CanManage,
    bool CanDiscount = false,
    bool CanCheckout = false);
