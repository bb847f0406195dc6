/*
 * Holds one company user's token and builds API clients from it, along with storage keys scoped to
 * that company and user.
 */
namespace ObbeLio.Windows.Infrastructure;

internal sealed record NativeConnection(
    long CompanyId,
    long UserId,
    string Token,
    Func<ObbeLio.Core.ObbeLioApi>? ClientFactory = null,
    ObbeLio.Core.ScopedReadCache? Reads = null)
{
    public string Key(string kind) => $"native-{kind}-{CompanyId}-{UserId}";

    public ObbeLio.Core.ObbeLioApi Open()
    {
        // A supplied factory replaces the default client; either way, the token and read cache are
        // set afterward.
        var client = ClientFactory?.Invoke() ?? new(new Uri("https://obbelio.example/"), null, ObbeLio.Core.ObbeLioApi.ClientId);
        client.SetAccessToken(Token);
        client.ReadCache = Reads;
        return client;
    }
}
