/*
 * Tests the dictation path with faked server answers: the checks that stop a recording before any
 * request, the cleanup step with its snippets, fallbacks and notices, and the request it sends. It
 * also drives the Streamer, which sends a long dictation in parts cut at pauses and joins their
 * texts. The Streamer is fed by a fake microphone whose sample count the test moves forward.
 * Command detection and the translation helpers of Transformer are checked too.
 */
using AlbeZa.Core;

namespace AlbeZa.Core.Tests;

public class DictationTests
{
    const string Raw = "je t'envoie le rapport demain matin sans faute";

    /// <summary>
    /// Every request, whatever its path, gets a 200 answer whose texte is the given string.
    /// </summary>
    static FakeHttp Answering(string texte) =>
        new((_, _) => (200, System.Text.Json.JsonSerializer.Serialize(new { texte })));

    /// <summary>
    /// 0.3 s of sound is dropped silently, cancelled with no error. Silence reports the microphone
    /// cut off, and a very quiet signal reports nothing heard. Whisper mode sends that quiet
    /// recording anyway, and Hear gives the raw answer without a cleaned text.
    /// </summary>
    [Theory]
    [InlineData(0.3, 0.5f, false, null)]
    [InlineData(1, 0f, false, "Micro coupé par Windows (Confidentialité › Microphone)")]
    [InlineData(1, 0.006f, false, "Rien entendu")]
    [InlineData(1, 0.006f, true, "")]
    public async Task Hear_stops_what_cannot_be_dictated_before_any_request(double seconds, float amplitude, bool whisper, string? error)
    {
        var http = Answering("chut");
        var r = await new DictationPipeline(Fx.Transcriber(http)).Hear(Fx.Tone(seconds, amplitude), whisper);
        Assert.Equal(error is null, r.Cancelled);
        if (error == "")
            Assert.Equal(("chut", null, 1), (r.Raw, r.Text, http.Seen.Count));
        else
            Assert.Equal((error, 0), (r.Error, http.Seen.Count));
    }

    /// <summary>
    /// A daily quota refusal keeps its server code as the reason. A 200 answer holding this fixed
    /// subtitle line counts as nothing heard.
    /// </summary>
    [Theory]
    [InlineData(403, """{"erreur":"plafond_jour"}""", "Limite du jour atteinte", "plafond_jour")]
    [InlineData(200, """{"texte":"Sous-titres réalisés par Amara.org"}""", "Rien entendu", "Rien entendu")]
    public async Task Run_reports_a_failed_transcription_with_its_reason(int status, string body, string error, string reason)
    {
        var r = await new DictationPipeline(Fx.Transcriber(new FakeHttp((_, _) => (status, body)))).Run(Fx.Tone(1));
        Assert.Equal((error, reason, null), (r.Error, r.Reason, r.Text));
    }

    /// <summary>
    /// The trigger matches regardless of case and the closing period. The snippet replaces the
    /// whole dictation with no request, even with a translation target.
    /// </summary>
    [Fact]
    public async Task A_dictation_that_is_a_trigger_becomes_its_snippet()
    {
        var http = Answering("?");
        var prefs = new Prefs { Snippets = [new Snippet { Trigger = "Ma signature", Text = "Léa Martin" }] };
        Assert.Equal(("Léa Martin", null), await Fx.Transcriber(http, prefs).PolishReporting("ma signature.", target: "en"));
        Assert.Empty(http.Seen);
    }

    /// <summary>
    /// A one-word dictation at medium level, or any dictation with cleanup set to none, comes back
    /// unchanged with no request.
    /// </summary>
    [Theory]
    [InlineData("oui", "medium")]
    [InlineData("bonjour à tous", "none")]
    public async Task Short_text_or_cleanup_off_skips_the_model(string raw, string level)
    {
        var http = Answering("?");
        Assert.Equal((raw, null), await Fx.Transcriber(http, new Prefs { CleanupLevel = level }).PolishReporting(raw));
        Assert.Empty(http.Seen);
    }

    /// <summary>
    /// A failed cleanup always pastes the raw dictation. Only a plain server error without
    /// translation gives no notice, and the 429 notice changes wording when a translation was
    /// asked.
    /// </summary>
    [Theory]
    [InlineData(403, """{"erreur":"plafond_jour"}""", "", "Limite du jour atteinte")]
    [InlineData(429, "{}", "", "Mochi est très demandé, texte brut collé")]
    [InlineData(429, "{}", "en", "Mochi est très demandé, texte non traduit collé")]
    [InlineData(500, "{}", "", null)]
    [InlineData(500, "{}", "en", "Traduction impossible, texte d'origine collé")]
    public async Task A_failed_cleanup_pastes_the_dictation_with_a_notice(int status, string body, string target, string? notice)
    {
        var transcriber = Fx.Transcriber(new FakeHttp((_, _) => (status, body)));
        Assert.Equal((Raw, notice), await transcriber.PolishReporting(Raw, target: target));
    }

    /// <summary>
    /// These answers are refused in favour of the dictation: one much shorter, one repeating it,
    /// one adding a time not dictated, and, with English asked, one still in French, which also
    /// gets the translation notice.
    /// </summary>
    [Theory]
    [InlineData("Ok.", "")]
    [InlineData(Raw + ", " + Raw, "")]
    [InlineData("Je t'envoie le rapport demain matin à 9 h sans faute.", "")]
    [InlineData("Je t'envoie le rapport demain matin, sans faute.", "en")]
    public async Task A_doubtful_answer_falls_back_on_the_dictation(string answer, string target)
    {
        var (text, notice) = await Fx.Transcriber(Answering(answer)).PolishReporting(Raw, target: target);
        Assert.Equal(Raw, text);
        Assert.Equal(target == "" ? null : "Traduction impossible, texte d'origine collé", notice);
    }

    /// <summary>
    /// The answer's dictee wrapper is removed. The request wraps the raw text the same way, picks
    /// the casual style for Messages, and lists the vocabulary before the screen names.
    /// </summary>
    [Fact]
    public async Task The_cleanup_request_carries_the_dictation_and_the_vocabulary()
    {
        var http = Answering("<dictee>Je t'envoie le rapport demain matin, sans faute.</dictee>");
        var transcriber = Fx.Transcriber(http, new Prefs { Vocabulary = "Mochi" });
        transcriber.ScreenNames = ["AlbeZa"];
        Assert.Equal(("Je t'envoie le rapport demain matin, sans faute.", null), await transcriber.PolishReporting(Raw, AppKind.Messages));
        var body = System.Text.Json.JsonDocument.Parse(http.Seen[0].Body).RootElement;
        Assert.Equal($"<dictee>\n{Raw}\n</dictee>", body.GetProperty("texte").GetString());
        Assert.Contains("Style décontracté", body.GetProperty("system").GetString());
        Assert.Contains(": Mochi, AlbeZa. N'ajoute", body.GetProperty("system").GetString());
    }

    /// <summary>
    /// "sig pro" is tried before "sig", and matching ignores case and the diaeresis in Sïg.
    /// "signal" is untouched because "sig" is not a whole word there, and the blank trigger is
    /// ignored.
    /// </summary>
    [Fact]
    public void ApplySnippets_replaces_whole_words_longest_first()
    {
        var prefs = new Prefs { Snippets = [new() { Trigger = "sig", Text = "S" }, new() { Trigger = "sig pro", Text = "SP" }, new() { Trigger = " ", Text = "X" }] };
        var transcriber = new Transcriber(Fx.Relay(Answering("")), () => prefs);
        Assert.Equal("SP et S, mais pas signal ni S.", transcriber.ApplySnippets("Sig pro et sig, mais pas signal ni Sïg."));
    }

    /// <summary>
    /// Only a command at the end is taken, with its comma and period dropped. A command that is the
    /// whole text leaves an empty string.
    /// </summary>
    [Theory]
    [InlineData("Envoie le message, appuie sur entrée.", "Envoie le message", true)]
    [InlineData("press the enter key", "", true)]
    [InlineData("appuie sur entrée puis attends", "appuie sur entrée puis attends", false)]
    public void StripEnterCommand_takes_only_a_closing_command(string raw, string text, bool enter)
    {
        Assert.Equal((text, enter), Transcriber.StripEnterCommand(raw));
    }

    /// <summary>
    /// The light level asks for minimal changes and drops the LISTES section. A translation target
    /// brings LISTES back, an unknown style falls back to the natural one, and the do-not-translate
    /// line goes away.
    /// </summary>
    [Fact]
    public void CleanupPrompt_light_level_and_translation_lines()
    {
        var light = Transcriber.CleanupPrompt("formal", "", "light");
        Assert.Contains("le moins possible", light);
        Assert.DoesNotContain("LISTES", light);
        Assert.EndsWith("Renvoie uniquement le texte final, sans guillemets ni commentaire.", light);
        var translated = Transcriber.CleanupPrompt("inconnu", "en", "light");
        Assert.Contains("puis tu la traduis en anglais", translated);
        Assert.Contains("LISTES", translated);
        Assert.Contains("Style naturel et propre", translated);
        Assert.Contains("- Renvoie UNIQUEMENT la traduction en anglais.", translated);
        Assert.DoesNotContain("ne traduis pas", translated);
    }

    /// <summary>
    /// Count16k is how many samples count as recorded so far; Pcm16k slices the fixed recording.
    /// </summary>
    sealed class Mic(float[] all) : IPcmSource
    {
        public int Count16k { get; set; }
        public float[] Pcm16k(int from, int to) => all[from..to];
    }

    /// <summary>6 s of speech, a 0.5 s pause, then 4 s more.</summary>
    static readonly float[] Speech = [.. Fx.Tone(6), .. new float[8000], .. Fx.Tone(4)];

    /// <summary>
    /// At 6 s no pause has been heard, so nothing is sent. With the whole recording, Tick sends the
    /// first part (over 5 s, answered after 100 ms) and Finish sends the 4 s tail. The tail's
    /// answer comes first, yet the texts join in recording order.
    /// </summary>
    [Fact]
    public async Task Streamer_sends_parts_at_pauses_and_joins_the_texts_in_order()
    {
        var streamer = new Streamer(async part =>
        {
            if (part.Length < 5 * Streamer.Rate) return "deux";
            await Task.Delay(100);
            return "un";
        });
        var mic = new Mic(Speech) { Count16k = 6 * Streamer.Rate };
        streamer.Start(mic, whisperMode: false);
        streamer.Tick();
        Assert.Equal(0, streamer.Parts);
        mic.Count16k = Speech.Length;
        streamer.Tick();
        Assert.Equal(1, streamer.Parts);
        Assert.Equal("un deux", await streamer.Finish(Speech));
    }

    /// <summary>Calls Then once, on the given thread, as that thread queues a task.</summary>
    sealed class TaskQueued : System.Diagnostics.Tracing.EventListener
    {
        /// <summary>
        /// Taken with Interlocked.Exchange, so Then runs at most once even if events arrive on
        /// several threads.
        /// </summary>
        public Action? Then;
        /// <summary>
        /// Managed id of the thread whose task scheduling triggers Then.
        /// </summary>
        public int Thread;

        protected override void OnEventSourceCreated(System.Diagnostics.Tracing.EventSource source)
        {
            if (source.Name == "System.Threading.Tasks.TplEventSource")
                EnableEvents(source, System.Diagnostics.Tracing.EventLevel.Informational, (System.Diagnostics.Tracing.EventKeywords)3);
        }

        protected override void OnEventWritten(System.Diagnostics.Tracing.EventWrittenEventArgs e)
        {
            if (e.EventName == "TaskScheduled" && Environment.CurrentManagedThreadId == Thread && Interlocked.Exchange(ref Then, null) is { } then) then();
        }
    }

    [Fact]
    public async Task Streamer_Finish_keeps_the_part_that_Tick_is_launching()
    {
        float[] recording = [.. Fx.Tone(6), .. new float[8000], .. Speech];
        var streamer = new Streamer(part => Task.FromResult((part.Length / Streamer.Rate).ToString()));
        var mic = new Mic(recording) { Count16k = 7 * Streamer.Rate };
        streamer.Start(mic, whisperMode: false);
        streamer.Tick();
        mic.Count16k = recording.Length;
        Task<string?>? finished = null;
        // Finish runs on its own thread and its task is kept, so the test can await it after both
        // threads end.
        var finish = new Thread(() => finished = streamer.Finish(recording));
        using var queued = new TaskQueued { Thread = Environment.CurrentManagedThreadId };
        // Finish comes from another thread while Tick is sending its second part.
        queued.Then = () => { finish.Start(); finish.Join(300); };
        streamer.Tick();
        finish.Join();
        Assert.Equal("6 6 4", await finished!);
    }

    /// <summary>
    /// 3 s of speech gives no part, and Finish returns null. Whisper mode sends no part. Cancel
    /// drops the running dictation, so Finish returns null again. Each Start begins anew on the
    /// same streamer.
    /// </summary>
    [Fact]
    public async Task Streamer_gives_null_for_a_short_dictation_whisper_mode_or_after_Cancel()
    {
        var streamer = new Streamer(_ => Task.FromResult("texte"));
        var mic = new Mic(Speech) { Count16k = 3 * Streamer.Rate };
        streamer.Start(mic, whisperMode: false);
        streamer.Tick();
        Assert.Null(await streamer.Finish(Speech[..mic.Count16k]));
        mic.Count16k = Speech.Length;
        streamer.Start(mic, whisperMode: true);
        streamer.Tick();
        Assert.Equal(0, streamer.Parts);
        streamer.Start(mic, whisperMode: false);
        streamer.Tick();
        streamer.Cancel();
        Assert.Equal(0, streamer.Parts);
        Assert.Null(await streamer.Finish(Speech));
    }

    /// <summary>
    /// Windows are 320 samples, and 25 silent ones give no cut even when forced. In paused, the
    /// tone fills 100 windows and the cut lands at window 100 + 14 − 7 = 107, sample 34240. From 3
    /// s no pause lies ahead. A 0.2 s dip counts as a pause only when forced, and then the cut
    /// falls within 9 windows after 1 s.
    /// </summary>
    [Fact]
    public void SplitPoint_cuts_in_a_pause_or_when_forced_at_the_quietest_window()
    {
        Assert.Null(Streamer.SplitPoint(new float[25 * 320], 0, force: true));
        var paused = Fx.Tone(2).Concat(new float[8000]).Concat(Fx.Tone(1)).ToArray();
        Assert.Equal((2 * 16000 / 320 + 14 - 7) * 320, Streamer.SplitPoint(paused, 0, force: false));
        Assert.Null(Streamer.SplitPoint(paused, 3 * 16000, force: false));
        var dipped = Fx.Tone(1).Concat(Fx.Tone(0.2, 0.2f)).Concat(Fx.Tone(1)).ToArray();
        Assert.Null(Streamer.SplitPoint(dipped, 0, force: false));
        Assert.InRange(Streamer.SplitPoint(dipped, 0, force: true)!.Value, 16000, 16000 + 9 * 320);
    }

    /// <summary>
    /// Commands addressed to Mochi or with filler words are recognised, unlike a noun, a misspelled
    /// verb or plain dictation. On copied text, an infinitive still translates and résumer needs
    /// stp. Explique, rends-le plus court and a 16-word instruction are refused there.
    /// </summary>
    [Theory]
    [InlineData("Traduis en anglais", false, true)]
    [InlineData("Mochi, tu peux résumer ce texte s'il te plaît", false, true)]
    [InlineData("ça reformule mieux", false, true)]
    [InlineData("Réponds-lui poliment", false, true)]
    [InlineData("fais plus court", false, true)]
    [InlineData("Résumé de la réunion", false, false)]
    [InlineData("Répond moi vite", false, false)]
    [InlineData("traduit de l'anglais", false, false)]
    [InlineData("bonjour à tous", false, false)]
    [InlineData("traduire en anglais", true, true)]
    [InlineData("résumer ce texte", true, false)]
    [InlineData("résumer ce texte stp", true, true)]
    [InlineData("explique", true, false)]
    [InlineData("rends-le plus court", true, false)]
    [InlineData("traduis un deux trois quatre cinq six sept huit neuf dix onze douze treize quatorze quinze", true, false)]
    public void LooksLikeCommand_reads_commands_apart_from_dictation(string spoken, bool onCopied, bool command)
    {
        Assert.Equal(command, Transformer.LooksLikeCommand(spoken, onCopied));
    }

    /// <summary>
    /// Without copied text, "traduis" plus 39 words (40 in all) is a command and 41 words is not,
    /// while "réponds-lui" allows at least 79.
    /// </summary>
    [Fact]
    public void Word_limits_and_translations()
    {
        var words = string.Join(' ', Enumerable.Repeat("mot", 39));
        Assert.True(Transformer.LooksLikeCommand("traduis " + words));
        Assert.False(Transformer.LooksLikeCommand("traduis " + words + " mot"));
        Assert.True(Transformer.LooksLikeCommand("réponds-lui " + words + " " + words));
        Assert.True(Transformer.IsTranslation("translate this please"));
        Assert.False(Transformer.IsTranslation("résume ce texte"));
    }

    /// <summary>
    /// Apply wraps the instruction and text in consigne and texte tags, asks for the strong model,
    /// and returns the answer trimmed.
    /// </summary>
    [Fact]
    public async Task Transformer_Apply_asks_the_strong_model_and_tidies()
    {
        var http = Answering(" Hello‑world ");
        Assert.Equal("Hello-world", await Transformer.Apply(Fx.Relay(http), "traduis", "Salut"));
        Assert.Contains("\"texte\":\"<consigne>traduis</consigne>\\n<texte>\\nSalut\\n</texte>\",\"modele\":\"fort\"", http.Seen[0].Body);
    }
}
