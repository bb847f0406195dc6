using System.Collections.Generic;

namespace ObbeLio.Core;

/// <summary>Open POS shift exposed for cashiers.</summary>
public sealed record RetailShift(
    long Id,
    string Reference,
    string OpenedAt,
    decimal OpeningCash);

/// <summary>POS terminal selectable by a cashier.</summary>
public sealed record RetailTerminal(
    long Id,
    string Name);

/// <summary>Customer selectable during POS sale.</summary>
public sealed record RetailCustomer(
    long Id,
    string Name,
    string CompanyName);

/// <summary>Retail workspace context for the quick selling surface.</summary>
public sealed record RetailWorkspace(
    RetailShift Shift,
    IReadOnlyList<RetailTerminal> Terminals,
    IReadOnlyList<RetailCustomer>? Customers = null,
    bool CanDiscount = false);

/// <summary>One cart row sent to the server-calculated sale endpoint.</summary>
public sealed record RetailLine(
    long ProductId,
    decimal Quantity,
    int DiscountBasisPoints = 0);

/// <summary>Server-calculated sale quote; Status is "manager_required" when the sale needs a manager's approval, which Message explains.</summary>
public sealed record RetailQuote(
    string Quote,
    decimal Subtotal,
    decimal Discount,
    decimal Tax,
    decimal Total,
    string? Status = null,
    string? Message = null);

/// <summary>Sale payment submitted for one or more tenders.</summary>
public sealed record RetailPayment(
    string Method,
    decimal Amount,
    decimal? TenderedAmount = null,
    string? Reference = null);
