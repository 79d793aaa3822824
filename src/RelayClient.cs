/*
 * Sends text and audio requests to a relay over HTTP and turns each answer into a string or a
 * typed RelayException. Text, Transcribe and TranscribeTimed pick a timeout and hand Send a
 * builder that takes a bearer. Send gets the bearer from the token callback, builds and sends the
 * request, then passes the status and body to Decode. A not-connected answer on the first attempt
 * is retried once with a refreshed token, and a Refused failure invokes OnRefused before it is
 * thrown. Warm sends an OPTIONS request in the background at most once per 30 seconds.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace AlbeZa.Core;

/// Client for the relay endpoint (POST functions/v1/mochi-ia, multipart or JSON).
/// OPTIONS wakes a sleeping relay.
public sealed class RelayClient
{
    /// <summary>
    /// token(refresh) yields the bearer. refresh is true only on the single retry made
    /// after the relay answers that the user is not connected.
    /// </summary>
    public RelayClient(HttpClient http, IDeviceInfo device, Func<bool, Task<string>> token)
    {
        this.http = http; this.device = device; this.token = token;
        // The relative Path is resolved against Backend.BaseUrl by standard URI rules, so a base
        // without a trailing slash loses its last segment; init lets an object initializer replace
        // the result.
        Endpoint = new Uri(Backend.BaseUrl, Path);
        // MinValue puts the first Warm call past the 30-second window, so it always sends.
        warmedAt = DateTime.MinValue;
    }

    public Uri Endpoint { get; init; }
    /// <summary>
    /// Send invokes this only for RelayFailure.Refused, just before throwing that failure.
    /// </summary>
    public Action? OnRefused { get; init; }
    private readonly HttpClient http;
    private readonly IDeviceInfo device;
    private readonly Func<bool, Task<string>> token;
    public const string Path = "functions/v1/mochi-ia";
    private DateTime warmedAt;

    /// OPTIONS wakes a sleeping relay; fire-and-forget and a no-op when already warm.
    public void Warm()
    {
        // The window counts from the last attempt, not the last success, because the stamp is set
        // before the request runs.
        if ((DateTime.UtcNow - warmedAt).TotalSeconds <= 30)
        {
            return;
        }
        // Stamping on the calling thread, before the task starts, makes a second call right after
        // this one return early.
        warmedAt = DateTime.UtcNow;
        _ = Task.Run(async () =>
        {
            // Every exception, including a failing token callback and the 5-second timeout, is
            // swallowed, so Warm never reports errors.
            try
            {
                // The bearer is requested with refresh false and then discarded; the OPTIONS
                // request carries no Authorization header.
                await token(false);
                using var request = new HttpRequestMessage(HttpMethod.Options, Endpoint);
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                using var _ = await http.SendAsync(request, cts.Token);
            }
            catch (Exception)
            {
            }
        });
    }

    /// single-call text request
    public Task<string> Text(string system, string text, string model = "rapide",
        bool json = false, string? effort = null, TimeSpan? timeout = null)
    {
        var t = timeout ?? TimeSpan.FromSeconds(12);
        return Send(t, tok => TextRequest(tok, system, text, model, json, effort));
    }

    /// transcription
    public Task<string> Transcribe(byte[] wav, double durationSeconds, string language,
        string vocabulary, TimeSpan? timeout = null)
    {
        // Duration is rounded up with a floor of one second: 2.1 gives 3, and 0.2, 0 or a negative
        // value gives 1.
        var seconds = Math.Max(1, (int)Math.Ceiling(durationSeconds));
        var t = timeout ?? TimeSpan.FromSeconds(30);
        return Send(t, tok => AudioRequest(tok, wav, "albeza.wav", seconds, language,
            vocabulary));
    }

    /// Transcription with per-sentence start/end times. Parse failure degrades to one segment.
    public async Task<List<Segment>> TranscribeTimed(
        byte[] wav, double durationSeconds, string language, string vocabulary,
        TimeSpan? timeout = null)
    {
        var seconds = Math.Max(1, (int)Math.Ceiling(durationSeconds));
        var t = timeout ?? TimeSpan.FromSeconds(300);
        List<Segment>? segments = null;
        // The raw callback runs only on success, so segments is null only when ParseSegments
        // rejects the body; failures throw before reaching it.
        var text = await Send(t, tok => AudioRequest(tok, wav, "albeza.wav", seconds,
            language, vocabulary, timestamps: true), body => segments = ParseSegments(body));
        // The fallback spans from 0 to the unrounded duration. An empty or fully filtered
        // "segments" array yields an empty list, not this fallback.
        return segments ?? [new Segment(0, durationSeconds, text.Trim())];
    }

    /// "segments":[{"debut":…,"fin":…,"texte":…}]; null when the body is unusable, which
    /// the caller treats as one segment rather than an error
    public static List<Segment>? ParseSegments(string body)
    {
        // A root that is not an object makes TryGetProperty throw InvalidOperationException, as
        // does a non-number "debut" or "fin"; both return null.
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Entries missing a field, or whose "texte" is not a string, are dropped silently
            // instead of failing the whole parse.
            return doc.RootElement.TryGetProperty("segments", out var array)
                   && array.ValueKind == JsonValueKind.Array
                ? [.. array.EnumerateArray()
                    .Where(s => s.TryGetProperty("debut", out _)
                                && s.TryGetProperty("fin", out _)
                                && s.TryGetProperty("texte", out var w)
                                && w.ValueKind == JsonValueKind.String)
                    .Select(s => new Segment(s.GetProperty("debut").GetDouble(),
                                             s.GetProperty("fin").GetDouble(),
                                             s.GetProperty("texte").GetString()!.Trim()))]
                : null;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    // --- what to write (readable and testable without a socket) ---

    /// JSON body of a text request.
    public sealed record TextBody(string app, string device_hash, string system, string texte,
        string modele, bool? json, string? effort);

    public HttpRequestMessage TextRequest(string tok, string system, string text, string model,
        bool json = false, string? effort = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, Endpoint);
        request.Headers.Add("apikey", Backend.PublishableKey);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tok);

        // The json flag is sent as true or null, never false, so how an unset flag appears depends
        // on the Backend.Json options.
        var body = new TextBody("albeza", device.Hash, system, text, model, json ? true : null,
            effort);
        request.Content = new StringContent(
            JsonSerializer.Serialize(body, Backend.Json), System.Text.Encoding.UTF8);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        return request;
    }

    public HttpRequestMessage AudioRequest(string tok, byte[] audio, string filename, int seconds,
        string language, string vocabulary, bool timestamps = false, string? boundary = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, Endpoint);
        request.Headers.Add("apikey", Backend.PublishableKey);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tok);

        // Callers such as tests can pass a fixed boundary to get byte-for-byte repeatable bodies.
        boundary ??= $"mochi-{Guid.NewGuid().ToString().ToUpperInvariant()}";
        using var body = new MemoryStream();
        // Every part is written as UTF-8 bytes into one buffer; field values are inserted as
        // given, with no escaping.
        void Line(string s) { var b = System.Text.Encoding.UTF8.GetBytes(s); body.Write(b, 0, b.Length); }
        void Field(string name, string value) =>
            Line($"--{boundary}\r\nContent-Disposition: form-data; name=\"{name}\"\r\n\r\n{value}\r\n");

        Field("app", "albeza");
        Field("device_hash", device.Hash);
        // Invariant culture keeps the number free of culture-specific formatting.
        Field("secondes", seconds.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // An empty or null language or vocabulary omits the field entirely rather than sending an
        // empty value.
        if (!string.IsNullOrEmpty(language))
        {
            Field("langue", language);
        }

        if (!string.IsNullOrEmpty(vocabulary))
        {
            Field("vocabulaire", vocabulary);
        }

        if (timestamps)
        {
            Field("horodatage", "1");
        }

        // The audio part goes last and carries the WAV bytes raw, with no encoding.
        Line($"--{boundary}\r\nContent-Disposition: form-data; name=\"fichier\"; " +
             $"filename=\"{filename}\"\r\nContent-Type: audio/wav\r\n\r\n");
        body.Write(audio, 0, audio.Length);
        // The leading CRLF ends the file part; the trailing "--" closes the multipart body.
        Line($"\r\n--{boundary}--\r\n");

        // ToArray copies the buffer, so disposing the MemoryStream on return does not affect the
        // content.
        request.Content = new ByteArrayContent(body.ToArray());
        // Added without validation so the boundary parameter is kept exactly as written into the
        // body.
        request.Content.Headers.TryAddWithoutValidation(
            "Content-Type", $"multipart/form-data; boundary={boundary}");
        return request;
    }

    // --- what comes back ---

    /// Sends the request built from the bearer; retries once with a refreshed token when
    /// the relay answers that the user is not connected.
    private async Task<string> Send(TimeSpan timeout, Func<string, HttpRequestMessage> build,
        Action<string>? raw = null)
    {
        // There are at most two attempts; the second runs only after a first-attempt NotConnected.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // Attempt 1 passes refresh true. A null bearer fails as NotConnected without sending
            // anything.
            var tok = await token(attempt == 1)
                ?? throw new RelayException(RelayFailure.NotConnected, null, 0);
            // The request is rebuilt on each attempt, so the retry carries the refreshed bearer.
            using var request = build(tok);
            int status;
            string body;
            try
            {
                // One timeout covers both the send and the body read.
                using var cts = new CancellationTokenSource(timeout);
                using var response = await http.SendAsync(request, cts.Token);
                status = (int)response.StatusCode;
                body = await response.Content.ReadAsStringAsync(cts.Token);
            }
            catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
            {
                // Network errors and timeouts map to Offline with status 0 and are never retried.
                throw new RelayException(RelayFailure.Offline, null, 0);
            }

            var (text, error) = Decode(status, body);
            if (error is null)
            {
                raw?.Invoke(body);
                return text!;
            }

            if (error.Failure == RelayFailure.NotConnected && attempt == 0)
            {
                continue;
            }

            if (error.Failure == RelayFailure.Refused)
            {
                OnRefused?.Invoke();
            }

            throw error;
        }

        throw new RelayException(RelayFailure.NotConnected, null, 0);
    }

    /// Maps a status and body to the returned text or to the failure to report.
    public static (string? Text, RelayException? Error) Decode(int status, string body)
    {
        // Invalid JSON or a non-object root leaves obj null, so Str and Num return null.
        JsonElement? obj = null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                // Clone keeps the element usable after the document is disposed.
                obj = doc.RootElement.Clone();
            }
        }
        catch (JsonException)
        {
        }

        string? Str(string k) => obj?.TryGetProperty(k, out var e) == true
            && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
        // Only values that fit in an Int32 are read; other numbers count as absent.
        int? Num(string k) => obj?.TryGetProperty(k, out var e) == true
            && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var value) ? value : null;
        RelayException E(RelayFailure f, string? c = null) => new(f, c, status);

        if (status is >= 200 and < 300)
        {
            // A 2xx answer without a string "texte" is still a Service failure, carrying that
            // status.
            return Str("texte") is { } t ? (t, null) : (null, E(RelayFailure.Service));
        }

        // A missing code becomes "", so a bare 403 maps to NotConnected. "plafond_jour" maps to
        // DailyLimit, and any other code, such as "x", becomes Refused carrying "x". A 502 with
        // code "groq" and statut 429 maps to Busy.
        var code = Str("erreur") ?? "";
        RelayException error = status switch
        {
            401 => E(RelayFailure.NotConnected),
            403 => code switch
            {
                "plafond_jour" => E(RelayFailure.DailyLimit),
                "non_connecte" or "" => E(RelayFailure.NotConnected),
                _ => E(RelayFailure.Refused, code),
            },

            413 => E(RelayFailure.TooLong),
            429 => E(RelayFailure.Busy),
            502 when code == "groq" => Num("statut") switch
            {
                413 => E(RelayFailure.TooLong), 429 => E(RelayFailure.Busy),
                _ => E(RelayFailure.Service),
            },
            _ => E(RelayFailure.Service),
        };
        // Error results always carry the HTTP status, which Send rethrows unchanged.
        return (null, error);
    }
}
