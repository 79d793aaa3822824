using System.Net;
using AlbeZa.Core;

namespace AlbeZa.Core.Tests;

/// <summary>Answers requests as the server would; a null answer is an unreachable server.</summary>
sealed class FakeHttp(Func<string, string, (int Status, string Body)?> answer) : HttpMessageHandler
{
    public readonly List<(string Method, string Path, string? Token, string Body)> Seen = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
    {
        var body = r.Content is null ? "" : await r.Content.ReadAsStringAsync(ct);
        var path = r.RequestUri!.PathAndQuery.TrimStart('/');
        lock (Seen) Seen.Add((r.Method.Method, path, r.Headers.Authorization?.Parameter, body));
        var (status, reply) = answer(path, body) ?? throw new HttpRequestException("injoignable");
        return new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(reply) };
    }

    public HttpClient Client() => new(this);
}

static class Fx
{
    public static readonly FixedDevice Device = new(new string('a', 64), "PC", "Windows 11", "1.0.0");

    public static string Session(string token = "a1", string prenom = "Léa", double expires = 3600) =>
        System.Text.Json.JsonSerializer.Serialize(new { access_token = token, refresh_token = "r-" + token, expires_in = expires,
            user = new { id = "u1", email = "lea@ex.fr", user_metadata = new { prenom } } });

    /// <summary>A tone at 16 kHz, loud enough to be heard.</summary>
    public static float[] Tone(double seconds, float amplitude = 0.5f) =>
        Enumerable.Range(0, (int)(seconds * 16000)).Select(i => amplitude * MathF.Sin(i * 0.17f)).ToArray();

    public static string WavFile(float[] samples)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
        File.WriteAllBytes(path, Wav.Encode(samples));
        return path;
    }

    public static RelayClient Relay(FakeHttp http, Func<bool, Task<string>>? token = null) =>
        new(http.Client(), Device, token ?? (_ => Task.FromResult("tok")));

    public static Transcriber Transcriber(FakeHttp http, Prefs? prefs = null) =>
        new(Relay(http), () => prefs ?? new Prefs());
}
