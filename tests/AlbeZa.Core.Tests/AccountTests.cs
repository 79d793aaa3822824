/*
 * Drives Account against a faked HTTP layer whose answers come from a table of path prefixes, with
 * the clock read from a field the tests move forward. Each test signs in or restores a stored
 * session and changes one route's answer. It then checks the resulting state, the stored session
 * and licence cache, and which requests were sent. Fire-and-forget calls such as Check are awaited
 * through the Changed event, and the revocation sent by Logout is polled for.
 */
using AlbeZa.Core;

namespace AlbeZa.Core.Tests;

public class AccountTests
{
    /// <summary>
    /// Route keys are matched as prefixes of the request path, so the query string in Password and
    /// Refresh is what tells the two token grants apart.
    /// </summary>
    const string Password = "auth/v1/token?grant_type=password", Refresh = "auth/v1/token?grant_type=refresh_token",
        Licence = "rest/v1/rpc/verifier_licence_app";

    /// <summary>
    /// Tests move this instant forward to age the licence cache or the access token, because the
    /// account reads it through the clock passed in the constructor.
    /// </summary>
    DateTimeOffset now = new(2026, 12, 1, 9, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// A null value stands for a server that does not answer, as the Offline case of the login
    /// failures shows. Each test edits the table before the call it should affect.
    /// </summary>
    readonly Dictionary<string, (int, string)?> routes = new()
    {
        [Password] = (200, Fx.Session()),
        [Refresh] = (200, Fx.Session("a2")),
        ["auth/v1/resend"] = (200, "{}"),
        ["auth/v1/verify"] = (200, Fx.Session()),
        ["auth/v1/logout"] = (204, ""),
        [Licence] = (200, """{"ok":true,"plan":"premium","mac_id":"m1"}"""),
        ["rest/v1/macs"] = (200, "[]"),
    };
    readonly FakeHttp http;
    readonly MemoryAccountStorage storage = new();
    readonly Account account;

    public AccountTests()
    {
        // The first key that prefixes the path gives the answer. A path matching no key makes
        // First throw, so every request a test causes needs a route here.
        http = new((path, _) => routes.First(r => path.StartsWith(r.Key)).Value);
        account = new(http.Client(), Fx.Device, storage, () => now);
    }

    async Task SignedIn()
    {
        await account.Login("lea@ex.fr", "pw");
        Assert.IsType<AccountState.Connected>(account.State);
    }

    /// <summary>Runs a fire-and-forget call and waits for the state change it ends with.</summary>
    Task Changed(Action act)
    {
        // Continuations run asynchronously, so the awaiting test is not resumed inside the handler
        // while the account is still raising Changed.
        var changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is subscribed before act, so a change raised at once is not missed. It stays
        // attached, and TrySetResult ignores later raises.
        account.Changed += () => changed.TrySetResult();
        act();
        // A call that never changes the state fails the test with a TimeoutException after two
        // seconds.
        return changed.Task.WaitAsync(TimeSpan.FromSeconds(2));
    }

    [Fact]
    public async Task Login_connects_by_the_licence_answer_and_saves_the_session()
    {
        await account.Login(" Lea@Ex.fr ", "pw");
        Assert.Equal(new AccountState.Connected(LicencePlan.Premium, "lea@ex.fr", "Léa"), account.State);
        Assert.Equal(("a1", "u1"), (storage.Session!.AccessToken, storage.Session.UserId));
        Assert.Equal(("premium", "m1", "u1"), (storage.Cache!.Plan, storage.Cache.DeviceId, storage.Cache.User));
        var check = http.Seen.Single(s => s.Path == Licence);
        Assert.Equal("a1", check.Token);
        Assert.Contains("\"p_nouvelle_connexion\":true", check.Body);
    }

    /// <summary>
    /// An address without @ or an empty password ends the login with an issue and no request at
    /// all.
    /// </summary>
    [Theory]
    [InlineData("lea.ex.fr", "pw", LoginIssue.BadEmail)]
    [InlineData("lea@ex.fr", "", LoginIssue.EmptyPassword)]
    public async Task Login_refuses_bad_input_before_any_request(string email, string password, LoginIssue issue)
    {
        await account.Login(email, password);
        Assert.Equal(issue, account.Issue);
        Assert.Empty(http.Seen);
    }

    /// <summary>
    /// Status 0 becomes a null route, which reads as offline. Only the generic failure keeps the
    /// HTTP status, every other issue leaves IssueStatus at 0, and no failure stores a session.
    /// </summary>
    [Theory]
    [InlineData(400, """{"error_code":"invalid_credentials"}""", LoginIssue.BadCredentials)]
    [InlineData(429, "{}", LoginIssue.TooMany)]
    [InlineData(400, """{"error_code":"over_request_rate_limit"}""", LoginIssue.TooMany)]
    [InlineData(500, "{}", LoginIssue.Other)]
    [InlineData(0, "", LoginIssue.Offline)]
    public async Task Login_failures_map_to_issues(int status, string body, LoginIssue issue)
    {
        routes[Password] = status == 0 ? null : (status, body);
        await account.Login("lea@ex.fr", "pw");
        Assert.Equal(issue, account.Issue);
        Assert.Equal(issue == LoginIssue.Other ? 500 : 0, account.IssueStatus);
        Assert.False(account.Busy);
        Assert.Null(storage.Session);
    }

    /// <summary>
    /// Login itself asks for a code once, so ResendCode makes the second resend request. Spaces
    /// typed in the code are removed before sending, and a successful Confirm clears CodeEmail.
    /// </summary>
    [Fact]
    public async Task Unconfirmed_account_gets_a_code_and_Confirm_signs_in()
    {
        routes[Password] = (400, """{"error_code":"email_not_confirmed"}""");
        await account.Login("lea@ex.fr", "pw");
        Assert.Equal(("lea@ex.fr", LoginIssue.CodeSent), (account.CodeEmail, account.Issue));
        await account.ResendCode();
        Assert.Equal(2, http.Count("auth/v1/resend"));
        await account.Confirm("123 456");
        Assert.Contains("\"token\":\"123456\"", http.Seen.Single(s => s.Path == "auth/v1/verify").Body);
        Assert.IsType<AccountState.Connected>(account.State);
        Assert.Null(account.CodeEmail);
    }

    /// <summary>
    /// A five-digit code is refused without a request. A six-digit code refused with 400, 401 or
    /// 403 gives BadCode after one request, and the code card stays until CancelCode.
    /// </summary>
    [Theory]
    [InlineData("12345", 0)]
    [InlineData("123456", 400)]
    [InlineData("123456", 401)]
    [InlineData("123456", 403)]
    public async Task Confirm_refuses_wrong_codes_and_CancelCode_leaves_the_card(string code, int status)
    {
        routes[Password] = (400, """{"error_code":"email_not_confirmed"}""");
        routes["auth/v1/verify"] = (status, """{"error_code":"otp_expired"}""");
        await account.Login("lea@ex.fr", "pw");
        await account.Confirm(code);
        Assert.Equal(LoginIssue.BadCode, account.Issue);
        Assert.Equal(status == 0 ? 0 : 1, http.Count("auth/v1/verify"));
        Assert.Equal("lea@ex.fr", account.CodeEmail);
        account.CancelCode();
        Assert.Equal((null, null), (account.CodeEmail, account.Issue));
    }

    [Fact]
    public void Start_without_a_session_is_signed_out_with_no_notice()
    {
        account.Start(timers: false);
        Assert.Equal(new AccountState.SignedOut(), account.State);
        Assert.Empty(http.Seen);
    }

    /// <summary>
    /// Hold keeps the licence request pending, so the state checked is the one shown from the
    /// cache. A cache 29.5 days old is within grace and shows Connected, while 30.5 days shows
    /// Checking. The count shows the check was still sent.
    /// </summary>
    [Theory]
    [InlineData(29.5, typeof(AccountState.Connected))]
    [InlineData(30.5, typeof(AccountState.Checking))]
    public void Start_shows_a_cached_licence_at_once_within_grace(double days, Type shown)
    {
        storage.Session = new StoredSession { AccessToken = "a1", RefreshToken = "r1", ExpiresAt = now.AddHours(1), Email = "lea@ex.fr", UserId = "u1", FirstName = "Léa" };
        storage.Cache = new LicenceCacheEntry { User = "u1", Plan = "free", VerifiedAt = now.AddDays(-days) };
        http.Hold = new TaskCompletionSource().Task;
        account.Start(timers: false);
        Assert.IsType(shown, account.State);
        Assert.Equal(1, http.Count(Licence));
    }

    /// <summary>
    /// Negative values put the verification in the future: now.AddDays(0.99) is accepted, but 1.01
    /// days ahead is not. 29.99 days ago is accepted, while exactly 30 days and a missing date are
    /// refused.
    /// </summary>
    [Theory]
    [InlineData(null, false)]
    [InlineData(-0.99, true)]
    [InlineData(-1.01, false)]
    [InlineData(29.99, true)]
    [InlineData(30.0, false)]
    public void GraceAllows_its_bounds(double? daysAgo, bool allowed)
    {
        Assert.Equal(allowed, Account.GraceAllows(daysAgo is { } d ? now.AddDays(-d) : null, now));
    }

    [Fact]
    public async Task Too_many_devices_blocks_with_the_count()
    {
        routes[Licence] = (200, """{"ok":false,"raison":"trop_de_macs","max_macs":3}""");
        await account.Login("lea@ex.fr", "secret");
        Assert.Equal(new AccountState.Blocked(AccountBlock.TooManyDevices, 3), account.State);
    }

    /// <summary>
    /// Each refusal reason maps to a block. Only app_inconnue keeps the cached licence; the others
    /// delete it.
    /// </summary>
    [Theory]
    [InlineData("beta_terminee", AccountBlock.BetaOver, false)]
    [InlineData("pas_de_licence", AccountBlock.NoLicence, false)]
    [InlineData("app_inconnue", AccountBlock.Unavailable, true)]
    [InlineData("licence_inactive", AccountBlock.LicenceInactive, false)]
    public async Task Check_verdicts_block_and_clear_the_cache(string reason, AccountBlock block, bool cacheKept)
    {
        await SignedIn();
        routes[Licence] = (200, $$"""{"ok":false,"raison":"{{reason}}"}""");
        await Changed(account.Check);
        Assert.Equal(new AccountState.Blocked(block), account.State);
        Assert.Equal(cacheKept, storage.Cache is not null);
    }

    /// <summary>
    /// mac_retire signs out instead of blocking, and deletes the stored session.
    /// </summary>
    [Fact]
    public async Task Check_mac_retire_signs_out_with_DeviceRemoved()
    {
        await SignedIn();
        routes[Licence] = (200, """{"ok":false,"raison":"mac_retire"}""");
        await Changed(account.Check);
        Assert.Equal(new AccountState.SignedOut(AccountNotice.DeviceRemoved), account.State);
        Assert.Null(storage.Session);
    }

    /// <summary>
    /// A 401 from the check leads to a refresh. When that refresh is refused, the account signs out
    /// with SessionExpired and sends no logout request.
    /// </summary>
    [Fact]
    public async Task Check_401_after_a_refused_refresh_signs_out_with_SessionExpired()
    {
        await SignedIn();
        routes[Licence] = (401, "{}");
        routes[Refresh] = (400, """{"error_code":"refresh_token_not_found"}""");
        await Changed(account.Check);
        Assert.Equal(new AccountState.SignedOut(AccountNotice.SessionExpired), account.State);
        Assert.Equal(0, http.Count("auth/v1/logout"));
    }

    /// <summary>
    /// Sign-in caches the licence at the original now. With every route unreachable, the cached
    /// premium plan still connects 10 days later, but 31 days later the account is blocked as
    /// offline.
    /// </summary>
    [Theory]
    [InlineData(10, true)]
    [InlineData(31, false)]
    public async Task Check_unreachable_falls_back_on_the_cache_within_grace(int days, bool connected)
    {
        await SignedIn();
        now = now.AddDays(days);
        foreach (var key in routes.Keys.ToList()) routes[key] = null;
        await Changed(account.Check);
        Assert.Equal(connected ? new AccountState.Connected(LicencePlan.Premium, "lea@ex.fr", "Léa") : new AccountState.Blocked(AccountBlock.Offline), account.State);
    }

    /// <summary>
    /// A key too short to normalize is refused locally, so the request count taken after sign-in
    /// stays the same.
    /// </summary>
    [Fact]
    public async Task ActivateKey_refuses_a_bad_format_without_a_request()
    {
        await SignedIn();
        var sent = http.Seen.Count;
        Assert.Equal((Activation.BadFormat, (string?)null), await account.ActivateKey("VM-ABCD"));
        Assert.Equal(sent, http.Seen.Count);
    }

    /// <summary>
    /// Login is refused with pas_de_licence first, so the key is activated from a blocked account.
    /// The second value is the key on success, the other app's name, or the device limit as text.
    /// </summary>
    [Theory]
    [InlineData("""{"ok":true,"cle":"VM-ABCD-EFGH-JKMN-PQRS"}""", Activation.Ok, "VM-ABCD-EFGH-JKMN-PQRS")]
    [InlineData("""{"ok":false,"raison":"cle_inconnue"}""", Activation.UnknownKey, null)]
    [InlineData("""{"ok":false,"raison":"cle_autre_app","app_de_la_cle":"Notes"}""", Activation.OtherApp, "Notes")]
    [InlineData("""{"ok":false,"raison":"trop_de_macs","max_macs":3}""", Activation.Full, "3")]
    [InlineData(null, Activation.Offline, null)]
    public async Task ActivateKey_sends_the_key_and_reads_the_answer(string? answer, Activation result, string? extra)
    {
        routes[Licence] = (200, """{"ok":false,"raison":"pas_de_licence"}""");
        await account.Login("lea@ex.fr", "pw");
        routes[Licence] = answer is null ? null : (200, answer);
        Assert.Equal((result, extra), await account.ActivateKey("vm abcd efgh jkmn pqrs"));
        // The key goes out in normalized form in the last request, even when no answer comes.
        Assert.Contains("\"p_cle\":\"VM-ABCD-EFGH-JKMN-PQRS\"", http.Seen[^1].Body);
        // Only success changes the state; a refused key leaves the card as it was.
        Assert.Equal(result == Activation.Ok, account.IsUnlocked);
    }

    [Fact]
    public void Keys_are_normalized_masked_and_explained()
    {
        Assert.Equal("VM-ABCD-EFGH-JKMN-PQRS", Account.NormalizeKey("vm abcd-efgh-jkmn-pqrs"));
        Assert.Equal("CM-ABCD-EFGH-JKMN-PQRS", Account.NormalizeKey("CMABCDEFGHJKMNPQRS"));
        Assert.Equal("VM-ABCD-EFGH-JKMN-PQRS", Account.NormalizeKey("ABCD EFGH JKMN PQRS"));
        Assert.Null(Account.NormalizeKey("ABCD-EFGH-JKMN-PQRI"));
        Assert.Null(Account.NormalizeKey("XXABCDEFGHJKMNPQRS"));
        Assert.Equal("VM-ABCD-••••-••••-••••", Account.MaskedKey("VM-ABCD-EFGH-JKMN-PQRS"));
        Assert.StartsWith("Ta licence AlbeZa est déjà utilisée sur un autre appareil.", Account.FullText(1));
        Assert.StartsWith("Cette licence est déjà utilisée sur 3 appareils.", Account.FullText(3));
    }

    /// <summary>
    /// The device row is looked up by the mac id m1 from the licence answer. No row signs out as
    /// removed, while a row with a null retire_le keeps the account unlocked.
    /// </summary>
    [Theory]
    [InlineData("[]", true)]
    [InlineData("""[{"retire_le":null}]""", false)]
    public async Task QuickCheck_signs_out_a_removed_device(string rows, bool removed)
    {
        await SignedIn();
        routes["rest/v1/macs"] = (200, rows);
        await account.QuickCheck();
        Assert.Equal(1, http.Count("rest/v1/macs?select=retire_le&id=eq.m1"));
        Assert.Equal(removed, account.State == new AccountState.SignedOut(AccountNotice.DeviceRemoved));
        Assert.Equal(!removed, account.IsUnlocked);
    }

    /// <summary>
    /// The state and storage are cleared at once, but the revocation runs in the background, hence
    /// the polling. It is sent with the old access token a1.
    /// </summary>
    [Fact]
    public async Task Logout_empties_storage_and_revokes_the_session_token()
    {
        await SignedIn();
        account.Logout();
        Assert.Equal(new AccountState.SignedOut(), account.State);
        Assert.Null(storage.Session);
        Assert.Null(storage.Cache);
        await Fx.Until(() => http.Count("auth/v1/logout") == 1);
        Assert.Equal("a1", http.Seen.Single(s => s.Path == "auth/v1/logout").Token);
    }

    /// <summary>
    /// There is no token before sign-in. 3570 seconds later the token is renewed through the
    /// refresh route and saved. Once the licence is refused, no token is given.
    /// </summary>
    [Fact]
    public async Task RelayToken_is_null_unless_connected_and_renewed_near_expiry()
    {
        Assert.Null(await account.RelayToken());
        await SignedIn();
        Assert.Equal("a1", await account.RelayToken());
        now = now.AddSeconds(3570);
        Assert.Equal("a2", await account.RelayToken());
        Assert.Equal("a2", storage.Session!.AccessToken);
        routes[Licence] = (200, """{"ok":false,"raison":"pas_de_licence"}""");
        await Changed(account.Check);
        Assert.Null(await account.RelayToken());
    }
}
