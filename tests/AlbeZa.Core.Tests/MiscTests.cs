/*
 * Unit tests for assorted core pieces: preferences and how old preference files are read, hotkey
 * codes and labels, and app-kind detection. They also cover paste restore timing, names picked
 * from screen text, update notices and version comparison, and the relay diagnostics run against
 * FakeHttp. WAV encoding, decoding and level helpers are tested, as are audio-device choice and
 * the device fingerprint. Riff and Pcm build WAV bytes by hand, so Decode can be fed layouts
 * Encode never writes.
 */
using System.Security.Cryptography;
using System.Text;
using AlbeZa.Core;

namespace AlbeZa.Core.Tests;

public class MiscTests
{
    [Fact]
    public void Prefs_round_trip_and_read_old_files()
    {
        // The folder does not exist yet, so Save has to create it for the test to pass.
        var path = Path.Combine(Fx.TempDir(), "reglages", "prefs.json");
        new Prefs { CleanupLevel = "light", TranslateTo = "de", Snippets = [new() { Trigger = "sig", Text = "Léa" }], Styles = { ["Email"] = "casual" } }.Save(path);
        var back = Prefs.Load(path);
        Assert.Equal(("light", "de", "Léa", "casual"), (back.CleanupLevel, back.TranslateTo, back.Snippets[0].Text, back.Style(AppKind.Email)));
        // A saved file never carries the old Cleanup key.
        Assert.DoesNotContain("\"Cleanup\"", File.ReadAllText(path));
        // An old file maps Cleanup false to the level "none" and mouse button 4 to code 1004 (1000
        // + button), leaving MouseButtons empty.
        File.WriteAllText(path, "{\n  \"Cleanup\": false,\n  \"MouseButtons\": [4, 5]\n}");
        back = Prefs.Load(path);
        Assert.Equal(("none", false, 1004, 0), (back.CleanupLevel, back.Cleanup, back.SecondHotkeyVk, back.MouseButtons.Count));
        // When the new keys are present, they win over the old ones.
        File.WriteAllText(path, "{\n  \"Cleanup\": false,\n  \"CleanupLevel\": \"light\",\n  \"SecondHotkeyVk\": 45,\n  \"MouseButtons\": [4]\n}");
        back = Prefs.Load(path);
        Assert.Equal(("light", 45), (back.CleanupLevel, back.SecondHotkeyVk));
        // A JSON null and unreadable text both fall back to default preferences.
        File.WriteAllText(path, "null");
        Assert.Equal("medium", Prefs.Load(path).CleanupLevel);
        File.WriteAllText(path, "{oups");
        Assert.Equal("fr", Prefs.Load(path).Language);
    }

    [Fact]
    public void Prefs_styles_default_per_app_kind_and_language_names()
    {
        var prefs = new Prefs { Styles = { ["Other"] = "formal" } };
        // Messages gets "casual" without any entry; Email and Other both come out "formal" here.
        Assert.Equal(("casual", "formal", "formal"), (prefs.Style(AppKind.Messages), prefs.Style(AppKind.Email), prefs.Style(AppKind.Other)));
        Assert.Equal("normal", AppKind.Other.DefaultStyle());
        // A known code gives its French name, an unknown one comes back unchanged, and an empty
        // code reads as disabled.
        Assert.Equal(("Anglais", "pt", "Désactivée"), (Prefs.LanguageName("en"), Prefs.LanguageName("pt"), Prefs.LanguageName("")));
    }

    [Fact]
    public void Hotkeys_labels_codes_and_masks()
    {
        Assert.Equal(["Aucune", "Souris bouton 4 (latéral arrière)", "Souris bouton 7", "Inser", "Ctrl droit"],
            new[] { 0, 1004, 1007, Hotkeys.VkInsert, 999 }.Select(Hotkeys.Label));
        Assert.Same(Hotkeys.RightCtrl, Hotkeys.ByVk(12345));
        // Mouse codes run from 1001 to 1009; 1000 and 1010 are not mouse codes.
        Assert.Equal([false, true, true, false], new[] { 1000, 1001, 1009, 1010 }.Select(Hotkeys.IsMouse));
        var codes = Hotkeys.AllCodes().ToList();
        Assert.Equal(10, codes.Count);
        Assert.Equal([(1004, "Souris bouton 4 (latéral arrière)"), (1005, "Souris bouton 5 (latéral avant)"), (1003, "Clic molette")], codes[^3..]);
        // NeedsMask is true for right Alt and both Windows keys, false for right Shift and the
        // menu key.
        Assert.Equal([true, true, true, false, false], new[] { Hotkeys.VkRMenu, Hotkeys.VkLWin, Hotkeys.VkRWin, Hotkeys.VkRShift, Hotkeys.VkApps }.Select(vk => new HotkeyDef(vk, "", true).NeedsMask));
    }

    [Theory]
    [InlineData("WhatsApp.exe", null, AppKind.Messages)]
    [InlineData("OUTLOOK.EXE", null, AppKind.Email)]
    [InlineData("chrome", "Boîte de réception - Gmail", AppKind.Email)]
    [InlineData("msedge", "Slack | général", AppKind.Messages)]
    [InlineData("firefox", "Outlook — Microsoft Teams", AppKind.Email)]
    [InlineData("chrome", null, AppKind.Other)]
    [InlineData("notepad", "Gmail", AppKind.Other)]
    public void AppKinds_by_process_then_browser_title(string process, string? title, AppKind kind)
    {
        // The process name decides first; a window title is only looked at for browsers, so a
        // title in a plain editor changes nothing.
        Assert.Equal(kind, AppKinds.Of(process, title));
    }

    [Theory]
    [InlineData(null, 3.0)]
    [InlineData(0.2, 1.0)]
    [InlineData(1.25, 1.75)]
    [InlineData(2.8, 3.0)]
    public void PasteTiming_restores_after_the_last_read_between_bounds_and_once(double? readAt, double restoreAt)
    {
        var sent = new DateTime(2026, 6, 2, 12, 0, 0);
        var timing = new PasteTiming(sent);
        if (readAt is { } r) timing.Read(sent.AddSeconds(r));
        Assert.Equal(sent.AddSeconds(restoreAt), timing.RestoreAt);
        Assert.False(timing.Due(timing.RestoreAt.AddMilliseconds(-1)));
        Assert.True(timing.Due(timing.RestoreAt));
        Assert.False(timing.Due(timing.RestoreAt.AddSeconds(1)));
    }

    [Fact]
    public void ScreenNames_keeps_proper_nouns_by_count_and_joins_the_vocabulary()
    {
        var text = "Réunion avec AlbeZa et Marie demain.\nLe rapport C3PO de la NASA pour Marie\nBONJOUR à tous\nProjet: Lumen\nMardi Paris\nmochi MochiBot Marie";
        var names = ScreenNames.Names(text, ["MOCHIBOT"]);
        // The name seen three times comes first, the rest in order of appearance. Sentence
        // openers, the all-caps greeting and the weekday are left out, as are the words matching
        // the vocabulary entry apart from case.
        Assert.Equal(["Marie", "AlbeZa", "C3PO", "NASA", "Projet", "Lumen", "Paris"], names);
        // The relay is never called, so its null answer does not matter.
        var transcriber = new Transcriber(Fx.Relay(new FakeHttp((_, _) => null)), () => new Prefs { Vocabulary = "" }) { ScreenNames = names };
        // With an empty Vocabulary preference, the screen names alone form the vocabulary, joined
        // by ", ".
        Assert.Equal("Marie, AlbeZa, C3PO, NASA, Projet, Lumen, Paris", transcriber.Vocabulary);
    }

    [Theory]
    [InlineData("""{"version_min":" 1.6.2 ","nouveautes":[" A ",3,"","B","C","D"]}""", "1.6.2", "A|B|C")]
    [InlineData("""{"version_min":" ","nouveautes":[]}""", null, "")]
    [InlineData("""{"version_min":5,"nouveautes":"x"}""", null, "")]
    [InlineData("[1]", null, "")]
    [InlineData("{", null, "")]
    [InlineData(" ", null, "")]
    public void UpdateNotice_Parse_takes_what_the_file_holds(string json, string? min, string points)
    {
        var notice = UpdateNotice.Parse(json);
        Assert.Equal(min, notice.MinVersion);
        Assert.Equal(points == "" ? UpdateNotice.FallbackPoints : points.Split('|'), notice.Highlights);
    }

    [Fact]
    public void Versions_compare_by_number()
    {
        var notice = new UpdateNotice("1.6.10", []);
        // Mandatory when the current version is below the minimum and the latest one reaches it.
        // Parts compare as numbers, so 1.6.10 is above 1.6.9.
        Assert.Equal([true, false, false], new[] { ("1.6.2", "1.6.10"), ("1.6.10", "1.7"), ("1.6.2", "1.6.9") }.Select(v => notice.IsMandatory(v.Item1, v.Item2)));
        Assert.False(UpdateNotice.None.IsMandatory("0.1", "9"));
        // A "-beta" suffix is ignored, and missing parts count as zero.
        Assert.Equal([0, 0, -1, 1], new[] { ("1.6.2-beta", "1.6.2"), ("1.6", "1.6.0"), ("1.6.2", "1.6.10"), ("2", "1.9.9") }.Select(v => Math.Sign(UpdateNotice.Compare(v.Item1, v.Item2))));
        // A non-numeric part still makes "x.1" count as older than "0.2".
        Assert.Equal([true, false, false, true], new[] { ("1.2", "1.10"), ("1.2", "1.2.0"), ("1.10", "1.9"), ("x.1", "0.2") }.Select(v => Account.IsOlder(v.Item1, v.Item2)));
    }

    [Theory]
    [InlineData("refuse", true, "RÉSULTAT : tout est conforme")]
    [InlineData("accept", false, "ÉCHEC connexion email inconnu refusée · HTTP 200")]
    [InlineData("down", false, "ÉCHEC serveur joignable · injoignable")]
    public async Task RelayTest_passes_only_when_every_call_is_refused(string server, bool ok, string line)
    {
        // "down" makes every call unreachable, and login is accepted only in the "accept" case.
        // The relay path answers not-connected, and every other path answers 401.
        var http = new FakeHttp((path, _) => server == "down" ? null
            : path.StartsWith("auth/") ? (server == "accept" ? (200, Fx.Session()) : (400, """{"error_code":"invalid_credentials"}"""))
            : path == RelayClient.Path ? (401, """{"erreur":"non_connecte"}""") : (401, "{}"));
        var o = new StringWriter();
        Assert.Equal(ok, await Diagnostics.RelayTest(http.Client(), Fx.Device, o));
        Assert.Contains(line, o.ToString());
        // The log shows a placeholder in place of the device hash, never the hash itself.
        Assert.Contains("\"p_device_hash\":\"<empreinte>\"", o.ToString());
        Assert.DoesNotContain(Fx.Device.Hash, o.ToString());
    }

    [Theory]
    [InlineData("pas un wav", 403, "ÉCHEC : fichier illisible (Ce n'est pas un fichier WAV)")]
    [InlineData(0.2, 200, "ANNULÉE : audio trop court (moins de 0,35 s)")]
    [InlineData(1.0, 403, "ÉCHEC : Limite du jour atteinte")]
    public async Task SelfTest_says_why_it_failed(object recording, int status, string line)
    {
        // A string replaces the WAV with plain text; a number becomes a tone of that many seconds.
        var path = Fx.WavFile(recording is double s ? Fx.Tone(s) : []);
        if (recording is string text) File.WriteAllText(path, text);
        var http = new FakeHttp((_, _) => (status, status == 200 ? """{"texte":"ok"}""" : """{"erreur":"plafond_jour"}"""));
        var o = new StringWriter();
        Assert.False(await Diagnostics.SelfTest(path, new DictationPipeline(Fx.Transcriber(http)), o));
        // Only the last output line, which carries the verdict, is compared.
        Assert.Equal(line, o.ToString().Trim().Split('\n')[^1].TrimEnd());
    }

    static byte[] Riff(short format, short channels, int rate, short bits, byte[] data, int? declared = null, bool extraChunk = true)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // The RIFF size field is left at 0.
        w.Write("RIFF"u8); w.Write(0); w.Write("WAVE"u8);
        // An odd-sized LIST chunk (5 bytes plus one pad byte) tests chunk skipping before fmt.
        if (extraChunk) { w.Write("LIST"u8); w.Write(5); w.Write(new byte[6]); }
        w.Write("fmt "u8); w.Write(16); w.Write(format); w.Write(channels); w.Write(rate);
        w.Write(rate * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write(bits);
        // declared can claim more data bytes than are actually written.
        w.Write("data"u8); w.Write(declared ?? data.Length); w.Write(data);
        return ms.ToArray();
    }

    static byte[] Pcm(params short[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();

    [Fact]
    public void Wav_Encode_then_Decode_keeps_the_samples()
    {
        float[] samples = [0, 0.5f, -0.5f, 1, -1, 2];
        var wav = Wav.Encode(samples);
        // 6 samples at 2 bytes each: a 44-byte header for 12 data bytes, 56 bytes in all.
        Assert.Equal(Wav.Header(12), wav[..44]);
        Assert.Equal(56, wav.Length);
        var back = Wav.Decode(wav);
        // Samples beyond ±1 come back clamped.
        Assert.Equal(samples.Select(s => Math.Clamp(s, -1f, 1f)), back, (a, b) => Math.Abs(a - b) < 1e-4);
    }

    [Fact]
    public void Wav_Decode_mixes_stereo_resamples_8_kHz_and_refuses_what_it_cannot_read()
    {
        // Stereo pairs are averaged: (16384, −16384) → 0, (16384, 16384) → 0.5, (8192, 8192) →
        // 0.25. Resampling 8 kHz to 16 kHz inserts midpoints, such as 0.375 between 0.5 and 0.25.
        var mixed = Wav.Decode(Riff(1, 2, 8000, 16, Pcm(16384, -16384, 16384, 16384, 8192, 8192)));
        Assert.Equal([0, 0.25f, 0.5f, 0.375f, 0.25f, 0.25f], mixed);
        // A data size larger than the file reads only the samples present.
        Assert.Equal([0.5f, 0.25f], Wav.Decode(Riff(1, 1, 16000, 16, Pcm(16384, 8192, 4096), declared: 100, extraChunk: false)).Take(2));
        Assert.Equal(3, Wav.Decode(Riff(1, 1, 16000, 16, Pcm(1, 2, 3), declared: 100)).Length);
        foreach (var (bytes, message) in new[]
        {
            (Riff(3, 1, 16000, 32, new byte[8]), "WAV compressé non pris en charge (PCM seulement)"),
            (Riff(1, 1, 16000, 8, new byte[8]), "WAV 16 bits seulement"),
            (Encoding.ASCII.GetBytes(new string('x', 60)), "Ce n'est pas un fichier WAV"),
            (Riff(1, 1, 16000, 16, [], extraChunk: false)[..36].Concat(new byte[8]).ToArray(), "WAV sans données"),
        })
            Assert.Equal(message, Assert.Throws<InvalidDataException>(() => Wav.Decode(bytes)).Message);
    }

    [Fact]
    public void Wav_levels_gain_and_silence()
    {
        // Empty and all-zero buffers give 0, a steady 0.1 gives 0.6, full scale gives 1, and 0.001
        // gives 0.
        Assert.Equal([0f, 0f, 0.6f, 1f, 0f], new[] { Array.Empty<float>(), new float[10], Enumerable.Repeat(0.1f, 10).ToArray(), [1f, -1f], [0.001f] }
            .Select(b => MathF.Round(Wav.Level(b), 4)));
        // A second of silence before 0.05 s at 0.1 does not lower the peak level.
        Assert.Equal(0.6f, Wav.PeakLevel([.. new float[16000], .. Enumerable.Repeat(0.1f, 800)]), 4);
        // Quiet audio is scaled up: 0.05 → 0.6 (×12), 0.3 → 0.9 (×3).
        Assert.Equal([0.6f, -0.3f], Wav.Normalized([0.05f, -0.025f]));
        Assert.Equal([0.9f], Wav.Normalized([0.3f]), (a, b) => Math.Abs(a - b) < 1e-6);
        float[] loud = [0.6f], faint = [0.0004f];
        // Audio already loud, or too faint, comes back as the same array, unchanged.
        Assert.Same(loud, Wav.Normalized(loud));
        Assert.Same(faint, Wav.Normalized(faint));
        Assert.True(Wav.IsDigitalSilence(new float[5]));
        // Only exact zeros count as digital silence.
        Assert.False(Wav.IsDigitalSilence([0, 1e-9f]));
    }

    [Fact]
    public void AudioPick_prefers_the_built_in_mic_over_bluetooth()
    {
        // The built-in mic's name comes back only when the current device is Bluetooth; otherwise
        // the result is null.
        Assert.Equal((null, "intégré"), (AudioPick.AvoidBluetooth(false, "intégré"), AudioPick.AvoidBluetooth(true, "intégré")));
        Assert.Equal([true, true, false, false], new[] { "BTHENUM\\x", "SWD\\Bluetooth", "USB\\VID", null }.Select(AudioPick.IsBluetooth));
        // A null device id counts as built-in.
        Assert.Equal([true, false, false, true], new[] { "HDAUDIO\\x", "usb\\VID", "BTHENUM\\x", null }.Select(AudioPick.IsBuiltIn));
        // Samples are interleaved, so channel 1 holds 0.5 and −0.6 and is louder; a tie and a mono
        // buffer both give 0.
        Assert.Equal(1, AudioPick.LoudestChannel([0.1f, 0.5f, 0.1f, -0.6f], 2));
        Assert.Equal(0, AudioPick.LoudestChannel([0.5f, 0.5f], 2));
        Assert.Equal(0, AudioPick.LoudestChannel([0.1f, 0.5f], 1));
    }

    [Fact]
    public void Device_fingerprint_is_a_salted_sha256_in_lower_case_hex()
    {
        var hash = Device.Fingerprint("PC-de-Léa");
        Assert.Matches("^[0-9a-f]{64}$", hash);
        // SHA-256 of a fixed prefix plus the name, in lowercase hex; the plain hash of the name
        // alone differs.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("cleanmochi-v1:PC-de-Léa"))), hash);
        Assert.NotEqual(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("PC-de-Léa"))), hash);
    }
}
