namespace ObbeLio.Core;

/// <summary>Pure decision rules for a SIGNED-IN device session (no MAUI/platform dependencies).</summary>
public static class DeviceSessionPolicy
{
	/// <summary>True only when the API explicitly decided the session is no longer valid: 401 or a 403
	/// authorization decision. 429/5xx/timeout are transient ambiguity and are NOT session rejections.</summary>
	public static bool IsSessionRejection(ApiException? error) => error is
	{
		StatusCode: 401, Code: "unauthenticated"
	} or
	{
		StatusCode: 403, Code: "access_denied" or "superadmin_web_only"
	};

	/// <summary>An action error proves nothing about the session; only a confirming GET /me rejection ends
	/// it. <paramref name="verify"/> performs the confirming read bypassing the app's own 401 handling; a
	/// network/throttle/server error on it proves nothing, so the original rejection stands.</summary>
	public static async Task<ApiException?> ConfirmRejectionAsync(
		ApiException? actionError, Func<CancellationToken, Task<CurrentSession>> verify, CancellationToken ct)
	{
		// Only an explicit rejection is worth confirming; anything else leaves the session alone.
		if (!IsSessionRejection(actionError)) return null;
		// A successful read means the session is still valid, so the action error is not treated
		// as a rejection.
		try { await verify(ct); return null; }
		catch (ApiException confirm) when (IsSessionRejection(confirm)) { return confirm; }
		catch (ApiException) { return null; }
	}
}
