/*
 * Validates retail barcode scans in strict sequence order and decides whether an offline session
 * may open from a cached lease. A scanner cursor advances by one scan per Accept call and returns
 * a new cursor, so callers must keep the returned value. Offline checks compare a SHA-256 hex
 * digest of the current token against the lease's stored digest, alongside expiry and
 * verification-time windows.
 */
namespace ObbeLio.Core;

public sealed record RetailScanEvent(long Sequence, string Barcode);

public sealed record RetailScanEvents(
    bool Active,
    long LastSequence,
    IReadOnlyList<RetailScanEvent> Events
);

public sealed record RetailScannerCursor(string SessionId, long Sequence)
{
    public RetailScannerCursor Accept(RetailScanEvent value)
    {
        // Only the next sequence passes: a cursor at 5 accepts 6 but rejects 5 or 7; barcodes must
        // be 1–64 characters, not all whitespace, with no control characters.
        if (
            value.Sequence != Sequence + 1
            || string.IsNullOrWhiteSpace(value.Barcode)
            || value.Barcode.Length > 64
            || value.Barcode.Any(char.IsControl)
        )
        {
            throw new InvalidDataException("Refresh the scanner before adding more items.");
        }

        return this with { Sequence = value.Sequence };
    }
}

public sealed record OfflineLease(
    CurrentSession Session,
    string TokenDigest,
    DateTimeOffset VerifiedAt
);

public static class OfflinePolicy
{
    public static string Digest(string token) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token)));

    public static bool CanOpen(OfflineLease? lease, string token, DateTimeOffset tokenExpiry, DateTimeOffset now)
    {
        // Verification must fall after now minus 8 hours and at most 1 minute ahead: at 12:00,
        // 04:00 is rejected and 12:01 accepted.
        return lease is not null
            && lease.Session.ExpiresAt > now
            && tokenExpiry > now
            && lease.VerifiedAt <= now.AddMinutes(1)
            && lease.VerifiedAt > now.AddHours(-8)
            && lease.Session.Capabilities.Contains("pos.read")
            && string.Equals(lease.TokenDigest, Digest(token), StringComparison.Ordinal);
    }

    public static bool CanUseArea(string area) => area is "home" or "sell" or "settings";

    /// <summary>
    /// HTTP request failures and cancellations or timeouts count as connection failures.
    /// </summary>
    public static bool IsConnectionFailure(Exception error) =>
        error is System.Net.Http.HttpRequestException or TaskCanceledException;
}

public sealed record PayItemRow(
    long Id,
    long EmployeeId,
    string Employee,
    string Kind,
    string Code,
    string Period,
    long AmountMinor,
    string Status,
    int Revision,
    string? Reference,
    bool CanEdit,
    bool CanApprove,
    bool CanCancel,
    bool Claimed
);
