using System.Security.Cryptography;
using System.Text.Json;

namespace ObbeLio.Core;

/// <summary>
/// A release offered by the update feed. Sha256 is the hex digest of the installer at Url, so the
/// signature over the release also vouches for the file.
/// </summary>
public sealed record UpdateRelease(string Version, string Url, string Sha256, string Notes = "");

/// <summary>
/// Reads the signed release feed from the update origin. A release is accepted only when its
/// signature (RSA, PKCS#1 v1.5 over SHA-256 of the release bytes) verifies against the public key
/// the app holds, and never when it is older than the highest release this instance has seen.
/// </summary>
public sealed class SoftwareUpdates : IDisposable
{
    private sealed record SignedRelease(string Release, string Signature);

    private readonly HttpClient http;
    private readonly RSA key = RSA.Create();
    private Version? highest;
    private UpdateRelease? verified;

    public SoftwareUpdates(Uri origin, string publicKeyPem, HttpMessageHandler? handler = null)
    {
        if (origin.Scheme != Uri.UriSchemeHttps || origin.AbsolutePath != "/" || !string.IsNullOrEmpty(origin.UserInfo))
            throw new ArgumentException("Use a trusted HTTPS update origin, without a path or credentials.");
        key.ImportFromPem(publicKeyPem);
        // Like the API client, the default handler neither follows redirects nor keeps cookies.
        http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
            { BaseAddress = origin, Timeout = TimeSpan.FromSeconds(25) };
    }

    public async Task<UpdateRelease> CheckAsync(CancellationToken ct)
    {
        using var response = await http.GetAsync("updates/windows/release.json", HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // The feed is a small signed document; anything over 64 KiB is refused unread.
        if (response.Content.Headers.ContentLength is > 64 * 1024) throw new InvalidDataException("The update catalogue is too large.");
        var body = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        if (body.Length > 64 * 1024) throw new InvalidDataException("The update catalogue is too large.");
        UpdateRelease? release;
        try
        {
            var feed = JsonSerializer.Deserialize<SignedRelease>(body, ApiJson.Options);
            var signed = Convert.FromBase64String(feed?.Release ?? "");
            if (feed is null || !key.VerifyData(signed, Convert.FromBase64String(feed.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                throw new InvalidDataException("The update catalogue signature is not valid.");
            release = JsonSerializer.Deserialize<UpdateRelease>(signed, ApiJson.Options);
        }
        catch (Exception error) when (error is JsonException or FormatException or ArgumentNullException)
        {
            throw new InvalidDataException("The update catalogue is not valid.");
        }
        if (release is null || release.Sha256.Length != 64) throw new InvalidDataException("The update catalogue is not valid.");
        var version = ParseVersion(release.Version);
        if (highest is not null && version < highest)
            throw new InvalidDataException("The update catalogue is older than a release already verified on this PC.");
        highest = version;
        verified = release;
        return release;
    }

    /// <summary>
    /// Downloads the installer of the release this instance last verified, only from the update
    /// origin, into folder. The file gets its final name only once its SHA-256 equals the signed
    /// digest; anything else is deleted and refused.
    /// </summary>
    public async Task<string> DownloadAsync(UpdateRelease release, string folder, CancellationToken ct)
    {
        if (release != verified) throw new InvalidOperationException("Check for updates before installing one.");
        var origin = http.BaseAddress!;
        if (!Uri.TryCreate(origin, release.Url, out var url) || url.GetLeftPart(UriPartial.Authority) != origin.GetLeftPart(UriPartial.Authority))
            throw new InvalidDataException("The update is not offered from the update origin.");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "ObbeLio-" + ParseVersion(release.Version) + Path.GetExtension(url.AbsolutePath));
        var partial = path + ".partial";
        try
        {
            using (var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                await using var file = File.Create(partial);
                await response.Content.CopyToAsync(file, ct).ConfigureAwait(false);
            }
            byte[] digest;
            await using (var file = File.OpenRead(partial)) digest = await SHA256.HashDataAsync(file, ct).ConfigureAwait(false);
            if (!Convert.ToHexString(digest).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The downloaded update does not match the signed release. It was deleted.");
            File.Move(partial, path, true);
            return path;
        }
        finally { File.Delete(partial); }
    }

    /// <summary>Two to four dot-separated numbers, such as "1.4.2".</summary>
    public static Version ParseVersion(string value) =>
        Version.TryParse(value, out var version) ? version : throw new InvalidDataException("The update catalogue has an invalid version.");

    public void Dispose()
    {
        http.Dispose();
        key.Dispose();
    }
}
