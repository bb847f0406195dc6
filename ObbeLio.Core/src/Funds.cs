/*
 * Immutable snapshot of salary and retail balances, each split into available and reserved
 * amounts, plus pending collections.
 */
namespace ObbeLio.Core;

public sealed record Funds(
    decimal SalaryAvailable,
    decimal SalaryReserved,
    decimal RetailAvailable,
    decimal RetailReserved,
    decimal PendingCollections,
    string UpdatedAt);
