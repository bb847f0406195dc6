/*
 * Embeds the PEM-encoded public key for checking signatures on release metadata; only the public
 * half is held, so the program can verify signatures but not create them.
 */
namespace ObbeLio.Windows.Infrastructure;

/// <summary>
/// The string keeps its BEGIN and END lines and newline-separated base64 rows, so it must be
/// replaced as one whole PEM block.
/// </summary>
internal static class UpdateTrust
{
    // RSA-3072 public key for release metadata signatures.
    internal const string PublicKey =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA30F4NQw6CHC2L/CfmpkM\n" +
        "9VMcCSS7CiYLTrLnGX+loRKYMh8YzzkzRm2m4jqECt0Qv5HCRVukcy9MLh3ZlfDw\n" +
        "xJPiiZfSIe4mptmHcjksyGBl3JnSK2orVvgeYvZwa+Jn1DIVXasP/88VO1OwnOUr\n" +
        "YYz7zOzfyBMearX72SP3ez3zPryl50uAgAUJ/aABakePwSQf2KjfbTt10TocCK6P\n" +
        "dc0uYd0miqfgh8A0wfoATL2NEHeOBiGSbDQCpLezSGlsx/ODYCmIAZWnR42PW24t\n" +
        "pUNF2R28o3QmNLIIX3rpG1TjjZrOQ7Um/3bmPNqrXzEf42b2tHiBZIGFmTA0aWRA\n" +
        "S8tlFfHMpokfvv6QBUVLluda4pAPRpekGslach0TZ6GSwwoVbmpxpKTvdjv+1KNJ\n" +
        "rWHiU1NFn/6mdcgr3j6iDHF5YOpE+/71ksHXXOXr09103D9PbXoXjW1GKfxfQRbB\n" +
        "6KOvmgG/LwYK2ZH3keXlKp6HjxAPlknezJ/F8wwiGHe1AgMBAAE=\n" +
        "-----END PUBLIC KEY-----";
}
