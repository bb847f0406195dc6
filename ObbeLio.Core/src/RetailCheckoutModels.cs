/*
 * Immutable record types that carry a retail checkout request, the resulting receipt and operation
 * outcome, plus store settings and till details, with value equality from their record
 * declarations.
 */
using System.Collections.Generic;

namespace ObbeLio.Core;

/// <summary>
/// CustomerId and Payments are optional and default to null, so a caller can build a request from
/// only the quote, lines, method, tendered amount and note.
/// </summary>
public sealed record RetailCheckoutRequest(string Quote, IReadOnlyList<RetailLine> Lines, string Method, decimal Tendered, string Note, long? CustomerId = null, IReadOnlyList<RetailPayment>? Payments = null);
public sealed record RetailSaleReceipt(long Id, string Reference, string Status, decimal Total, decimal Change, string PaymentReference);
public sealed record RetailOperation(bool Confirmed, RetailSaleReceipt? Sale, bool Cancelled = false);
public sealed record RetailSettings(string Revision, string CurrencyCode, string Timezone, decimal DefaultLowStockThreshold, bool AllowNegativeStock, bool ZraAutoSubmit, string ReceiptFooter);
public sealed record RetailTill(long Id, string Name, string Code, bool Active);
