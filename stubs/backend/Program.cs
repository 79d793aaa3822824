// Stand-in for the AlbeZa server, which can't be had here. Plain parts: sign-in (accounts from
// comptes.json, the e-mail code printed on the console), the licence (it always refuses and
// registers no device) and the language model (it runs none: it hands the text back). Working
// parts: the stats sync, and transcription handed on to pocketsphinx. State lives in memory.
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using AlbeZa.Core;

var app = WebApplication.Create(args);
var gate = new object();
var accounts = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "comptes.json")))!["comptes"]!.AsArray()
    .Select(a => new Compte(Guid.NewGuid().ToString(), (string)a!["email"]!, (string)a["password"]!, (string?)a["prenom"], (bool)a["confirme"]!))
    .ToDictionary(a => a.Email);
var byAccess = new Dictionary<string, Session>();
var byRefresh = new Dictionary<string, Session>();
var codes = new Dictionary<string, string>();
var days = new Dictionary<(string User, string App, string Device, string Day), JsonObject>();

IResult Error(string code, int status = 400) => Results.Json(new { error_code = code }, statusCode: status);
string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

// A new pair of tokens for this account, answered as a session body.
IResult Open(Compte a)
{
    var s = new Session(a, NewToken(), NewToken(), DateTimeOffset.UtcNow.AddSeconds(3600));
    lock (gate) { byAccess[s.Access] = s; byRefresh[s.Refresh] = s; }
    return Results.Json(new Backend.SessionBody
    {
        access_token = s.Access, refresh_token = s.Refresh, expires_in = 3600,
        user = new() { id = a.Id, email = a.Email, user_metadata = new() { prenom = a.FirstName } },
    });
}

void Close(Session s) { lock (gate) { byAccess.Remove(s.Access); byRefresh.Remove(s.Refresh); } }

// The session behind the Bearer token, when it is a live access token.
Session? Live(HttpRequest r)
{
    var h = r.Headers.Authorization.ToString();
    if (!h.StartsWith("Bearer ")) return null;
    lock (gate) return byAccess.TryGetValue(h[7..], out var s) && s.ExpiresAt > DateTimeOffset.UtcNow ? s : null;
}

// ---------- Sign-in ----------

app.MapPost("/auth/v1/token", (HttpRequest r, JsonObject body) =>
{
    if (r.Query["grant_type"] == "refresh_token")
    {
        Session? old;
        lock (gate) byRefresh.TryGetValue((string?)body["refresh_token"] ?? "", out old);
        if (old is null) return Error("refresh_token_not_found");
        Close(old);
        return Open(old.Account);
    }
    if (!accounts.TryGetValue((string?)body["email"] ?? "", out var a) || a.Password != (string?)body["password"])
        return Error("invalid_credentials");
    return a.Confirmed ? Open(a) : Error("email_not_confirmed");
});

app.MapPost("/auth/v1/resend", (JsonObject body) =>
{
    if (accounts.TryGetValue((string?)body["email"] ?? "", out var a) && !a.Confirmed)
    {
        var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("000000");
        lock (gate) codes[a.Email] = code;
        Console.WriteLine($"Code pour {a.Email} : {code}");
    }
    return Results.Json(new { });
});

app.MapPost("/auth/v1/verify", (JsonObject body) =>
{
    var email = (string?)body["email"] ?? "";
    lock (gate)
    {
        if (!codes.TryGetValue(email, out var code) || code != (string?)body["token"] || !accounts.TryGetValue(email, out var a))
            return Error("otp_expired", 403);
        codes.Remove(email);
        a.Confirmed = true;
        return Open(a);
    }
});

app.MapPost("/auth/v1/logout", (HttpRequest r) =>
{
    if (Live(r) is { } s) Close(s);
    return Results.NoContent();
});

// ---------- Licence: always refused ----------

app.MapPost("/rest/v1/rpc/verifier_licence_app", (HttpRequest r, JsonObject body) =>
    Live(r) is null ? Results.Unauthorized()
        : Results.Json(new { ok = false, raison = body["p_cle"] is null ? "pas_de_licence" : "cle_inconnue" }));

// Every signed-in caller gets an empty list, which the client's QuickCheck reads as a removed
// device.
app.MapGet("/rest/v1/macs", (HttpRequest r) => Live(r) is null ? Results.Unauthorized() : Results.Json(Array.Empty<object>()));

// ---------- Stats sync ----------

app.MapPost("/rest/v1/rpc/poser_stats_jour", (HttpRequest r, JsonObject body) =>
{
    if (Live(r) is not { } s) return Results.Unauthorized();
    var day = (string?)body["p_jour"];
    if (day is null || !Stats.IsKey(day))
        return Results.Json(new { ok = false, raison = "jour" });
    int? Count(string k, int max) => body[k] is JsonValue v && v.TryGetValue<int>(out var n) && n >= 0 && n <= max ? n : null;
    if (Count("p_mots", 200_000) is not { } words || Count("p_dictees", 20_000) is not { } count || Count("p_secondes", 86_400) is not { } seconds)
        return Results.Json(new { ok = false, raison = "quantite" });
    if (body["p_heures"] is not JsonObject hours || !hours.All(h =>
            int.TryParse(h.Key, NumberStyles.None, CultureInfo.InvariantCulture, out var hour) && hour <= 23
            && h.Value is JsonObject o && new[] { "m", "d", "s" }.All(k => o[k] is JsonValue v && v.TryGetValue<int>(out _))))
        return Results.Json(new { ok = false, raison = "heures" });
    var device = (string?)body["p_device_hash"] ?? "";
    lock (gate)
        days[(s.Account.Id, (string?)body["p_app"] ?? "", device, day)] = new JsonObject
        {
            ["jour"] = day, ["device_hash"] = device, ["mots"] = words, ["dictees"] = count,
            ["secondes"] = seconds, ["heures"] = hours.DeepClone(),
        };
    return Results.Json(new { ok = true });
});

app.MapPost("/rest/v1/rpc/lire_stats_autres", (HttpRequest r, JsonObject body) =>
{
    if (Live(r) is not { } s) return Results.Unauthorized();
    var (appName, device) = ((string?)body["p_app"] ?? "", (string?)body["p_device_hash"] ?? "");
    lock (gate)
        return Results.Json(new JsonArray([.. days.Where(d => d.Key.User == s.Account.Id && d.Key.App == appName && d.Key.Device != device)
            .OrderBy(d => d.Key.Day).Select(d => d.Value.DeepClone())]));
});

// ---------- Relay ----------

app.MapMethods("/" + RelayClient.Path, ["OPTIONS"], () => Results.NoContent());

app.MapPost("/" + RelayClient.Path, async (HttpRequest r) =>
{
    if (Live(r) is null) return Results.Json(new { erreur = "non_connecte" }, statusCode: 401);
    if (r.HasFormContentType) return await Transcribe(await r.ReadFormAsync());
    var body = await JsonSerializer.DeserializeAsync<RelayClient.TextBody>(r.Body);
    var text = body?.texte ?? "";
    if (body?.json == true)
    {
        // No model runs here: the minutes are the text's first words and lines.
        var minutes = new JsonObject
        {
            ["titre"] = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Take(6)),
            ["resume"] = new JsonArray([.. text.Split('\n').Where(l => l.Trim().Length > 0).Take(6).Select(l => JsonValue.Create(l.Trim()))]),
            ["decisions"] = new JsonArray(),
            ["actions"] = new JsonArray(),
        };
        return Results.Json(new { texte = minutes.ToJsonString() });
    }
    // A cleanup or a voice command gives back what its last <tag>…</tag> block holds.
    var blocks = Regex.Matches(text, @"<(\w+)>(.*?)</\1>", RegexOptions.Singleline);
    return Results.Json(new { texte = blocks.Count > 0 ? blocks[^1].Groups[2].Value.Trim() : text });
});

// Transcription by pocketsphinx_continuous, which recognises US English whatever "langue" says.
async Task<IResult> Transcribe(IFormCollection form)
{
    if (form.Files["fichier"] is not { } file) return Results.Json(new { erreur = "fichier" }, statusCode: 400);
    var path = Path.GetTempFileName();
    try
    {
        await using (var f = File.Create(path)) await file.CopyToAsync(f);
        var run = new ProcessStartInfo("pocketsphinx_continuous", ["-infile", path, "-logfn", "/dev/null"])
        { RedirectStandardOutput = true };
        using var p = Process.Start(run)!;
        var output = await p.StandardOutput.ReadToEndAsync();
        await p.WaitForExitAsync();
        if (p.ExitCode != 0) return Results.Json(new { erreur = "transcription" }, statusCode: 500);
        var text = string.Join(' ', output.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0));
        if (form["horodatage"] != "1") return Results.Json(new { texte = text });
        var seconds = double.TryParse(form["secondes"], CultureInfo.InvariantCulture, out var n) ? n : 0;
        // Timestamps come back as a single segment from 0 to the seconds the client sent, holding
        // the whole text. The end is 0 when that field is missing or unreadable.
        return Results.Json(new { texte = text, segments = new[] { new { debut = 0.0, fin = seconds, texte = text } } });
    }
    catch (System.ComponentModel.Win32Exception)
    {
        return Results.Json(new { erreur = "transcription" }, statusCode: 500);
    }
    finally { File.Delete(path); }
}

app.Run();

sealed record Compte(string Id, string Email, string Password, string? FirstName, bool Confirmed)
{
    public bool Confirmed { get; set; } = Confirmed;
}

sealed record Session(Compte Account, string Access, string Refresh, DateTimeOffset ExpiresAt);
