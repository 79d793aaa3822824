/*
 * Tests MeetingProcessor, which turns a microphone track and a system-audio track into meeting
 * minutes, together with LiveChunker and LiveReuse. Transcription and summarizing are passed in as
 * delegates, so each test scripts the answers. One delegate gets WAV bytes, seconds and language;
 * another gets a system prompt and a text; a third is awaited as a pause; a last one receives
 * progress labels. The tone's amplitude tells the tracks apart: 0.5 for the mic, 0.3 for system
 * audio, and fakes compare the decoded peak with 0.4.
 */
using AlbeZa.Core;

namespace AlbeZa.Core.Tests;

public class MeetingTests
{
    /// <summary>
    /// Minutes JSON with the keys titre, resume, decisions and actions (qui/quoi), which
    /// ApplySummary reads into Title, Summary, Decisions and Actions.
    /// </summary>
    const string Minutes = """{"titre":"Point budget","resume":["On garde le budget."],"decisions":["Budget gardé"],"actions":[{"qui":"Toi","quoi":"envoyer le devis"}]}""";

    [Fact]
    public async Task Process_turns_two_tracks_into_done_minutes()
    {
        var mic = Fx.WavFile(Fx.Tone(2));
        var system = Fx.WavFile(Fx.Tone(2, 0.3f));
        var asked = new List<string>();
        // The fake transcriber gives the louder (mic) track its own sentence, so the transcript
        // shows which speaker each row belongs to.
        var m = await MeetingProcessor.Process(new Meeting(), mic, system, "fr",
            (wav, seconds, lang) => Task.FromResult(new List<Segment> { new(0.5, seconds, Wav.Decode(wav).Max() > 0.4f ? "j'envoie le devis demain" : "on garde le budget") }),
            (sys, text) => { asked.Add(text); return Task.FromResult(Minutes); },
            _ => Task.CompletedTask, _ => { });
        Assert.Equal("done", m.Status);
        Assert.Equal("Point budget", m.Title);
        Assert.Equal(["On garde le budget."], m.Summary);
        Assert.Equal(["Budget gardé"], m.Decisions);
        Assert.Equal(("Toi", "envoyer le devis"), (m.Actions[0].Who, m.Actions[0].What));
        Assert.Equal(2, m.Lines.Count);
        // Rows read "[mm:ss] Who : text", with system audio as Participants and the mic as Toi.
        // Both start at 0.5 s, so both show [00:00]. A short transcript needs a single summary
        // call.
        Assert.Equal("[00:00] Participants : on garde le budget\n[00:00] Toi : j'envoie le devis demain", Assert.Single(asked));
    }

    [Fact]
    public async Task Merge_is_retried_after_a_service_failure()
    {
        // Two 10000-character rows are too long for one block, so they are summarized as parts and
        // then merged.
        var rows = new[] { new string('a', 10000), new string('b', 10000) };
        var merges = 0;
        var result = await MeetingProcessor.Summarize(rows, _ => { }, (sys, text) =>
        {
            // Part prompts get an empty object; only the merge call fails.
            if (sys != MeetingProcessor.MergePrompt) return Task.FromResult("{}");
            if (merges++ == 0) throw new RelayException(RelayFailure.Service, "", 503);
            return Task.FromResult(Minutes);
        }, _ => Task.CompletedTask);
        Assert.Equal(Minutes, result);
        // The merge fails once with a 503 Service failure and succeeds on its second try.
        Assert.Equal(2, merges);
    }

    /// <summary>
    /// One segment spanning the whole piece that was sent.
    /// </summary>
    static Task<List<Segment>> Heard(string text, double seconds) => Task.FromResult(new List<Segment> { new(0, seconds, text) });

    [Fact]
    public async Task Process_summarizes_in_parts_then_merges()
    {
        var mic = Fx.WavFile(Fx.Tone(2));
        var system = Fx.WavFile(Fx.Tone(2, 0.3f));
        var (prompts, texts, progress) = (new List<string>(), new List<string>(), new List<string?>());
        var pauses = 0;
        // 1500 repeated words per track make the transcript long enough to be cut into two parts.
        var m = await MeetingProcessor.Process(new Meeting { Note = "Salle B" }, mic, system, "fr",
            (wav, s, _) => Heard(string.Join(' ', Enumerable.Repeat(Wav.Decode(wav).Max() > 0.4f ? "alpha" : "beta", 1500)), s),
            (sys, text) => { prompts.Add(sys); texts.Add(text); return Task.FromResult(sys == MeetingProcessor.MergePrompt ? Minutes : """{"titre":"p"}"""); },
            _ => { pauses++; return Task.CompletedTask; }, progress.Add);
        // Each part is sent with PartPrompt(i, n), then one MergePrompt combines them.
        Assert.Equal([MeetingProcessor.PartPrompt(1, 2), MeetingProcessor.PartPrompt(2, 2), MeetingProcessor.MergePrompt], prompts);
        Assert.StartsWith("[00:00] Participants : beta", texts[0]);
        // The merge text puts each part's answer under a "Partie i sur n :" heading, separated by
        // a blank line.
        Assert.Equal("Partie 1 sur 2 :\n{\"titre\":\"p\"}\n\nPartie 2 sur 2 :\n{\"titre\":\"p\"}", texts[2]);
        Assert.Equal(["partie 1 sur 2", "partie 2 sur 2", "mise en commun"], progress);
        // Two pauses for the three summary calls.
        Assert.Equal(2, pauses);
        // A note set before processing survives when the minutes succeed.
        Assert.Equal(("done", "Point budget", "Salle B"), (m.Status, m.Title, m.Note));
        // The part prompt ends with a JSON template for the answer.
        Assert.Contains("Réponds uniquement en JSON, court :\n{\"titre\": ", prompts[0]);
        Assert.EndsWith("\"}]}", prompts[0]);
    }

    [Fact]
    public async Task A_block_too_long_for_the_relay_is_split_in_two()
    {
        var texts = new List<string>();
        var result = await MeetingProcessor.Summarize(["l1", "l2"], _ => { }, (sys, text) =>
        {
            texts.Add(text);
            // The first call sends both rows as one block and is refused as TooLong (413). The
            // block is then halved, each half is summarized, and the halves are merged.
            if (texts.Count == 1) throw new RelayException(RelayFailure.TooLong, "", 413);
            return Task.FromResult(sys == MeetingProcessor.MergePrompt ? Minutes : "{}");
        }, _ => Task.CompletedTask);
        Assert.Equal(Minutes, result);
        // Rows in a block are joined with a newline.
        Assert.Equal(["l1\nl2", "l1", "l2"], texts[..3]);
    }

    [Theory]
    [InlineData(0.5f, "limite", "Transcription faite, mais la limite du jour est atteinte : le résumé sera rédigé si tu réessaies demain.")]
    [InlineData(0.5f, "pas du json", "Transcription faite, mais le résumé n'a pas pu être rédigé. Réessaie.")]
    [InlineData(0.003f, "", "Rien entendu pendant la réunion.")]
    public async Task Process_leaves_a_note_when_the_minutes_fail(float amplitude, string answer, string note)
    {
        // The system track path does not exist, so only the mic track yields text. A failure
        // replaces the earlier note with an explanation and sets the status to failed. An
        // amplitude of 0.003 is treated as nothing heard.
        var m = await MeetingProcessor.Process(new Meeting { Note = "Interrompue avant la fin." }, Fx.WavFile(Fx.Tone(2, amplitude)), "absente.wav", "fr",
            (_, s, _) => Heard("bonjour à tous", s),
            (_, _) => answer == "limite" ? throw new RelayException(RelayFailure.DailyLimit, "", 403) : Task.FromResult(answer),
            _ => Task.CompletedTask, _ => { });
        Assert.Equal(("failed", note), (m.Status, m.Note));
    }

    [Fact]
    public void Pieces_and_Blocks_cut_without_splitting_a_row()
    {
        // Pieces cuts a duration into 600 s pieces: 1250 gives 600, 600 and a 50 s tail, while a
        // 0.3 s tail after 1200 is dropped.
        Assert.Equal([(0, 600), (600, 600), (1200, 50)], MeetingProcessor.Pieces(1250));
        Assert.Equal([(0, 600), (600, 600)], MeetingProcessor.Pieces(1200.3));
        var rows = new[] { "aaaa", "bbbb", new string('x', 40), "c" };
        // Rows are never split: a row larger than the budget gets a block of its own, and the next
        // row starts a new block.
        Assert.Equal([["aaaa", "bbbb"], [rows[2]], ["c"]], MeetingProcessor.Blocks(rows, budget: 4));
    }

    [Fact]
    public void WithoutEcho_drops_mic_lines_that_repeat_the_other_track()
    {
        // Mic lines that repeat a Participants line close in time are dropped: 12 s repeats 10 s
        // apart from case and punctuation, and 41 s falls inside the 40 s line. "oui" at 14 s
        // stays. The rest come back sorted by time.
        var lines = MeetingProcessor.WithoutEcho([
            new() { T = 100, Who = "Toi", Text = "moi je préfère jeudi" },
            new() { T = 12, Who = "Toi", Text = "On se retrouve demain, à dix heures." },
            new() { T = 10, Who = "Participants", Text = "on se retrouve demain à dix heures" },
            new() { T = 14, Who = "Toi", Text = "oui" },
            new() { T = 40, Who = "Participants", Text = "rendez-vous à dix heures" },
            new() { T = 41, Who = "Toi", Text = "Dix heures !" },
        ]);
        Assert.Equal([10.0, 14, 40, 100], lines.Select(l => l.T));
    }

    [Fact]
    public void ApplySummary_keeps_what_it_can_read()
    {
        var m = new Meeting();
        // The non-string summary item, the non-array decisions and the non-object action are
        // skipped. The action without qui gets an empty Who, and "Toi envoies" is rewritten as "Tu
        // envoies".
        Assert.True(MeetingProcessor.ApplySummary(m, """{"titre":"T","resume":["Toi envoies le devis",3],"decisions":"x","actions":[{"qui":"Toi","quoi":"appeler"},"y",{"quoi":"relire"}]}"""));
        Assert.Equal(("T", 0), (m.Title, m.Decisions.Count));
        Assert.Equal(["Tu envoies le devis"], m.Summary);
        Assert.Equal([("Toi", "appeler"), ("", "relire")], m.Actions.Select(a => (a.Who, a.What)));
        // Anything but a readable JSON object returns false.
        Assert.False(MeetingProcessor.ApplySummary(m, "[1]"));
        Assert.False(MeetingProcessor.ApplySummary(m, "pas du json"));
    }

    [Fact]
    public void LiveChunker_cuts_at_30_s_and_at_a_pause_after_20_s()
    {
        var chunker = new LiveChunker(0.1f);
        // 31 s starting at 5 s: a slice is cut at 30 s and the extra second waits for more audio.
        var cut = Assert.Single(chunker.Append(Fx.Tone(31), 5));
        Assert.Equal(("30 s", 5.0, 30.0, false), (cut.Reason, cut.Start, cut.Seconds, cut.Silent));
        // 4800 zero samples are 0.3 s of quiet after 20 s of tone. The slice starts with the held
        // second at 35 s and lasts 1 + 20 + 0.3 = 21.3 s, cut as a pause.
        cut = Assert.Single(chunker.Append([.. Fx.Tone(20), .. new float[4800]], 36));
        Assert.Equal(("pause", 35.0), (cut.Reason, cut.Start));
        Assert.Equal(21.3, cut.Seconds, 3);
    }

    [Fact]
    public void LiveChunker_closes_a_slice_on_a_gap_and_drops_one_under_2_s()
    {
        var chunker = new LiveChunker(0.1f);
        Assert.Empty(chunker.Append(Fx.Tone(5, 0.001f), 0));
        // Audio at 10 s leaves a gap after 0–5 s, which closes that slice as "trou". The slice is
        // marked Silent, since its tone stays below the 0.1 level.
        var cut = Assert.Single(chunker.Append(Fx.Tone(1), 10));
        Assert.Equal(("trou", 0.0, 5.0, true), (cut.Reason, cut.Start, cut.Seconds, cut.Silent));
        // The gap to 20 s closes the 1 s slice from 10 s, which is dropped as shorter than 2 s.
        Assert.Empty(chunker.Append(Fx.Tone(1), 20));
        Assert.Empty(chunker.Append(Fx.Tone(2), 21));
        // 20–21 s and 21–23 s are contiguous; the gap to 40 s closes them as one 3 s slice.
        cut = Assert.Single(chunker.Append(Fx.Tone(1), 40));
        Assert.Equal((20.0, 3.0), (cut.Start, cut.Seconds));
    }

    [Fact]
    public void LiveReuse_reads_only_the_gaps_worth_reading()
    {
        Span[] covered = [new(15, 30), new(10, 20), new(30.5, 90), new(150, 200)];
        // Overlapping covered spans merge to 10–30, 30.5–90 and, outside the range, 150–200. The
        // 0.5 s hole at 30–30.5 is left out, leaving 0–10 and 90–100.
        Assert.Equal([new Span(0, 10), new Span(90, 100)], LiveReuse.Gaps(0, 100, covered));
        Assert.Equal([new Span(0, 10), new Span(90, 100)], LiveReuse.Plan(0, 100, covered));
        // Plan returns null when covered audio is only 0.5 s, when the range is empty, and when
        // thirteen small spans leave many gaps.
        Assert.Null(LiveReuse.Plan(0, 100, [new(40, 40.5)]));
        Assert.Null(LiveReuse.Plan(5, 5, covered));
        Assert.Null(LiveReuse.Plan(0, 100, Enumerable.Range(0, 13).Select(i => new Span(i * 7 + 2, i * 7 + 3))));
    }

    [Fact]
    public async Task Track_reuses_a_live_record_and_reads_only_the_rest()
    {
        var live = new LiveTrackRecord();
        // Live transcription already covers 0–1.5 s with one line.
        live.Covered.Add(new Span(0, 1.5));
        live.Lines.Add(new Segment(0.2, 1.4, "déjà lu"));
        var asked = new List<double>();
        var all = await MeetingProcessor.Track(Fx.WavFile(Fx.Tone(3)), "fr", (_, s, _) =>
        {
            asked.Add(s);
            return Task.FromResult(new List<Segment> { new(0.5, s, "suite"), new(1, s, "Merci d'avoir regardé !") });
        }, live);
        // Only the uncovered 1.5 s is sent, in one call.
        Assert.Equal([1.5], asked);
        // New times are shifted by the gap start: 0.5 → 2, end 1.5 → 3. The stock closing phrase
        // returned by the transcriber is dropped.
        Assert.Equal([new Segment(0.2, 1.4, "déjà lu"), new Segment(2, 3, "suite")], all);
    }
}
