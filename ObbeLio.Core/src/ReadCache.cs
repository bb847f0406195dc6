/*
 * Immutable records holding a scoped cached payload with its time, and cache events for a key.
 */
namespace ObbeLio.Core;

public sealed record ReadSnapshot(string Scope, string Key, DateTimeOffset At, byte[] Payload);

public sealed record ReadCacheEvent(string Key, string State, DateTimeOffset? At = null)
{
    /// <summary>
    /// State is a plain string, so these constants name the expected values without restricting it.
    /// </summary>
    public const string Memory = "memory", Disk = "disk", Invalidated = "invalidated";
    public const string Updated = "updated", RefreshFailed = "refresh_failed", Denied = "denied";
}
