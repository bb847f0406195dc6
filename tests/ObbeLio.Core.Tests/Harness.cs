using ObbeLio.Core;
using ObbeLio.Stubs;

namespace ObbeLio.Core.Tests;

/// <summary>Builds ObbeLioApi as the app does (origin, handler, client id) over the stand-in.</summary>
internal static class Harness
{
    public static readonly Uri Origin = new("https://obbelio.example/");

    public static ObbeLioApi Api(HttpMessageHandler handler, string clientId = ObbeLioApi.ClientId) => new(Origin, handler, clientId);

    /// <summary>A device-code sign-in approved by the user (Ada Banda unless another is named), with the token set on the client.</summary>
    public static async Task<(ObbeLioApi Api, TokenResponse Token)> SignedIn(ObbeLioServer server, long userId = 7)
    {
        var api = Api(server);
        var device = await api.StartSignInAsync("Till 1", default);
        server.ApproveDevice(device.UserCode, userId);
        var token = await api.PollSignInAsync(device.DeviceCode, default);
        api.SetAccessToken(token.AccessToken);
        return (api, token);
    }

    /// <summary>A handler that answers every request with the given status, media type and body.</summary>
    public sealed class Fixed(int status, string mediaType, byte[] body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage((System.Net.HttpStatusCode)status) { Content = new ByteArrayContent(body) { Headers = { ContentType = new(mediaType) } } });
    }

    /// <summary>In-memory snapshot store, as the app's encrypted one keeps them.</summary>
    public sealed class Snapshots : IReadSnapshotStore
    {
        public readonly Dictionary<(string, string), ReadSnapshot> Saved = [];
        public Task<ReadSnapshot?> LoadAsync(string scope, string key, CancellationToken ct) => Task.FromResult(Saved.GetValueOrDefault((scope, key)));
        public Task SaveAsync(ReadSnapshot snapshot, Func<bool> valid, CancellationToken ct) { if (valid()) Saved[(snapshot.Scope, snapshot.Key)] = snapshot; return Task.CompletedTask; }
        public Task ClearAsync() { Saved.Clear(); return Task.CompletedTask; }
    }
}
