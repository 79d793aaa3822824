/*
 * Tests for RelayClient, the client that sends audio for transcription and text prompts to a relay
 * service, run against a FakeHttp that answers each request from a lambda and records it in Seen.
 * The tests check the multipart and JSON bodies it builds, how Decode turns a status and body into
 * text or a RelayFailure, the single token-renewing retry after a 401, the handling of transport
 * failures and refusals, and that Warm sends just one OPTIONS request.
 */
using AlbeZa.Core;

namespace AlbeZa.Core.Tests;

public class RelayTests
{
    /// <summary>
    /// Returns the value of one multipart field: the text after the CRLF pair that follows its name
    /// header, up to the next CRLF. A field that is absent gives an empty string, because a failed
    /// Regex match has an empty group value.
    /// </summary>
    static string Field(string body, string name) =>
        System.Text.RegularExpressions.Regex.Match(body, $"name=\"{name}\"\r\n\r\n(.*?)\r\n").Groups[1].Value;

    [Fact]
    public async Task Transcribe_sends_the_multipart_fields_with_seconds_rounded_up()
    {
        var http = new FakeHttp((_, _) => (200, """{"texte":"bonjour"}"""));
        var relay = Fx.Relay(http);
        // 2.1 seconds is sent as "3", so partial seconds round up.
        Assert.Equal("bonjour", await relay.Transcribe(Wav.Encode(new float[100]), 2.1, "fr", "Mochi"));
        // This second call checks the edge cases: 0.2 seconds should become "1", and an empty
        // language should drop the langue field.
        await relay.Transcribe(Wav.Encode(new float[100]), 0.2, "", "");
        var (method, path, token, body) = http.Seen[0];
        Assert.Equal(("POST", RelayClient.Path, "tok"), (method, path, token));
        Assert.Equal(("albeza", Fx.Device.Hash, "3", "fr", "Mochi"),
            (Field(body, "app"), Field(body, "device_hash"), Field(body, "secondes"), Field(body, "langue"), Field(body, "vocabulaire")));
        Assert.Contains("name=\"fichier\"; filename=\"albeza.wav\"\r\nContent-Type: audio/wav", body);
        Assert.DoesNotContain("horodatage", body);
        Assert.Equal("1", Field(http.Seen[1].Body, "secondes"));
        Assert.DoesNotContain("langue", http.Seen[1].Body);
    }

    [Fact]
    public async Task Text_sends_its_json_body()
    {
        var http = new FakeHttp((_, _) => (200, """{"texte":"ok"}"""));
        var relay = Fx.Relay(http);
        await relay.Text("consigne", "é", "fort", json: true, effort: "low");
        await relay.Text("consigne", "é");
        // Field order is fixed, so the whole body is compared as one string.
        Assert.Equal($$"""{"app":"albeza","device_hash":"{{Fx.Device.Hash}}","system":"consigne","texte":"é","modele":"fort","json":true,"effort":"low"}""", http.Seen[0].Body);
        // Without a model argument the body ends with the default "rapide", and json and effort
        // are left out.
        Assert.EndsWith("\"modele\":\"rapide\"}", http.Seen[1].Body);
        // Both request builders are expected to carry the publishable key in an apikey header.
        Assert.Equal([Backend.PublishableKey], relay.TextRequest("tok", "s", "t", "rapide").Headers.GetValues("apikey"));
        Assert.Equal([Backend.PublishableKey], relay.AudioRequest("tok", [], "a.wav", 1, "", "").Headers.GetValues("apikey"));
    }

    [Fact]
    public async Task TranscribeTimed_reads_segments_or_makes_one_of_an_unusable_body()
    {
        // The middle segment has no "fin" and is dropped. The others are kept with trimmed text.
        var answer = """{"texte":"a b","segments":[{"debut":0,"fin":1.5,"texte":" a "},{"debut":1.5,"texte":"x"},{"debut":1.5,"fin":3,"texte":"b"}]}""";
        var relay = Fx.Relay(new FakeHttp((_, _) => (200, answer)));
        Assert.Equal([new Segment(0, 1.5, "a"), new Segment(1.5, 3, "b")], await relay.TranscribeTimed([], 3, "fr", ""));
        // A segment whose "debut" is text makes the segment list unusable. The whole trimmed texte
        // then becomes one segment from 0 up to the duration passed in (2.5).
        answer = """{"texte":" a b ","segments":[{"debut":"zéro","fin":1,"texte":"a"}]}""";
        Assert.Equal([new Segment(0, 2.5, "a b")], await relay.TranscribeTimed([], 2.5, "fr", ""));
    }

    /// <summary>
    /// The 502 cases with erreur "groq" map on the inner statut (413 to TooLong, 429 to Busy). A
    /// 200 with no texte counts as Service. Error.Status keeps the outer HTTP status each time.
    /// </summary>
    [Theory]
    [InlineData(200, "{}", RelayFailure.Service)]
    [InlineData(401, "{}", RelayFailure.NotConnected)]
    [InlineData(403, "", RelayFailure.NotConnected)]
    [InlineData(403, """{"erreur":"plafond_jour"}""", RelayFailure.DailyLimit)]
    [InlineData(403, """{"erreur":"beta_terminee"}""", RelayFailure.Refused)]
    [InlineData(413, "{}", RelayFailure.TooLong)]
    [InlineData(429, "{}", RelayFailure.Busy)]
    [InlineData(502, """{"erreur":"groq","statut":413}""", RelayFailure.TooLong)]
    [InlineData(502, """{"erreur":"groq","statut":429}""", RelayFailure.Busy)]
    [InlineData(502, """{"erreur":"groq","statut":500}""", RelayFailure.Service)]
    [InlineData(503, "{}", RelayFailure.Service)]
    public void Decode_maps_each_answer_to_its_failure(int status, string body, RelayFailure failure)
    {
        var (text, error) = RelayClient.Decode(status, body);
        Assert.Null(text);
        Assert.Equal((failure, status), (error!.Failure, error.Status));
    }

    [Fact]
    public void Decode_reads_the_text_and_words_a_refusal()
    {
        Assert.Equal(("salut", null), RelayClient.Decode(200, """{"texte":"salut"}"""));
        Assert.Equal("Cette version a pris fin", RelayClient.Decode(403, """{"erreur":"beta_terminee"}""").Error!.Message);
        Assert.Equal("Le service n'a pas répondu (503)", RelayClient.Decode(503, "").Error!.Message);
    }

    [Fact]
    public async Task NotConnected_is_retried_once_with_a_renewed_token()
    {
        var asks = new List<bool>();
        // Only the first request fails with 401, because at that point the token provider has been
        // asked once.
        var http = new FakeHttp((_, _) => asks.Count == 1 ? (401, "{}") : (200, """{"texte":"ok"}"""));
        var relay = Fx.Relay(http, renew => { asks.Add(renew); return Task.FromResult(renew ? "t2" : "t1"); });
        Assert.Equal("ok", await relay.Text("s", "t"));
        // The provider is called first with renew false and then with renew true, and each token
        // is used by exactly one request.
        Assert.Equal([false, true], asks);
        Assert.Equal(["t1", "t2"], http.Seen.Select(s => s.Token));

        http = new FakeHttp((_, _) => (401, "{}"));
        var e = await Assert.ThrowsAsync<RelayException>(() => Fx.Relay(http).Text("s", "t"));
        // A 401 that keeps coming back is given up after two requests, one retry only.
        Assert.Equal((RelayFailure.NotConnected, 2), (e.Failure, http.Seen.Count));
    }

    [Fact]
    public async Task A_transport_failure_is_Offline_and_a_refusal_calls_OnRefused()
    {
        // A null from the handler stands for a transport failure. It becomes Offline with status
        // 0.
        var e = await Assert.ThrowsAsync<RelayException>(() => Fx.Relay(new FakeHttp((_, _) => null)).Text("s", "t"));
        Assert.Equal((RelayFailure.Offline, 0), (e.Failure, e.Status));

        var refused = 0;
        // The refusal "mac_inconnu" should call OnRefused once and give its own message.
        var relay = new RelayClient(new FakeHttp((_, _) => (403, """{"erreur":"mac_inconnu"}""")).Client(), Fx.Device, _ => Task.FromResult("tok"))
        { OnRefused = () => refused++ };
        e = await Assert.ThrowsAsync<RelayException>(() => relay.Text("s", "t"));
        Assert.Equal((RelayFailure.Refused, "Ce PC n'est plus rattaché à ton compte", 1), (e.Failure, e.Message, refused));
    }

    [Fact]
    public async Task Warm_sends_one_OPTIONS_within_30_seconds()
    {
        var http = new FakeHttp((_, _) => (204, ""));
        var relay = Fx.Relay(http);
        relay.Warm();
        relay.Warm();
        // Warm runs in the background, so the test waits for the request. It then pauses 100 ms so
        // that any second request would show up before the count is checked.
        await Fx.Until(() => http.Count(RelayClient.Path) == 1);
        await Task.Delay(100);
        Assert.Equal(("OPTIONS", 1), (http.Seen[0].Method, http.Seen.Count));
    }
}
