using System.Text.Json;

namespace AlbeZa.Core;

/// <summary>
/// The account: signing in, staying signed in, checking the licence
/// and reacting to how that check turns out.
///
/// One manager, one lifetime: every window reads the same object
/// and its events.
///
/// Threading: Changed fires on whichever thread finished the work.
/// Hop to the UI thread before touching controls.
/// </summary>
public sealed class Account
{
    public static readonly TimeSpan CheckEvery = TimeSpan.FromHours(6);
    public const double GraceDays = 30;
    public static readonly string[] KeyPrefixes = { "VM", "CM" };
    public const string KeyAlphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    private readonly HttpClient http;
    private readonly IDeviceInfo device;
    private readonly IAccountStorage storage;
    private readonly Func<DateTimeOffset> now;

    private readonly object gate = new();
    private readonly SemaphoreSlim refreshGate = new(1, 1);
    private StoredSession? session;
    private bool started;
    private bool checking;     // a licence check is running
    private bool activating;   // ...and it is activating a key: its answer is decisive
    private int generation;    // guards in-flight checks against logout/login
    private Timer? checkTimer, pollTimer;

    public Account(
        HttpClient http,
        IDeviceInfo device,
        IAccountStorage storage,
        Func<DateTimeOffset>? clock = null)
    {
        this.http = http;
        this.device = device;
        this.storage = storage;
        this.now = clock ?? (() => DateTimeOffset.UtcNow);
        this.State = new AccountState.Checking();
    }

    /// <summary>
    /// Fires on every state change, on whatever thread did the work
    /// (timer callbacks included). Hop to the UI thread before reading
    /// State or the fields (Busy, Issue, CodeEmail).
    /// </summary>
    public event Action? Changed;

    public AccountState State { get; private set; }
    public bool Busy { get; private set; }
    public LoginIssue? Issue { get; set; }
    public int IssueStatus { get; private set; }   // status carried by LoginIssue.Other
    public string? CodeEmail { get; private set; }
    public DateTimeOffset? LastCheck { get; private set; }
    public string? DeviceId { get; private set; }
    public string? LicenceKey { get; private set; }
    public string? LicenceId { get; private set; }
    public int? MaxDevices { get; private set; }
    public string? VersionMin { get; private set; }
    public bool IsUnlocked => State is AccountState.Connected;

    private void Set(AccountState s) { State = s; Changed?.Invoke(); }
    private void Notify() => Changed?.Invoke();

    public void Start(bool timers = true)
    {
        // A second Start does nothing, so timers are never created twice.
        if (started) return;
        started = true;

        session = storage.LoadSession();
        var s = session;
        if (s is not null)
        {
            var c = storage.LoadCache();
            if (c is not null && c.User == s.UserId
                && GraceAllows(c.VerifiedAt, now()))
            {
                // The cached state is shown at once, and the check below may then replace it.
                this.LastCheck = c.VerifiedAt;

                this.DeviceId = c.DeviceId;
                this.LicenceKey = c.Key;
                this.LicenceId = c.LicenceId;
                this.MaxDevices = c.MaxDevices;
                this.Set(new AccountState.Connected(
                    ParsePlan(c.Plan), s.Email, s.FirstName));
            }
            else
            {
                this.Set(new AccountState.Checking());
            }

            this.Check();
        }
        else
        {
            this.Set(new AccountState.SignedOut());
        }

        if (!timers) return;

        // The first full check fires after six hours. The immediate one above covers startup.
        checkTimer = new Timer(
            _ => Check(), null, CheckEvery, CheckEvery);
        // The small poll: a cheap GET answering only "removed or not".
        pollTimer = new Timer(
            _ => _ = QuickCheck(),
            null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));
    }

    /// <summary>Re-check now.</summary>
    public void Check()
    {
        if (session is null) return;
        _ = RunCheck(newLogin: false);
    }

    // ---------- Signing in ----------

    private async Task<(int Status, string Body)?> Send(
        HttpRequestMessage request)
    {
        using (request)
        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
        {
            // Timeouts, cancellations and network failures: one catch,
            // all of them mean "unreachable".
            try
            {
                using var response = await http.SendAsync(request, cts.Token);
                var body = await response.Content.ReadAsStringAsync(cts.Token);
                // The body is read under the same 20-second token, so a stalled body also counts
                // as unreachable.
                return ((int)response.StatusCode, body);
            }
            catch (Exception ex) when (ex is HttpRequestException
                or TaskCanceledException or OperationCanceledException)
            {
                return null;
            }
        }
    }

    public async Task Login(string email, string password)
    {
        var e = CleanEmail(email);

        // Checked before sending anything, in order.
        if (!LooksLikeEmail(e)) { Issue = LoginIssue.BadEmail; Notify(); return; }
        if (password.Length == 0)
        { Issue = LoginIssue.EmptyPassword; Notify(); return; }

        Busy = true;
        Issue = null;
        Notify();

        try
        {
            var r = await Send(Backend.Login(e, password));
            if (r is not { } resp)
            { Issue = LoginIssue.Offline; return; }
            var (status, body) = resp;

            if (status >= 200 && status < 300)
            { await Open(body, e); return; }

            var code = Backend.ErrorCode(body);
            if (code == "email_not_confirmed")
            {
                // Not an error: the account exists, it needs confirming.
                // Send the code and put up the asking card.
                await SendCode(e);
                // CodeEmail is set only when the code request reached the server. Offline keeps
                // the sign-in card so that the user can retry.
                if (Issue != LoginIssue.Offline)
                    CodeEmail = e;
                return;
            }
            // 429 and "over_" codes are checked before the 400 rule. A rate-limit reply carrying
            // status 400 then still reads as TooMany.
            if (resp.Status == 429 || code?.StartsWith("over_") == true)
            { Issue = LoginIssue.TooMany; return; }
            // Any other 400 is shown as bad credentials.
            if (code == "invalid_credentials" || resp.Status == 400)
            { Issue = LoginIssue.BadCredentials; return; }

            Issue = LoginIssue.Other;
            IssueStatus = resp.Status;
        }
        finally
        {
            Busy = false;
            Notify();
        }
    }

    public async Task ResendCode()
    {
        if (CodeEmail is not { } e) return;

        Busy = true;
        Notify();
        try { await SendCode(e); }
        finally { Busy = false; Notify(); }
    }

    private async Task SendCode(string email)
    {
        var r = await Send(Backend.Resend(email));
        if (r is not { } resp)
        {
            Issue = LoginIssue.Offline;
            return;
        }
        var (status, body) = resp;

        if (status is >= 200 and < 300)
            Issue = LoginIssue.CodeSent;
        else if (resp.Status == 429
                 || (Backend.ErrorCode(body)?.StartsWith("over_") ?? false))
            Issue = LoginIssue.TooMany;
        else
        { Issue = LoginIssue.Other; IssueStatus = resp.Status; }
    }

    public async Task Confirm(string code)
    {
        if (CodeEmail is not { } email) return;

        // Spaces and dashes typed into the code are dropped. "123 456" becomes "123456". Exactly
        // six digits must remain.
        var digits = new string(code.Where(char.IsDigit).ToArray());
        if (digits.Length != 6)
        { Issue = LoginIssue.BadCode; Notify(); return; }

        Busy = true;
        Issue = null;
        Notify();

        try
        {
            var r = await Send(Backend.Verify(email, digits));
            if (r is not { } resp)
            { Issue = LoginIssue.Offline; return; }
            var (status, body) = resp;

            if (status >= 200 && status < 300)
            { await Open(body, email); return; }

            if (resp.Status == 429
                || (Backend.ErrorCode(body)?.StartsWith("over_") ?? false))
            { Issue = LoginIssue.TooMany; return; }

            // A wrong code may come back as 400, 401 or 403: all of them
            // mean the same thing to the user.
            if (status is 400 or 401 or 403)
            { Issue = LoginIssue.BadCode; return; }

            Issue = LoginIssue.Other;
            IssueStatus = resp.Status;
        }
        finally
        {
            Busy = false;
            Notify();
        }
    }

    public void CancelCode()
    {
        CodeEmail = null;
        Issue = null;
        Notify();
    }

    private async Task Open(string body, string email)
    {
        Backend.SessionBody? raw = null;
        try
        {
            raw = JsonSerializer.Deserialize<Backend.SessionBody>(body);
        }
        catch (JsonException) { }

        if (raw is null || raw.access_token.Length == 0)
        { Issue = LoginIssue.Other; return; }

        // Bumping the generation before swapping the session orphans any check, refresh or poll
        // still running for the previous account.
        Interlocked.Increment(ref generation);

        var s = StoredSession.From(
            raw, email, previous: null, now: now());
        session = s;
        storage.SaveSession(s);
        // The cache is cleared before RunCheck, so an Unreachable outcome for the new account
        // finds no cache and blocks as Offline. It cannot show the old plan.
        storage.ClearCache();   // a new account must not find the old one's cache

        CodeEmail = null;
        Set(new AccountState.Checking());
        await RunCheck(newLogin: true);
    }

    // ---------- Logging out / removal ----------

    public void Logout()
    {
        SignOut(revoke: true);
    }

    /// <summary>This device was removed from the account: sign out
    /// and say why.</summary>
    public void DeviceRemoved()
    {
        if (session is null) return;
        // The licence probe itself may meet {ok:false, raison:"mac_retire"}
        // while it is activating a key: signing the user out for that
        // would throw away the key that was just typed.
        if (activating) return;
        SignOut(AccountNotice.DeviceRemoved, revoke: true);
    }

    private void SignOut(AccountNotice? notice = null, bool revoke = false)
    {
        Interlocked.Increment(ref generation);

        DeviceId = null; LicenceKey = null; LicenceId = null;
        MaxDevices = null; VersionMin = null;

        // Revoke runs without waiting for it, using the captured session, which is cleared locally
        // right after.
        if (revoke && session is { } s)
            _ = Revoke(s);

        session = null;
        storage.DeleteSession();
        storage.ClearCache();

        CodeEmail = null;
        Issue = null;
        LastCheck = null;
        Set(new AccountState.SignedOut(notice));
    }

    private async Task Revoke(StoredSession s)
    {
        // Revoke with the session's own access token; if that token is
        // about to expire, trade the refresh token for a fresh one first.
        var tok = s.AccessToken;

        // A token expiring within 60 seconds could lapse before the logout call arrives. If the
        // refresh fails, the old token is still used.
        if (s.ExpiresAt - now() < TimeSpan.FromSeconds(60))
        {
            var r = await Send(Backend.Refresh(s.RefreshToken));
            if (r is { Status: >= 200 and < 300 } refreshed)
            {
                try
                {
                    tok = JsonSerializer
                        .Deserialize<Backend.SessionBody>(refreshed.Body)
                        ?.access_token ?? tok;
                }
                catch (JsonException) { }
            }
        }

        await Send(Backend.Logout(tok));
    }

    // ---------- The relay ticket ----------

    /// <summary>The access token the voice relay will accept, renewed
    /// first if needed. Null when nobody should be allowed to speak:
    /// sign-out clears the session, so nothing else is needed to shut
    /// the voice off.</summary>
    public async Task<string?> RelayToken(bool renew = false)
    {
        // This returns null whenever the state is not Connected, so a blocked or signed-out
        // account gets no relay token even with a stored session.
        if (!IsUnlocked || session is not { } s) return null;

        if (renew || s.ExpiresAt - now() < TimeSpan.FromSeconds(60))
        {
            switch (await Refresh())
            {
                case RefreshResult.Ok: break;
                case RefreshResult.Invalid:
                    Check();   // the probe's own 401 handling decides what to say
                    return null;
                case RefreshResult.Unreachable:
                    // A renewal keeps the token it had: refusing to send
                    // because ONE side call failed would cut speech off
                    // during a net hiccup while the licence says all is well.
                    // Needing that fresh ticket right now (the relay's 401)
                    // is what passes renew: true.
                    return renew ? null : session?.AccessToken;
            }
        }
        return session?.AccessToken;
    }

    // ---------- The check ----------

    private async Task RunCheck(bool newLogin)
    {
        lock (gate)
        {
            if (session is null || checking) return;
            checking = true;
        }
        // The generation is read after the gate is taken. A logout or login that bumps it while
        // VerifyLicence awaits makes the result orphaned, and it is dropped below.
        var gen = generation;

        Outcome outcome;
        try
        {
            outcome = await VerifyLicence(newLogin);
        }
        finally
        {
            // Cleared in finally so that a throwing check cannot leave every later check and
            // QuickCheck standing aside forever.
            lock (gate) { checking = false; }
        }

        // If the user signed out or in meanwhile, this answer is orphaned.
        if (gen != generation) return;

        Apply(outcome);
    }

    /// <summary>The whole licence exchange without touching state.</summary>
    private async Task<Outcome> VerifyLicence(
        bool newLogin, string? key = null)
    {
        if (session is null) return new Outcome.SessionInvalid();

        // Renew first if the token is about to expire.
        if (session.ExpiresAt - now() < TimeSpan.FromSeconds(60))
        {
            switch (await Refresh())
            {
                case RefreshResult.Invalid:
                    return new Outcome.SessionInvalid();
                case RefreshResult.Unreachable:
                    return new Outcome.Unreachable();
            }
        }

        // At most two rounds. A first 401 triggers one refresh and a retry, and a second 401 means
        // the session is dead.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var current = session;
            if (current is null) return new Outcome.SessionInvalid();

            var r = await Send(
                Backend.Licence(current.AccessToken, newLogin, device, key));
            if (r is not { } resp) return new Outcome.Unreachable();

            if (resp.Status == 401)
            {
                if (attempt == 1) return new Outcome.SessionInvalid();
                switch (await Refresh())
                {
                    case RefreshResult.Ok: break;
                    case RefreshResult.Invalid:
                        return new Outcome.SessionInvalid();
                    default:
                        return new Outcome.Unreachable();
                }
                continue;
            }

            Backend.LicenceAnswer? raw = null;
            if (resp.Status is >= 200 and < 300)
            {
                try
                {
                    raw = JsonSerializer
                        .Deserialize<Backend.LicenceAnswer>(resp.Body);
                }
                catch (JsonException) { }
            }

            // A 2xx that cannot be parsed, and any non-401 error status, are treated as
            // Unreachable. The grace cache then decides the outcome, and the licence is not
            // judged.
            return raw is not null
                ? new Outcome.Answer(raw)
                : new Outcome.Unreachable();
        }
        return new Outcome.Unreachable();
    }

    private enum RefreshResult { Ok, Invalid, Unreachable }

    private async Task<RefreshResult> Refresh()
    {
        // The token is captured before waiting on the gate. If it differs once inside, another
        // caller already renewed it, and the refresh token is not spent twice.
        var before = session?.AccessToken;
        await refreshGate.WaitAsync();
        try
        {
            if (session is null) return RefreshResult.Invalid;
            // Someone else renewed while we waited.
            if (session.AccessToken != before) return RefreshResult.Ok;

            var s = session;
            var gen = generation;

            var r = await Send(Backend.Refresh(s.RefreshToken));
            if (r is not { } resp) return RefreshResult.Unreachable;
            // Discarded answer, never applied.
            if (gen != generation) return RefreshResult.Invalid;

            if (resp.Status is >= 200 and < 300)
            {
                Backend.SessionBody? raw = null;
                try
                {
                    raw = JsonSerializer
                        .Deserialize<Backend.SessionBody>(resp.Body);
                }
                catch (JsonException) { }

                if (raw is { access_token.Length: > 0 })
                {
                    var renewed = StoredSession.From(
                        raw, s.Email, previous: s, now: now());
                    session = renewed;
                    storage.SaveSession(renewed);
                    return RefreshResult.Ok;
                }
            }
            // Only 400, 401 and 403 mean the refresh token itself was rejected. Any other status,
            // or a body without a token, counts as Unreachable, so a server hiccup never signs the
            // user out.
            return resp.Status is 400 or 401 or 403
                ? RefreshResult.Invalid
                : RefreshResult.Unreachable;
        }
        finally
        {
            refreshGate.Release();
        }
    }

    // ---------- Reacting ----------

    private void Apply(Outcome outcome)
    {
        var s = session;
        if (s is null) return;

        switch (outcome)
        {
            // Fields missing from the answer keep their previous values. The exception is
            // VersionMin, which is always overwritten, including with null.
            case Outcome.Answer { A.ok: true } a:
                var b = a.A;
                var plan = ParsePlan(b.plan);

                if (b.mac_id is { } mac) this.DeviceId = mac;
                if (!string.IsNullOrEmpty(b.cle)) this.LicenceKey = b.cle;
                if (b.licence_id is { } lid) this.LicenceId = lid;
                if (b.max_macs is { } mx) this.MaxDevices = mx;
                this.VersionMin = b.version_min;

                var when = now();
                // The cache stores the plan lower-cased, so ParsePlan can read it back. "Free" is
                // stored as "free".
                storage.SaveCache(new LicenceCacheEntry
                {
                    User = s.UserId,
                    VerifiedAt = when,
                    Plan = plan.ToString().ToLowerInvariant(),
                    DeviceId = this.DeviceId,
                    Key = this.LicenceKey,
                    LicenceId = this.LicenceId,
                    MaxDevices = this.MaxDevices,
                });
                LastCheck = when;
                Set(new AccountState.Connected(
                    plan, s.Email, s.FirstName));
                break;

            // Each verdict below except app_inconnue clears the cache. A later Unreachable then
            // cannot fall back to Connected through the grace period.
            case Outcome.Answer fail:
                this.VersionMin = fail.A.version_min;
                switch (fail.A.raison)
                {
                    case "mac_retire":
                        // This device was removed from the licence.
                        SignOut(AccountNotice.DeviceRemoved, revoke: true);
                        break;
                    case "trop_de_macs":
                        storage.ClearCache();
                        Set(new AccountState.Blocked(
                            AccountBlock.TooManyDevices, fail.A.max_macs ?? 1));
                        break;
                    case "beta_terminee":
                        storage.ClearCache();
                        Set(new AccountState.Blocked(
                            AccountBlock.BetaOver, 1));
                        break;
                    case "pas_de_licence":
                        // The account exists but has no licence: say so,
                        // rather than a generic "licence inactive".
                        storage.ClearCache();
                        Set(new AccountState.Blocked(
                            AccountBlock.NoLicence, 1));
                        break;
                    case "app_inconnue":
                        // A message about the app, not about the account:
                        // the licence cache is kept.
                        Set(new AccountState.Blocked(
                            AccountBlock.Unavailable, 1));
                        break;
                    default:
                        // A verdict, not a network fact: wipe the licence
                        // cache so a later Check cannot resurrect it from
                        // the grace period.
                        storage.ClearCache();
                        Set(new AccountState.Blocked(
                            AccountBlock.LicenceInactive, 1));
                        break;
                }
                break;

            // This is reached when refresh is rejected or a retried request still gets 401.
            case Outcome.SessionInvalid:
                // The tokens are already dead server-side: no revoke.
                SignOut(AccountNotice.SessionExpired, revoke: false);
                break;

            case Outcome.Unreachable:
                // The cache must belong to this user and be within grace. Otherwise an unreachable
                // server blocks the app.
                var cached = storage.LoadCache();
                if (cached is not null && cached.User == s.UserId
                    && GraceAllows(cached.VerifiedAt, now()))
                {
                    Set(new AccountState.Connected(
                        ParsePlan(cached.Plan), s.Email, s.FirstName));
                }
                else
                {
                    Set(new AccountState.Blocked(
                        AccountBlock.Offline, 1));
                }
                break;
        }
    }

    // ---------- The key ----------

    /// <summary>
    /// The user typed a key: normalise it and ask the server to activate
    /// it for this device. While this runs, the periodic checks stand
    /// aside.
    /// </summary>
    public async Task<(Activation Result, string? Extra)> ActivateKey(
        string raw)
    {
        var key = NormalizeKey(raw);
        if (key is null) return (Activation.BadFormat, null);

        lock (gate)
        {
            if (session is null || checking)
                return (Activation.Failed, null);
            checking = true;
            // Setting activating makes DeviceRemoved ignore calls for the whole activation. It
            // stays set while the answer is applied below.
            activating = true;
        }
        var gen = generation;

        Outcome outcome;
        // newLogin is true so that the server treats this device as joining. The typed key rides
        // on the same licence request.
        try { outcome = await VerifyLicence(newLogin: true, key: key); }
        finally
        {
            lock (gate) { checking = false; }
        }

        // Failed is the default. If the session changed during the call, the user gets Failed and
        // no state is touched.
        var result = (Activation.Failed, (string?)null);
        if (gen == generation)
        {
            switch (outcome)
            {
                case Outcome.Answer { A.ok: true } a:
                    // Only success, and the default branch for verdicts not listed here, reach
                    // Apply. The listed key errors leave the current state alone so that the user
                    // can retype.
                    Apply(outcome);
                    result = (Activation.Ok, a.A.cle ?? key);
                    break;
                case Outcome.Answer { A.raison: "cle_inconnue" }:
                    result = (Activation.UnknownKey, null);
                    break;
                case Outcome.Answer { A.raison: "cle_autre_app" } otherApp:
                    // A valid key for another app: app_de_la_cle names it.
                    result = (Activation.OtherApp, otherApp.A.app_de_la_cle);
                    break;
                case Outcome.Answer { A.raison: "trop_de_macs" } full:
                    result = (Activation.Full, (full.A.max_macs ?? 1).ToString());
                    break;
                case Outcome.Answer { A.raison: "licence_inactive" or "beta_terminee" }:
                    // A known key whose licence is not active (cancelled,
                    // expired, or a beta that has ended).
                    result = (Activation.InactiveKey, null);
                    break;
                case Outcome.Unreachable:
                    result = (Activation.Offline, null);
                    break;
                default:
                    Apply(outcome);
                    break;
            }
        }

        // This is reset only after Apply has run. An apply that signs out from mac_retire would
        // otherwise be the only path left, and DeviceRemoved stays ignored until here.
        activating = false;
        return result;
    }

    // ---------- Device removed while away ----------

    /// <summary>
    /// Ask the server whether THIS device still has a way in, so that a
    /// device removed from the account is noticed without waiting for
    /// the next full check. Stands aside while a licence check runs.
    /// </summary>
    public async Task QuickCheck()
    {
        // This skips while a full check runs, and skips without a known device id. The read of
        // checking is not taken under the gate.
        if (this.State is not AccountState.Connected
            || DeviceId is not { } id
            || session is null || checking) return;

        // Renew an expiring token first, or the poll would only meet 401s.
        if (session.ExpiresAt - now() < TimeSpan.FromSeconds(60)
            && await Refresh() is not RefreshResult.Ok) return;

        var gen = generation;
        var s = session;

        (int, string)? r = s is not null
            ? await Send(Backend.DeviceRow(id, s.AccessToken))
            : null;

        if (r is null)
        {
            return;
        }

        // The session changed while polling. A removal answer for the old device must not sign out
        // the new session.
        if (gen != generation)
        {
            return;
        }

        var (status, body) = r.Value;
        if (status == 401)
        {
            // The full check owns the 401 handling, including the refresh-and-retry path and the
            // session-expired sign-out.
            Check();
            return;
        }

        if (status == 200)
        {
            // Only an explicit true from the row counts as removed. A null or unparsable row is
            // ignored.
            if (Backend.RowSaysRemoved(body) == true)
            {
                DeviceRemoved();
            }
        }

    }

    public void Stop()
    {
        checkTimer?.Dispose();
        pollTimer?.Dispose();
    }

    // ---------- Pure rules (testable) ----------

    public static LicencePlan ParsePlan(string? p) => p switch
    {
        "free" => LicencePlan.Free,
        "premium" => LicencePlan.Premium,
        // Unknown defaults to beta.
        _ => LicencePlan.Beta,
    };

    /// <summary>Upper-case, keep letters and digits, accept an optional
    /// VM or CM prefix, and format as PREFIX-XXXX-XXXX-XXXX-XXXX.
    /// Null when the text is not a key.</summary>
    public static string? NormalizeKey(string raw)
    {
        var body = new string(
            raw.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        var prefix = "VM";

        // A prefix is stripped only from an 18-character body. A 16-character body gets "VM". A
        // body such as "CM" plus 14 characters fails the length check.
        if (body.Length == 18)
        {
            var p = KeyPrefixes.FirstOrDefault(body.StartsWith);
            if (p is not null)
            {
                prefix = p;
                body = body[2..];
            }
        }

        // The alphabet leaves out I, L, O, 0 and 1, so keys containing them are rejected.
        if (body.Length != 16 || !body.All(KeyAlphabet.Contains))
            return null;

        // For example, "vm abcd-efgh-jkmn-pqrs" becomes "VM-ABCD-EFGH-JKMN-PQRS".
        return prefix + "-" + string.Join(
            "-", Enumerable.Range(0, 4)
                .Select(i => body.Substring(i * 4, 4)));
    }

    /// <summary>
    /// The first two groups stay visible. "VM-ABCD-EFGH-JKMN-PQRS" becomes
    /// "VM-ABCD-••••-••••-••••".
    /// </summary>
    public static string MaskedKey(string key) =>
        string.Join("-", key.Split('-').Select(
            (x, i) => i < 2 ? x : "••••"));

    public static string FullText(int n) => n == 1
        ? "Ta licence AlbeZa est déjà utilisée sur un autre appareil. " +
          "Retire-le depuis ton compte sur moncompte.example, ou utilise un autre numéro de licence."
        : $"Cette licence est déjà utilisée sur {n} appareils. " +
          "Retires-en un depuis ton compte sur moncompte.example, ou utilise un autre numéro de licence.";

    // ---------- Pure rules ----------

    public static bool GraceAllows(DateTimeOffset? verifiedAt, DateTimeOffset now)
    {
        if (verifiedAt is not { } v) return false;
        var age = (now - v).TotalSeconds;
        // Accepts a cache stamped up to one day in the future, so a small clock drift does not
        // lock the user out. It also accepts anything younger than 30 days. For example, verified
        // 29.5 days ago is allowed, and 30 days ago is not. A null stamp is never allowed.
        return age > -86400 && age < GraceDays * 86400;
    }

    public static bool IsOlder(string a, string b)
    {
        // Parts that are not numbers count as 0, and missing parts count as 0. "1.2" equals
        // "1.2.0", and "1.2" is older than "1.10".
        int[] P(string v) => v.Split('.').Select(
            s => int.TryParse(s, out var n) ? n : 0).ToArray();
        var (pa, pb) = (P(a), P(b));
        for (var i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            var x = i < pa.Length ? pa[i] : 0;
            var y = i < pb.Length ? pb[i] : 0;
            if (x != y) return x < y;
        }
        return false;
    }

    public static string CleanEmail(string e) => e.Trim().ToLowerInvariant();

    public static bool LooksLikeEmail(string e)
    {
        var parts = e.Split('@');
        // This is a loose shape test only: exactly one "@", a non-empty local part, a dot in the
        // domain, and no spaces.
        return parts.Length == 2
            && parts[0].Length > 0
            && parts[1].Contains('.')
            && !e.Contains(' ');
    }

    /// <summary>
    /// The message shown for a sign-in issue; status fills in the
    /// generic one.
    /// </summary>
    public static string IssueText(LoginIssue i, int status = 0) => i switch
    {
        LoginIssue.BadEmail => "Entre une adresse email valide.",
        LoginIssue.EmptyPassword => "Entre ton mot de passe.",
        LoginIssue.BadCredentials =>
            "Email ou mot de passe incorrect.",
        LoginIssue.TooMany =>
            "Trop d'essais. Attends quelques minutes avant de réessayer.",
        LoginIssue.Offline =>
            "Pas de connexion à internet. Vérifie ton réseau puis réessaie.",
        LoginIssue.BadCode =>
            "Code incorrect ou expiré. Vérifie ton email ou demande un nouveau code.",
        LoginIssue.CodeSent =>
            "Nouveau code envoyé. Regarde aussi dans tes spams.",
        _ => $"La connexion n'a pas abouti (erreur {status}). Réessaie dans un instant.",
    };

    // ---------- Outcomes ----------

    private abstract record Outcome
    {
        public sealed record Answer(Backend.LicenceAnswer A) : Outcome;
        public sealed record SessionInvalid : Outcome;
        public sealed record Unreachable : Outcome;
    }
}
