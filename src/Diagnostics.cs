/*
 * Checks the connection to the AlbeZa server and tests dictation from a recorded file, writing a
 * readable report to a TextWriter. RelayTest builds the licence request and the text and audio
 * relay requests, all with a deliberately invalid token. It prints each request with the device
 * hash hidden and runs local checks on the hash and on key formatting. It then sends each request
 * once and expects the server to refuse it. SelfTest decodes a WAV file, runs it through the
 * dictation pipeline and prints the raw and cleaned text with the total time.
 */
using System.Diagnostics;
using System.IO;
using System.Text;

namespace AlbeZa.Core;

// Un rapport déchiffrable devant un bureau ou dans un appel.
public static class Diagnostics {
    // Chaque requête que AlbeZa envoie à son serveur, telle qu'elle part sur le réseau.
    public static async Task<bool> RelayTest(HttpClient http, IDeviceInfo device, TextWriter o) {
        bool ok = true;
        // Each check prints one line and is folded into ok, so a single failed check makes
        // RelayTest return false; "OK   " is padded to the five characters of "ÉCHEC" so the names
        // line up.
        void Result(string name, bool pass, string detail = "") {
            o.WriteLine((pass ? "OK   " : "ÉCHEC") + " " + name + (detail.Length > 0 ? " · " + detail : ""));
            ok &= pass;
        }
        // Replaces every occurrence of the device hash with a placeholder, so printed bodies never
        // show the real fingerprint.
        string Show(string s) => s.Replace(device.Hash, "<empreinte>");
        async Task<(int Status, string Body)> Send(HttpRequestMessage r) {
            using var resp = await http.SendAsync(r);
            int status = (int)resp.StatusCode;
            string body = await resp.Content.ReadAsStringAsync();
            return (status, body);
        }

        // The token provider always hands back the same invalid token, so no real sign-in is
        // involved.
        var relay = new RelayClient(http, device, _ => Task.FromResult<string?>("jeton-invalide-pour-test"));
        var lic = Backend.Licence("jeton-invalide-pour-test", false, device);
        o.WriteLine($"REQUÊTE licence : POST {lic.RequestUri}");
        o.WriteLine("  corps : " + Show(await lic.Content!.ReadAsStringAsync()));
        var txt = relay.TextRequest("jeton-invalide-pour-test", "Réponds OK.", "test", "rapide");
        o.WriteLine($"REQUÊTE relais texte : POST {txt.RequestUri}");
        o.WriteLine("  corps : " + Show(await txt.Content!.ReadAsStringAsync()));
        // new float[Wav.SampleRate] is one second of zero samples, enough to build a real
        // multipart body.
        var aud = relay.AudioRequest("jeton-invalide-pour-test", Wav.Encode(new float[Wav.SampleRate]), "albeza.wav", 1, "fr", "Mochi", false);
        // The multipart body is read as UTF-8 and split on CRLF; only the Content-Disposition
        // lines are kept, so the report lists field and file names without the audio bytes.
        var parts = Encoding.UTF8.GetString(await aud.Content!.ReadAsByteArrayAsync()).Split("\r\n")
            .Where(l => l.StartsWith("Content-Disposition")).Select(l => l.Replace("Content-Disposition: form-data; ", ""));
        o.WriteLine($"REQUÊTE relais audio : POST {aud.RequestUri} · {aud.Content.Headers.ContentType}");
        o.WriteLine("  champs : " + string.Join(" | ", parts));
        Result("empreinte de 64 caractères hexadécimaux", device.Hash.Length == 64 && device.Hash.All(Uri.IsHexDigit));
        // Spaces become dashes and letters are upper-cased; a key with only one group gives null;
        // masking keeps the first two groups and dots out the other three.
        Result("numéros de licence", Account.NormalizeKey("vm abcd efgh jkmn pqrs") == "VM-ABCD-EFGH-JKMN-PQRS"
            && Account.NormalizeKey("VM-ABCD") == null && Account.MaskedKey("VM-ABCD-EFGH-JKMN-PQRS") == "VM-ABCD-••••-••••-••••");
        // A single catch covers every send, so the first network failure skips the remaining sends
        // and is reported as one failed "server reachable" check.
        try {
            var anonymous = relay.TextRequest("jeton-invalide-pour-test", "Réponds OK.", "test", "rapide");
            // Removing the Authorization header turns the same text request into an anonymous one.
            anonymous.Headers.Authorization = null;
            (string name, HttpRequestMessage msg) = ("relais texte sans jeton", anonymous);
            (int st, string b) = await Send(msg);
            // Both the missing-token case and the invalid-token case must decode to
            // RelayFailure.NotConnected to pass.
            RelayException? ex = RelayClient.Decode(st, b).Error;
            Result($"{name} refusé", ex?.Failure == RelayFailure.NotConnected, $"HTTP {st} {Trim(b)}");
            (name, msg) = ("relais texte jeton invalide", txt);
            (st, b) = await Send(msg);
            ex = RelayClient.Decode(st, b).Error;
            Result($"{name} refusé", ex?.Failure == RelayFailure.NotConnected, $"HTTP {st} {Trim(b)}");
            (name, msg) = ("relais audio jeton invalide", aud);
            (st, b) = await Send(msg);
            ex = RelayClient.Decode(st, b).Error;
            Result($"{name} refusé", ex?.Failure == RelayFailure.NotConnected, $"HTTP {st} {Trim(b)}");
            (st, b) = await Send(lic);
            // The licence endpoint is judged on the raw status alone: only 401 passes.
            Result("licence jeton invalide refusée", st == 401, $"HTTP {st} {Trim(b)}");
            (st, b) = await Send(Backend.Login("test-inexistant@albeza.invalid", "mauvais-mot-de-passe"));
            // Login passes only with status 400 and the error code invalid_credentials in the
            // body.
            Result("connexion email inconnu refusée", st == 400 && Backend.ErrorCode(b) == "invalid_credentials", $"HTTP {st} {Trim(b)}");
        } catch (HttpRequestException e) {
            Result("serveur joignable", false, e.Message);
        }
        o.WriteLine(ok ? "RÉSULTAT : tout est conforme" : "RÉSULTAT : au moins un contrôle a échoué");
        return ok;

        // Bodies longer than 120 characters are cut to 120 and given an ellipsis, so one HTML
        // error page cannot flood the report.
        static string Trim(string s) => s.Length <= 120 ? s : s[..120] + "…";
    }

    public static async Task<bool> SelfTest(string wavPath, DictationPipeline pipeline, TextWriter o, AppKind kind = AppKind.Other, string? target = null) {
        float[] audio;
        // Only read, format and permission errors are reported as an unreadable file; any other
        // exception goes up to the caller.
        try { audio = Wav.Decode(File.ReadAllBytes(wavPath)); }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException) {
            o.WriteLine("ÉCHEC : fichier illisible (" + e.Message + ")"); return false;
        }
        // Duration is samples divided by Wav.SampleRate, so a buffer of twice SampleRate samples
        // prints 2.00 s.
        o.WriteLine($"AUDIO : {audio.Length / (double)Wav.SampleRate:0.00} s · niveau max {Wav.PeakLevel(audio):0.00}");
        // The stopwatch starts just before the pipeline and is read when the cleaned text is
        // printed, so the time covers the whole run.
        var sw = Stopwatch.StartNew();
        // The pipeline runs transcription then cleanup, so the test measures both.
        DictationResult r = await pipeline.Run(audio, kind, target);
        // SelfTest returns true only when the run was neither cancelled nor failed.
        if (r.Cancelled) { o.WriteLine("ANNULÉE : audio trop court (moins de 0,35 s)"); return false; }
        if (r.Error != null) { o.WriteLine("ÉCHEC : " + r.Error); return false; }
        o.WriteLine("MOTEUR : Relais AlbeZa (en ligne)");
        o.WriteLine("BRUT : " + r.Raw);
        o.WriteLine($"PROPRE ({sw.Elapsed.TotalSeconds:0.00} s en tout) : {r.Text}");
        if (r.Notice != null) o.WriteLine("AVIS : " + r.Notice);
        return true;
    }
}
