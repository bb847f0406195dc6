/*
 * Records a pending money operation by its ID, action name and creation time.
 */
namespace ObbeLio.Windows.Infrastructure;

internal sealed record PendingNativeMoney(Guid Operation, string Action, DateTimeOffset CreatedAt);
