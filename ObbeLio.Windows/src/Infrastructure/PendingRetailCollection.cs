/*
 * Holds a pending collection's operation ID, expected total, request and creation time.
 */
using ObbeLio.Core;

namespace ObbeLio.Windows.Infrastructure;

internal sealed record PendingRetailCollection(Guid Operation, decimal ExpectedTotal, RetailCollectionRequest Request, DateTimeOffset CreatedAt);
