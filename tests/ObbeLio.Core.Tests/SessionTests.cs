/*
 * Checks the client's sign-in, session and cached-read behaviour against an in-process
 * ObbeLioServer stub, reached through the API objects that Harness builds. Each test makes its own
 * server, so server state and clock changes stay within one test. Sign-in is tested two ways: a
 * device code approved at the server, and a password with a second factor and a company choice.
 * Pure policy checks run separately: OfflinePolicy.CanOpen decides offline opening and
 * DeviceSessionPolicy.ConfirmRejectionAsync decides when a 401 ends the session. The last test
 * swaps the server's behaviour step by step and watches the events of a ScopedReadCache.
 */
using ObbeLio.Core;
using ObbeLio.Stubs;

namespace ObbeLio.Core.Tests;

/// <summary>Sign-in, the session, sign-out, offline opening, search and read cache events, as the window shell uses them.</summary>
public class SessionTests
{
    [Fact]
    public async Task A_device_code_sign_in_waits_for_approval_in_the_browser_then_opens_the_session()
    {
        // Before the server approves the user code, polling fails with "authorization_pending"
        // rather than waiting. After ApproveDevice, the same device code yields a token, and that
        // token opens a session for the server's default company.
        var server = new ObbeLioServer();
        var api = Harness.Api(server);
        var device = await api.StartSignInAsync("Till 1", default);
        api.ValidateVerificationUri(device.VerificationUri);

        var pending = await Assert.ThrowsAsync<ApiException>(() => api.PollSignInAsync(device.DeviceCode, default));
        Assert.Equal("authorization_pending", pending.Code);
        server.ApproveDevice(device.UserCode);
        var token = await api.PollSignInAsync(device.DeviceCode, default);
        api.SetAccessToken(token.AccessToken);
        Assert.Equal("Lusaka Trading", (await api.SessionAsync(default)).Company.Name);
        // A code is exchanged once.
        await Assert.ThrowsAsync<ApiException>(() => api.PollSignInAsync(device.DeviceCode, default));
    }

    [Theory]
    [InlineData("http://obbelio.example/device")]
    [InlineData("https://obbelio.example.evil.example/device")]
    [InlineData("https://obbelio.example:8443/device")]
    [InlineData("https://user@obbelio.example/device")]
    [InlineData("/device")]
    public void A_verification_address_off_the_origin_is_refused(string address)
    {
        // Each address differs from the expected https origin in just one part: the scheme, a host
        // that only starts with the origin's name, the port, added user info, or a relative path
        // with no host. Every one gives the same "untrusted_signin" code, and no request is
        // needed.
        var refused = Assert.Throws<ApiException>(() => Harness.Api(new ObbeLioServer()).ValidateVerificationUri(address));
        Assert.Equal("untrusted_signin", refused.Code);
    }

    [Theory]
    [InlineData(false, "access_denied")]
    [InlineData(true, "expired_token")]
    public async Task A_refused_or_expired_device_code_gives_no_token(bool expire, string code)
    {
        var server = new ObbeLioServer();
        var api = Harness.Api(server);
        var device = await api.StartSignInAsync("Till 1", default);
        // The expiry case approves the code first, so the failure comes only from the clock.
        // Moving the server clock ExpiresIn + 1 seconds ahead puts it one second past the code's
        // lifetime, and the approved code still gives "expired_token".
        if (expire) { server.ApproveDevice(device.UserCode); server.Now = server.Now.AddSeconds(device.ExpiresIn + 1); }
        else server.ApproveDevice(device.UserCode, approve: false);
        Assert.Equal(code, (await Assert.ThrowsAsync<ApiException>(() => api.PollSignInAsync(device.DeviceCode, default))).Code);
    }

    [Fact]
    public async Task A_password_sign_in_takes_the_second_factor_then_the_chosen_company()
    {
        var server = new ObbeLioServer();
        // The password flow runs under the Android client id, not the Harness default.
        var api = Harness.Api(server, ObbeLioApi.AndroidClientId);
        var started = await api.PasswordSignInAsync("ada@example.com", "correct horse battery", "Phone", default);
        // The first step issues no token yet, only a challenge for the second factor.
        Assert.Equal(("second_factor", null), (started.Step, started.Token));

        // The stub reports the code it expects for this challenge. No company is named at this
        // step, so the server answers with the list of companies to choose from.
        var verified = await api.CompletePasswordSignInAsync(started.Challenge, server.SecondFactorCode(started.Challenge), null, default);
        Assert.Equal("company", verified.Step);
        Assert.Equal(["Lusaka Trading", "Kafue Farms"], verified.Companies.Select(c => c.Name));

        // The company step sends an empty code and the id of the second company. The session that
        // follows belongs to Kafue Farms, which shows the choice decides the company and not the
        // list order.
        var done = await api.CompletePasswordSignInAsync(verified.Challenge, "", verified.Companies[1].Id, default);
        api.SetAccessToken(done.Token!.AccessToken);
        Assert.Equal("Kafue Farms", (await api.SessionAsync(default)).Company.Name);
    }

    [Fact]
    public async Task A_wrong_password_or_second_factor_code_is_refused()
    {
        var server = new ObbeLioServer();
        var api = Harness.Api(server, ObbeLioApi.AndroidClientId);
        var password = await Assert.ThrowsAsync<ApiException>(() => api.PasswordSignInAsync("ada@example.com", "wrong", "Phone", default));
        // A wrong password is a 422 with "invalid_credentials", not a 401.
        Assert.Equal((422, "invalid_credentials"), (password.StatusCode, password.Code));

        var started = await api.PasswordSignInAsync("ada@example.com", "correct horse battery", "Phone", default);
        // Picks whichever of two fixed codes differs from the expected one, so the wrong code can
        // never match by chance.
        var wrong = server.SecondFactorCode(started.Challenge) == "000000" ? "000001" : "000000";
        var code = await Assert.ThrowsAsync<ApiException>(() => api.CompletePasswordSignInAsync(started.Challenge, wrong, 1, default));
        Assert.Equal("invalid_code", code.Code);
    }

    /// <summary>
    /// Each row names one change to an otherwise valid lease. Only the unchanged lease may open.
    /// </summary>
    public static TheoryData<string, bool> Leases => new()
    {
        { "fresh", true }, { "token expired", false }, { "session expired", false }, { "verified 8 hours ago", false },
        { "verified ahead of the clock", false }, { "another token", false }, { "without pos.read", false }
    };

    [Theory]
    [MemberData(nameof(Leases))]
    public async Task The_session_opens_offline_only_from_a_recent_lease_of_this_token(string change, bool opens)
    {
        var server = new ObbeLioServer();
        // Removing the capability before sign-in means the session, and so the lease built from
        // it, lacks pos.read.
        if (change == "without pos.read") server.Capabilities.Remove("pos.read");
        var (api, token) = await Harness.SignedIn(server);
        var session = await api.SessionAsync(default);
        var now = DateTimeOffset.UtcNow;
        // The baseline lease stores the digest of the current token and was verified 5 minutes
        // ago. With the token's own expiry, this lease opens.
        var lease = new OfflineLease(session, OfflinePolicy.Digest(token.AccessToken), now.AddMinutes(-5));
        var expiry = token.ExpiresAt;
        switch (change)
        {
            case "token expired": expiry = now.AddSeconds(-1); break;
            case "session expired": lease = lease with { Session = session with { ExpiresAt = now } }; break;
            case "verified 8 hours ago": lease = lease with { VerifiedAt = now.AddHours(-8) }; break;
            // A verification time 2 minutes in the future is refused as well as one 8 hours old,
            // so a skewed clock cannot stretch the lease.
            case "verified ahead of the clock": lease = lease with { VerifiedAt = now.AddMinutes(2) }; break;
            // The digest of an altered token is stored, so the lease no longer matches the token
            // being presented.
            case "another token": lease = lease with { TokenDigest = OfflinePolicy.Digest(token.AccessToken.ToUpperInvariant()) }; break;
        }
        Assert.Equal(opens, OfflinePolicy.CanOpen(lease, token.AccessToken, expiry, now));
        // Without any lease the session never opens offline, whatever the token.
        Assert.False(OfflinePolicy.CanOpen(null, token.AccessToken, expiry, now));
    }

    [Fact]
    public async Task Signing_out_ends_the_token_at_the_server()
    {
        var (api, _) = await Harness.SignedIn(new ObbeLioServer());
        await api.LogoutAsync(default);
        // After logout the same token gets a 401 from the session read, so the token was ended at
        // the server and not just dropped locally.
        Assert.Equal(401, (await Assert.ThrowsAsync<ApiException>(() => api.SessionAsync(default))).StatusCode);
    }

    [Fact]
    public async Task A_401_ends_the_session_only_when_the_session_read_confirms_it()
    {
        var server = new ObbeLioServer();
        var (api, _) = await Harness.SignedIn(server);
        // An api with no token gets a 401 on an action, while the signed-in api's session read
        // still succeeds.
        var anonymous = await Assert.ThrowsAsync<ApiException>(() => Harness.Api(server).EmployeesAsync("", default));
        // The session itself is still valid, so an action's 401 proves nothing.
        Assert.Null(await DeviceSessionPolicy.ConfirmRejectionAsync(anonymous, api.SessionAsync, default));
        // A server fault on the confirming read proves nothing either.
        var faulty = Harness.Api(new Harness.Fixed(503, "application/json", """{"error":"unavailable","message":"Try later."}"""u8.ToArray()));
        Assert.Null(await DeviceSessionPolicy.ConfirmRejectionAsync(anonymous, faulty.SessionAsync, default));
        // A validation error is no rejection and is not confirmed at all.
        Assert.Null(await DeviceSessionPolicy.ConfirmRejectionAsync(new ApiException(422, "validation_failed", "No."), _ => throw new InvalidOperationException(), default));

        await api.LogoutAsync(default);
        var rejected = await Assert.ThrowsAsync<ApiException>(() => api.EmployeesAsync("", default));
        // After logout both the action and the session read give 401, and only then is a rejection
        // returned: the 401 "unauthenticated" from the confirming read.
        var confirmed = await DeviceSessionPolicy.ConfirmRejectionAsync(rejected, api.SessionAsync, default);
        Assert.Equal((401, "unauthenticated"), (confirmed!.StatusCode, confirmed.Code));
    }

    [Fact]
    public async Task Global_search_finds_a_record_the_server_holds()
    {
        var (api, _) = await Harness.SignedIn(new ObbeLioServer());
        // The lower-case query finds "Mutale Zulu", so matching ignores case, and the hit names
        // its resource and id.
        var hit = Assert.Single((await api.SearchWorkspaceAsync("mutale", default)).Data);
        Assert.Equal(("employees", 2L, "Mutale Zulu"), (hit.Resource, hit.Id, hit.Title));
        Assert.Empty((await api.SearchWorkspaceAsync("nobody", default)).Data);
    }

    [Fact]
    public async Task Global_search_finds_an_invoice_by_its_reference_or_customer()
    {
        var (api, _) = await Harness.SignedIn(new ObbeLioServer());
        // As the invoice editor sends it: every field, with no date, discount or status chosen.
        var invoice = await api.SaveRecordAsync("invoices", null, null, new Dictionary<string, object?> { ["customer"] = "Acme", ["date"] = null, ["discount"] = "",
            ["line_items"] = new[] { new QuotationLine(null, "Delivery", "", 1, 250) }, ["status"] = null }, Guid.NewGuid(), default);
        // The invoice is found by the reference built from its server id, and that reference is
        // also the hit's title.
        var hit = Assert.Single((await api.SearchWorkspaceAsync("INV-" + invoice.Id, default)).Data);
        Assert.Equal(("invoices", invoice.Id, "INV-" + invoice.Id), (hit.Resource, hit.Id, hit.Title));
        // A lower-case customer query returns a hit equal to the reference hit.
        Assert.Equal(hit, Assert.Single((await api.SearchWorkspaceAsync("acme", default)).Data));
    }

    [Fact]
    public async Task A_stale_read_is_served_at_once_and_its_refresh_reports_updated_denied_or_failed()
    {
        var server = new ObbeLioServer();
        var (api, token) = await Harness.SignedIn(server);
        var now = DateTimeOffset.UtcNow;
        // The clock lambda captures the local now, so each later now += moves the cache's clock
        // without touching the server's.
        var cache = new ScopedReadCache(null, () => now);
        // Scoping the cache to the token's digest ties its entries to this sign-in.
        cache.SetScope(OfflinePolicy.Digest(token.AccessToken));
        api.ReadCache = cache;
        // Waits for the next cache event. The handler removes itself after one event, and
        // continuations run asynchronously so the test does not resume inside the cache's event
        // raise. The 10-second timeout makes a missing event fail the test rather than hang it.
        Task<ReadCacheEvent> Next()
        {
            var next = new TaskCompletionSource<ReadCacheEvent>(TaskCreationOptions.RunContinuationsAsynchronously);
            Action<ReadCacheEvent>? once = null;
            once = e => { cache.Changed -= once; next.TrySetResult(e); };
            cache.Changed += once;
            return next.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
        Assert.Equal(3, (await api.EmployeesAsync("", default)).Total);

        server.AddEmployee("Bwalya Mumba", "E004", "Sales");
        now += TimeSpan.FromMinutes(3);
        // The waiter is attached before the read so the refresh event cannot fire unseen.
        var updated = Next();
        // Three minutes on, the read still returns the cached 3 at once, even though the server
        // holds 4. The background refresh then reports Updated, and the next read gives 4.
        Assert.Equal(3, (await api.EmployeesAsync("", default)).Total);
        Assert.Equal(ReadCacheEvent.Updated, (await updated).State);
        Assert.Equal(4, (await api.EmployeesAsync("", default)).Total);

        // With the capability gone, the refresh is refused and reports Denied.
        server.Capabilities.Remove("employees.read");
        now += TimeSpan.FromMinutes(3);
        var denied = Next();
        await api.EmployeesAsync("", default);
        Assert.Equal(ReadCacheEvent.Denied, (await denied).State);

        // The session lapses at the server; a write such as sign-out would clear the cache instead.
        server.Now = server.Now.AddHours(13);
        // Only 10 seconds pass on the cache clock, but 13 hours pass on the server's. The cached
        // total of 4 is still served, and the refresh reports RefreshFailed instead of clearing
        // it.
        now += TimeSpan.FromSeconds(10);
        var failed = Next();
        Assert.Equal(4, (await api.EmployeesAsync("", default)).Total);
        Assert.Equal(ReadCacheEvent.RefreshFailed, (await failed).State);
    }
}
