/*
 * Pairs a pending sale's operation ID with its checkout request.
 */
using ObbeLio.Core;

namespace ObbeLio.Windows.Infrastructure;

internal sealed record PendingNativeSale(Guid Operation, RetailCheckoutRequest Request);
