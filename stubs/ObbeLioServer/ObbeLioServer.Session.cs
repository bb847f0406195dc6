// STAND-IN (part of the ObbeLio server stand-in): sign-in by device code and by password with a
// second factor and a company choice, the session, sign-out, and the employees list. Capabilities
// and the access revision are kept per user and company, and employees per company.
using System.Security.Cryptography;
using ObbeLio.Core;

namespace ObbeLio.Stubs;

public sealed partial class ObbeLioServer
{
    private sealed record User(long Id, string Name, string Email, string Password, IReadOnlyList<long> Companies);
    private sealed record Session(string Token, User User, CompanyContext Company, string ClientId, DateTimeOffset ExpiresAt);
    private sealed record DeviceCode(string Code, string UserCode, string ClientId, DateTimeOffset ExpiresAt, string State, User? User = null);
    private sealed record Challenge(string Id, User User, string ClientId, string Code, bool Verified = false);

    public static readonly IReadOnlyList<string> AllCapabilities =
    [
        "workspace.read", "workspace.write", "employees.read", "pos.read", "pos.checkout", "pos.shifts", "pos.refund", "pos.manage",
        "payroll.read", "payroll.review", "payroll.prepare", "payroll.settings.write", "work-id.read", "reports.read",
        "money.read", "dalnomex-pay.read", "drafts.sync", "dashboard.hr.read", "accounting.read", "journals.read", "bank.read"
    ];

    private readonly List<CompanyContext> companies =
    [
        new(1, "Lusaka Trading", "ZMW", ["Cairo Road", "Kabulonga"]),
        new(2, "Kafue Farms", "ZMW", ["Kafue"])
    ];
    private readonly List<User> users =
    [
        new(7, "Ada Banda", "ada@example.com", "correct horse battery", [1, 2]),
        new(8, "Ben Phiri", "ben@example.com", "staple", [1])
    ];
    private readonly Dictionary<string, Session> sessions = [];
    private readonly Dictionary<string, DeviceCode> deviceCodes = [];
    private readonly Dictionary<string, Challenge> challenges = [];
    private readonly Dictionary<long, List<EmployeeRow>> companyEmployees = new()
    {
        [1] =
        [
            new(1, "Chanda Mwale", "E001", "Sales", "Cairo Road", "active", "ready"),
            new(2, "Mutale Zulu", "E002", "Finance", "Cairo Road", "active", "ready"),
            new(3, "Natasha Tembo", "E003", "Stores", "Kabulonga", "active", "missing_salary")
        ],
        [2] = [new(51, "Mwila Sakala", "K001", "Farming", "Kafue", "active", "ready")]
    };
    private readonly Dictionary<(long User, long Company), List<string>> access = [];

    /// <summary>The session being served; outside a request (a test's own call) Ada at Lusaka Trading stands for it.</summary>
    private Session? serving;
    private long ServedCompany => serving?.Company.Id ?? 1;

    /// <summary>The employees of the company being served.</summary>
    private List<EmployeeRow> employees => companyEmployees[ServedCompany];

    /// <summary>The capabilities of the user and company being served, all of them until a test narrows them.</summary>
    public List<string> Capabilities
    {
        get { lock (gate) { var pair = (serving?.User.Id ?? 7, ServedCompany); return access.TryGetValue(pair, out var list) ? list : access[pair] = [.. AllCapabilities]; } }
    }

    /// <summary>The access revision names the user, the company and their capabilities, so a change of access changes it.</summary>
    private string AccessRevision(Session session) =>
        "r" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{session.User.Id}:{session.Company.Id}:{string.Join(",", Capabilities.Order())}")))[..12].ToLowerInvariant();

    private static string Secret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    private Session Authenticate(HttpRequestMessage request)
    {
        if (request.Headers.Authorization is not { Scheme: "Bearer", Parameter: { } token } ||
            !sessions.TryGetValue(token, out var session) || session.ExpiresAt <= Now)
            throw new Fail(401, "unauthenticated", "Sign in again.");
        return session;
    }

    private Session Open(User user, CompanyContext company, string clientId)
    {
        var session = new Session(Secret(), user, company, clientId, Now.AddHours(12));
        sessions[session.Token] = session;
        return session;
    }

    // Device code (the user approves it in the browser, which a test does with ApproveDevice).

    [Route("POST", "auth/device", Anonymous = true)]
    private DeviceAuthorization StartDevice(Call call)
    {
        var code = new DeviceCode(Secret(), Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).Insert(4, "-"), call.Text("client_id"), Now.AddMinutes(10), "pending");
        deviceCodes[code.Code] = code;
        var origin = call.Message.RequestUri!;
        return new(code.Code, code.UserCode, $"https://{origin.Authority}/device", 600, 5);
    }

    /// <summary>What the user does in the browser: approve (or refuse) the code shown in the app.</summary>
    public void ApproveDevice(string userCode, long userId = 7, bool approve = true)
    {
        lock (gate)
        {
            var code = deviceCodes.Values.Single(c => c.UserCode == userCode);
            deviceCodes[code.Code] = code with { State = approve ? "approved" : "denied", User = users.Single(u => u.Id == userId) };
        }
    }

    [Route("POST", "auth/token", Anonymous = true)]
    private TokenResponse PollDevice(Call call)
    {
        if (call.Text("grant_type") != "urn:ietf:params:oauth:grant-type:device_code" || !deviceCodes.TryGetValue(call.Text("device_code"), out var code) || code.ClientId != call.Text("client_id"))
            throw new Fail(400, "invalid_grant", "This sign-in code is not valid.");
        if (code.ExpiresAt <= Now) throw new Fail(400, "expired_token", "This sign-in code has expired.");
        if (code.State == "denied") throw new Fail(400, "access_denied", "The sign-in was refused.");
        if (code.State != "approved") throw new Fail(400, "authorization_pending", "Waiting for approval in the browser.");
        // A code is exchanged once.
        deviceCodes.Remove(code.Code);
        var session = Open(code.User!, companies.First(c => code.User!.Companies.Contains(c.Id)), code.ClientId);
        return new(session.Token, session.ExpiresAt);
    }

    // Password, then a second factor, then a company when the user has more than one.

    [Route("POST", "auth/password", Anonymous = true)]
    private PasswordSignInResult PasswordSignIn(Call call)
    {
        var user = users.SingleOrDefault(u => string.Equals(u.Email, call.Text("email"), StringComparison.OrdinalIgnoreCase));
        if (user is null || !CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(user.Password), System.Text.Encoding.UTF8.GetBytes(call.Text("password"))))
            throw new Fail(422, "invalid_credentials", "The email or password is not correct.");
        var challenge = new Challenge(Secret(), user, call.Text("client_id"), RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6"));
        challenges[challenge.Id] = challenge;
        return new("second_factor", challenge.Id, "sms", []);
    }

    /// <summary>The code the user receives for a password sign-in (what the SMS would carry).</summary>
    public string SecondFactorCode(string challenge) { lock (gate) return challenges[challenge].Code; }

    [Route("POST", "auth/password/complete", Anonymous = true)]
    private PasswordSignInResult CompletePasswordSignIn(Call call)
    {
        if (!challenges.TryGetValue(call.Text("challenge"), out var challenge) || challenge.ClientId != call.Text("client_id"))
            throw new Fail(422, "invalid_challenge", "Start the sign-in again.");
        if (!challenge.Verified && call.Text("code") != challenge.Code) throw new Fail(422, "invalid_code", "The code is not correct.");
        challenges[challenge.Id] = challenge = challenge with { Verified = true };
        var choices = companies.Where(c => challenge.User.Companies.Contains(c.Id)).ToList();
        long? chosen = call.Body.TryGetProperty("company_id", out var id) && id.ValueKind == System.Text.Json.JsonValueKind.Number && id.TryGetInt64(out var value) ? value : choices.Count == 1 ? choices[0].Id : null;
        if (chosen is null) return new("company", challenge.Id, "", choices.Select(c => new SignInCompany(c.Id, c.Name)).ToList());
        var company = choices.SingleOrDefault(c => c.Id == chosen) ?? throw new Fail(422, "invalid_company", "Choose one of your companies.");
        challenges.Remove(challenge.Id);
        var session = Open(challenge.User, company, challenge.ClientId);
        return new("complete", "", "", [], new(session.Token, session.ExpiresAt));
    }

    [Route("GET", "session")]
    private CurrentSession ReadSession(Call call) =>
        new(call.Session!.User.Id, call.Session.User.Name, call.Session.Company, Capabilities, call.Session.ExpiresAt, false, AccessRevision(call.Session));

    [Route("DELETE", "session")]
    private CommandResult SignOut(Call call)
    {
        sessions.Remove(call.Session!.Token);
        return new("", "signed_out", "Signed out.");
    }

    [Route("GET", "employees")]
    private PageResult<EmployeeRow> Employees(Call call)
    {
        if (!Capabilities.Contains("employees.read")) throw new Fail(403, "access_denied", "Your company has not granted access to employees.");
        var found = employees.Where(e => e.Name.Contains(call.Q("search"), StringComparison.OrdinalIgnoreCase) || e.Code == call.Q("search")).ToList();
        return new(found.Skip((call.Page - 1) * 25).Take(25).ToList(), call.Page, 25, found.Count);
    }
}
