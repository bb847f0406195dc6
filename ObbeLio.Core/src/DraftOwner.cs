namespace ObbeLio.Core;

/// <summary>Identifies a device draft's owning user. A draft written under a previous user's storage key
/// must clear rather than restore into a different account's screen after shared-device logout/login.</summary>
public sealed record DraftOwner(long CompanyId, long UserId);
