/*
 * Stands in for the relay server and builds shared fixtures for the tests. FakeHttp is an
 * HttpMessageHandler: it records each request, then replies through the supplied function. A null
 * reply throws HttpRequestException, so clients see an unreachable server. Fx builds a fixed
 * device, session JSON, a test tone, temp WAV files and folders, and RelayClient or Transcriber
 * instances wired to a FakeHttp. Its Until helper polls for the effects of calls that are not
 * awaited.
 */
using System.Net;
using AlbeZa.Core;

namespace AlbeZa.Core.Tests;

/// <summary>Answers requests as the server would; a null answer is an unreachable server.</summary>
sealed class FakeHttp(Func<string, string, (int Status, string Body)?> answer) : HttpMessageHandler
{
    /// <summary>
    /// Guarded by a lock in SendAsync and Count, because requests from fire-and-forget calls can
    /// arrive on several threads at once.
    /// </summary>
    public readonly List<(string Method, string Path, string? Token, string Body)> Seen = [];
    /// <summary>While set, answers wait for it.</summary>
    public Task? Hold;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
    {
        var body = r.Content is null ? "" : await r.Content.ReadAsStringAsync(ct);
        // The leading slash is removed, so answer functions and Count match on forms like
        // "auth/..."; the query string stays part of the path.
        var path = r.RequestUri!.PathAndQuery.TrimStart('/');
        lock (Seen) Seen.Add((r.Method.Method, path, r.Headers.Authorization?.Parameter, body));
        // The request is recorded before waiting, so a test can see that it was made while its
        // reply is still held back.
        if (Hold is { } hold) await hold;
        // A null reply becomes the same exception a network failure raises.
        var (status, reply) = answer(path, body) ?? throw new HttpRequestException("injoignable");
        return new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(reply) };
    }

    public HttpClient Client() => new(this);

    /// <summary>
    /// Prefix match, so a short path counts every request beneath it.
    /// </summary>
    public int Count(string path) { lock (Seen) return Seen.Count(s => s.Path.StartsWith(path)); }
}

static class Fx
{
    /// <summary>
    /// The 64-character hash has the length of a hex SHA-256 fingerprint.
    /// </summary>
    public static readonly FixedDevice Device = new(new string('a', 64), "PC", "Windows 11", "1.0.0");

    /// <summary>
    /// The refresh token is derived from the access token ("a1" gives "r-a1"); expires is in
    /// seconds.
    /// </summary>
    public static string Session(string token = "a1", string prenom = "Léa", double expires = 3600) =>
        System.Text.Json.JsonSerializer.Serialize(new { access_token = token, refresh_token = "r-" + token, expires_in = expires,
            user = new { id = "u1", email = "lea@ex.fr", user_metadata = new { prenom } } });

    /// <summary>A tone at 16 kHz, loud enough to be heard.</summary>
    public static float[] Tone(double seconds, float amplitude = 0.5f) =>
        Enumerable.Range(0, (int)(seconds * 16000)).Select(i => amplitude * MathF.Sin(i * 0.17f)).ToArray();

    public static string WavFile(float[] samples)
    {
        // A GUID name keeps parallel tests from colliding; the files are not deleted.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
        File.WriteAllBytes(path, Wav.Encode(samples));
        return path;
    }

    public static string TempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

    public static RelayClient Relay(FakeHttp http, Func<bool, Task<string>>? token = null) =>
        new(http.Client(), Device, token ?? (_ => Task.FromResult("tok")));

    public static Transcriber Transcriber(FakeHttp http, Prefs? prefs = null) =>
        new(Relay(http), () => prefs ?? new Prefs());

    /// <summary>Waits, two seconds at most, for what a fire-and-forget call does.</summary>
    public static async Task Until(Func<bool> done)
    {
        // 100 tries of 20 ms make about two seconds; the final Assert fails the test if the
        // condition is still false.
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(20);
        Assert.True(done());
    }
}
