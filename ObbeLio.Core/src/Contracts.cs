/*
 * Immutable records carry a page of results with optional catalogue categories, basket lines and
 * their totals, and a sale request with its result.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ObbeLio.Core;

public sealed record PageResult<T>(IReadOnlyList<T> Data, int Page, int PerPage, int Total, IReadOnlyList<CatalogueCategory>? Categories = null);
/// <summary>
/// Quantity is a decimal read and written through BasketQuantityJsonConverter rather than the
/// default JSON number handling; the discount is an integer count of basis points.
/// </summary>
public sealed record BasketLine(long ProductId, string Name, string Sku, decimal UnitPrice, [property: JsonConverter(typeof(BasketQuantityJsonConverter))] decimal Quantity, int DiscountBasisPoints, string ProductVersion);
public sealed record BasketTotals(decimal Subtotal, decimal Discount, decimal Tax, decimal Total);
/// <summary>
/// Method, customer reference and note may be null.
/// </summary>
public sealed record SaleRequest(Guid OperationId, IReadOnlyList<BasketLine> Lines, string? Method, string? CustomerReference, string? Note);
public sealed record SaleResult(long Id, string Reference, string Status, decimal Total, string? PaymentReference);
