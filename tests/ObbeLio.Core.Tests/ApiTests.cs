using System.Text;
using ObbeLio.Core;
using ObbeLio.Stubs;

namespace ObbeLio.Core.Tests;

public class ApiTests
{
    [Theory]
    [InlineData("http://obbelio.example/")]
    [InlineData("https://user:secret@obbelio.example/")]
    [InlineData("https://obbelio.example/api/")]
    [InlineData("https://obbelio.example/?next=1")]
    public void Origin_must_be_a_bare_https_root(string origin) =>
        Assert.Throws<ArgumentException>(() => new ObbeLioApi(new Uri(origin), new ObbeLioServer()));

    [Fact]
    public void Only_the_known_client_identities_are_accepted() =>
        Assert.Throws<ArgumentException>(() => Harness.Api(new ObbeLioServer(), "obbelio-web"));

    [Fact]
    public async Task Calls_carry_the_bearer_token_and_client_identity()
    {
        var server = new ObbeLioServer();
        var anonymous = Harness.Api(server);
        var refused = await Assert.ThrowsAsync<ApiException>(() => anonymous.SessionAsync(default));
        Assert.Equal((401, "unauthenticated"), (refused.StatusCode, refused.Code));

        var (api, token) = await Harness.SignedIn(server);
        var session = await api.SessionAsync(default);
        Assert.Equal("Ada Banda", session.Name);
        var headers = server.Requests.Last().Headers;
        Assert.Equal("Bearer " + token.AccessToken, headers["Authorization"]);
        Assert.Equal("ObbeLio.Windows/0.1.0", headers["User-Agent"]);
        Assert.Equal("2", headers["X-ObbeLio-Forms"]);
        Assert.Equal("2", headers["X-ObbeLio-Employee-Fields"]);

        await Harness.Api(server, ObbeLioApi.AndroidClientId).ProductsAsync("", default).ContinueWith(_ => { });
        Assert.Equal("ObbeLio.Android/0.1.0", server.Requests.Last().Headers["User-Agent"]);
        Assert.Equal("1", server.Requests.Last().Headers["X-ObbeLio-Catalogue-Currency"]);
    }

    [Fact]
    public async Task An_error_body_becomes_an_ApiException_with_its_code_and_message()
    {
        var (api, _) = await Harness.SignedIn(new ObbeLioServer());
        var error = await Assert.ThrowsAsync<ApiException>(() => api.ReportAsync("no-such-report", default));
        Assert.Equal(404, error.StatusCode);
        Assert.Equal("not_found", error.Code);
        Assert.Equal("No such report.", error.Message);
    }

    [Fact]
    public async Task Answers_that_are_not_json_too_large_or_null_are_refused()
    {
        async Task<string> Code(int status, string media, byte[] body) =>
            (await Assert.ThrowsAsync<ApiException>(() => Harness.Api(new Harness.Fixed(status, media, body)).SessionAsync(default))).Code;

        Assert.Equal("invalid_response", await Code(200, "text/html", "<html></html>"u8.ToArray()));
        Assert.Equal("oversize", await Code(200, "application/json", new byte[8 * 1024 * 1024 + 1]));
        Assert.Equal("empty_response", await Code(200, "application/json", "null"u8.ToArray()));
        Assert.Equal("request_failed", await Code(500, "application/json", Encoding.UTF8.GetBytes("{\"error\":5}")));
    }
}
