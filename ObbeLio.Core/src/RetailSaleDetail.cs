using System.Collections.Generic;

namespace ObbeLio.Core;

/// <summary>Header + lines + payments + linked refunds for a finished retail sale.</summary>
/// <param name="Id">Normalized sale id.</param>
/// <param name="Reference">Order reference / number (e.g. B12-S12).</param>
/// <param name="Status">Normalized storefront status.</param>
/// <param name="Currency">Sale currency.</param>
/// <param name="CompletedAt">Period timestamp (finished/created), ISO-ish.</param>
/// <param name="Customer">Customer email/name string.</param>
/// <param name="Cashier">Counter staff display name (daily close grouping).</param>
/// <param name="Terminal">Storefront tag when present.</param>
/// <param name="Subtotal">Sale subtotal.</param>
/// <param name="Discount">Sale discount (negative).</param>
/// <param name="Tax">Sale tax.</param>
/// <param name="Total">Sale total.</param>
/// <param name="Paid">Total tendered.</param>
/// <param name="Change">Change due.</param>
/// <param name="Notes">Operator notes when present.</param>
/// <param name="Items">Sale lines.</param>
/// <param name="Payments">Tenders (method, amount, reference).</param>
/// <param name="Returns">Linked completed returns, if any.</param>
/// <param name="CanRefund">True when at least one payment is a refundable finalize tender.</param>
public sealed record RetailSaleDetail(
    long Id,
    string Reference,
    string Status,
    string Currency,
    string CompletedAt,
    string Customer,
    string Cashier,
    string Terminal,
    decimal Subtotal,
    decimal Discount,
    decimal Tax,
    decimal Total,
    decimal Paid,
    decimal Change,
    string Notes,
    IReadOnlyList<RetailSaleItem> Items,
    IReadOnlyList<RetailSalePayment> Payments,
    IReadOnlyList<RetailReturnRow> Returns,
    bool CanRefund = false);
