using System.Text.Json.Serialization;

namespace ObbeLio.Core;

/// <summary>
/// Token defaults to null, so a sign-in step can come back with no token while Step and Challenge
/// describe what has to happen next.
/// </summary>
public sealed record PasswordSignInResult(
    string Step,
    string Challenge,
    string Method,
    IReadOnlyList<SignInCompany> Companies,
    TokenResponse? Token = null);

/// <summary>
/// A device-code sign-in: the user enters UserCode at VerificationUri while the app polls with
/// DeviceCode every Interval seconds until ExpiresIn seconds have passed.
/// </summary>
public sealed record DeviceAuthorization(string DeviceCode, string UserCode, string VerificationUri, int ExpiresIn, int Interval = 5);

public sealed record TokenResponse(string AccessToken, DateTimeOffset ExpiresAt);

public sealed record SignInCompany(long Id, string Name);

public sealed record CompanyContext(
    long Id,
    string Name,
    string Currency,
    IReadOnlyList<string> Branches);

/// <summary>
/// AdditionalConsentAvailable defaults to false and AccessRevision to null when they are not
/// supplied.
/// </summary>
public sealed record CurrentSession(
    long UserId,
    string Name,
    CompanyContext Company,
    IReadOnlyList<string> Capabilities,
    DateTimeOffset ExpiresAt,
    bool AdditionalConsentAvailable = false,
    string? AccessRevision = null);

public sealed record SummaryValue(string Label, string Value, string Detail);
public sealed record DashboardQuickAction(string Key, string Label, string NativeArea, string Capability);
public sealed record DashboardAttention(string Label, int Value, string NativeArea);
