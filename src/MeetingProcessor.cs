using System.Text.Json;

namespace AlbeZa.Core;

// Turns finished meetings into minutes. It holds no state of its own and talks only through the
// callbacks it is given:
//   transcribe: wav bytes, seconds, preferred language, then the segments heard in that piece
//   ask:        a request with these instructions and this text, then its raw answer
//   pause:      waits the given delay between requests
//   progress:   what it is working on now
public static class MeetingProcessor
{
    // Length of one piece sent to the transcriber, in seconds.
    public const int PieceSeconds = 600;

    // Estimated tokens one block of rows may hold before the rows are split into parts.
    public const int TokenBudget = 4500;

    // Instructions for minutes written in one request, and for merging partial summaries.
    public const string FinalPrompt = "Tu rédiges le compte rendu d'une réunion à partir de sa transcription. « Toi » est l'utilisateur, « Participants » les autres personnes.\n"
        + "Écris en français, clairement, sans jargon ni formule creuse. N'invente rien qui ne soit pas dans la transcription.\n"
        + "Parle à l'utilisateur à la 2e personne (« tu prépares », jamais « Toi prépare »). Si un prénom désigne un participant, utilise ce prénom.\n"
        + "La transcription peut contenir des erreurs de reconnaissance : corrige-les seulement si le contexte est évident.\n"
        + "Réponds uniquement en JSON avec ces clés :\n"
        + "{\"titre\": \"titre court et précis (6 mots max)\",\n"
        + " \"resume\": [\"3 à 6 phrases courtes, l'essentiel dans l'ordre d'importance\"],\n"
        + " \"decisions\": [\"décisions prises, vide si aucune\"],\n"
        + " \"actions\": [{\"qui\": \"Toi, ou le prénom du participant s'il est cité, sinon Participants\", \"quoi\": \"action concrète, avec l'échéance si elle est dite\"}]}";

    public const string MergePrompt = "Tu reçois, dans l'ordre, les résumés partiels (JSON) d'une même réunion découpée en plusieurs parties.\n"
        + "« Toi » est l'utilisateur, « Participants » les autres personnes. Fusionne-les en un seul compte rendu, en français :\n"
        + "sans doublon, l'essentiel d'abord, rien qui ne soit pas dans les résumés partiels.\n"
        + "Parle à l'utilisateur à la 2e personne (« tu prépares », jamais « Toi prépare »). Si un prénom désigne un participant, utilise ce prénom.\n"
        + "Réponds uniquement en JSON avec ces clés :\n"
        + "{\"titre\": \"titre court et précis de toute la réunion (6 mots max)\",\n"
        + " \"resume\": [\"3 à 6 phrases courtes, l'essentiel dans l'ordre d'importance\"],\n"
        + " \"decisions\": [\"toutes les décisions prises, vide si aucune\"],\n"
        + " \"actions\": [{\"qui\": \"Toi, ou le prénom du participant s'il est cité, sinon Participants\", \"quoi\": \"action concrète, avec l'échéance si elle est dite\"}]}";

    // Pause between requests.
    public static readonly TimeSpan Minute = TimeSpan.FromSeconds(61);

    public delegate Task<string> Ask(string system, string text);
    public delegate Task Pause(TimeSpan delay);
    public delegate Task<List<Segment>> TranscribePiece(byte[] wav, double seconds, string language);

    // Pieces in seconds from the start; the last one is shorter when the length does not divide
    // evenly, and a remainder under half a second is dropped.
    public static List<(double Start, double Seconds)> Pieces(double total, int pieceSeconds = PieceSeconds)
    {
        var pieces = new List<(double Start, double Seconds)>();
        for (double start = 0; start < total; start += pieceSeconds)
        {
            // The last piece may be shorter. A total of 1250 s gives (0, 600), (600, 600) and
            // (1200, 50); for 1200.3 s, the 0.3 s left over is dropped.
            var seconds = Math.Min(pieceSeconds, total - start);
            if (seconds >= 0.5) pieces.Add((start, seconds));
        }
        return pieces;
    }

    // The loudspeakers can reach the microphone: a mic line that mostly repeats what the other
    // track heard around the same moment is that echo, and is dropped.
    public static List<MeetingLine> WithoutEcho(IEnumerable<MeetingLine> input)
    {
        // Lines are sorted by time so the next mic line found through mine is the next one in
        // time.
        var lines = input.OrderBy(l => l.T).ToList();
        // Indexes into lines of the user's own lines, in time order.
        var mine = Enumerable.Range(0, lines.Count).Where(i => lines[i].Who == "Toi").ToList();

        // Single words for short lines, otherwise pairs of adjacent words.
        string[] Words(string text) => Transcriber.Normalize(text).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        HashSet<string> Keys(string[] w, bool pairs) =>
            pairs ? Enumerable.Range(0, Math.Max(0, w.Length - 1)).Select(i => w[i] + " " + w[i + 1]).ToHashSet() : w.ToHashSet();

        var drop = new HashSet<int>();
        for (var n = 0; n < mine.Count; n++)
        {
            var i = mine[n];
            var start = lines[i].T;
            // A mic line's window runs to the next mic line, but never more than 45 s past its own
            // start. With mic lines at 10 s and 70 s, the first window ends at 55 s.
            var end = Math.Min(n + 1 < mine.Count ? lines[mine[n + 1]].T : start + 45, start + 45);
            // Other-track lines up to 5 s either side of the window count as heard, so a slight
            // timing offset between the two tracks still matches.
            var heard = string.Join(" ", lines.Where(l => l.Who != "Toi" && l.T > start - 5 && l.T < end + 5).Select(l => l.Text));
            if (heard.Length == 0) continue;
            var w = Words(lines[i].Text);
            // A line with fewer than 3 words has no pairs worth matching, so its single words are
            // compared with the single words heard instead. Pairs keep longer lines from matching
            // on common words alone.
            var pairs = w.Length >= 3;
            var k = Keys(w, pairs);
            if (k.Count == 0) continue;
            var h = Keys(Words(heard), pairs);
            // A line is dropped as echo when more than half of its keys appear in what was heard.
            // For example, 3 of 5 word pairs found gives 0.6, so the line is dropped.
            if ((double)k.Count(h.Contains) / k.Count > 0.5) drop.Add(i);
        }
        return lines.Where((_, i) => !drop.Contains(i)).ToList();
    }

    /// <summary>
    /// Assumes about 3.5 characters per token, rounded up. A 100-character row counts as 29 tokens.
    /// </summary>
    public static int EstimatedTokens(string text) => (int)Math.Ceiling(text.Length / 3.5);

    // Rows grouped into blocks that each fit the budget, a row never split in two.
    public static List<List<string>> Blocks(IReadOnlyList<string> rows, int budget = TokenBudget)
    {
        var blocks = new List<List<string>>();
        var current = new List<string>();
        var tokens = 0;
        foreach (var row in rows)
        {
            var n = EstimatedTokens(row + "\n");
            // A row larger than the whole budget still gets a block of its own, because a
            // non-empty block is closed before it and an empty one always takes it.
            if (current.Count > 0 && tokens + n > budget)
            {
                blocks.Add(current);
                current = new List<string>();
                tokens = 0;
            }
            current.Add(row);
            tokens += n;
        }
        if (current.Count > 0) blocks.Add(current);
        return blocks;
    }

    public static string PartPrompt(int i, int n) =>
        $"Tu lis la partie {i} sur {n} de la transcription d'une réunion. « Toi » est l'utilisateur, « Participants » les autres personnes.\n"
        + "Relève seulement ce qui compte dans cette partie, en français, sans rien inventer. Les autres parties seront résumées à part.\n"
        + "La transcription peut contenir des erreurs de reconnaissance : corrige-les seulement si le contexte est évident.\n"
        + "Réponds uniquement en JSON, court :\n"
        + "{\"titre\": \"sujet de cette partie (6 mots max)\",\n"
        + " \"resume\": [\"2 à 4 phrases courtes\"],\n"
        + " \"decisions\": [\"décisions prises dans cette partie, vide si aucune\"],\n"
        + " \"actions\": [{\"qui\": \"Toi, ou le prénom du participant s'il est cité, sinon Participants\", \"quoi\": \"action concrète, avec l'échéance si elle est dite\"}]}";

    // The rows summarised in one request, or in parts merged at the end when they do not fit.
    public static async Task<string> Summarize(IReadOnlyList<string> rows, Action<string> progress, Ask ask, Pause pause)
    {
        return await InParts(Blocks(rows), progress, ask, pause, false);
    }

    static async Task<string> InParts(List<List<string>> first, Action<string> progress, Ask ask, Pause pause, bool waitFirst)
    {
        var queue = first;
        var partials = new List<string>();
        bool wait = waitFirst;
        int retries = 0;
        while (queue.Count > 0)
        {
            // Total is recomputed each turn because splitting a block adds entries to the queue.
            var total = partials.Count + queue.Count;
            progress(PartLabel(partials.Count + 1, total));
            // Only the very first request goes out without a pause. Every later one, retries
            // included, waits Minute.
            if (wait) await pause(Minute);
            wait = true;
            var block = queue[0];
            string answer;
            try
            {
                // A single block gets the final prompt and its answer is returned as is, with no
                // merge step.
                answer = await ask(total == 1 ? FinalPrompt : PartPrompt(partials.Count + 1, total), string.Join("\n", block));
                if (total == 1) return answer;
                partials.Add(answer);
                queue.RemoveAt(0);
                retries = 0;
            }
            catch (RelayException e) when (e.Failure == RelayFailure.TooLong && block.Count > 1)
            {
                var half = block.Count / 2;
                queue.RemoveAt(0);
                queue.Insert(0, block.Skip(half).ToList());
                queue.Insert(0, block.Take(half).ToList());
            }
            catch (RelayException e) when (e.Failure == RelayFailure.Busy && retries < 3) { retries++; }
        }
        progress("mise en commun");
        var merged = string.Join("\n\n", partials.Select((p, i) => $"Partie {i + 1} sur {partials.Count} :\n{p}"));
        retries = 0;
        while (true)
        {
            // The merge always follows at least two part requests, so it always pauses first.
            await pause(Minute);
            try { return await ask(MergePrompt, merged); }
            catch (RelayException e) when ((e.Failure == RelayFailure.Busy || e.Failure == RelayFailure.Service) && retries < 3) { retries++; }
        }
    }

    /// <summary>
    /// Null when there is only one part, so a single request shows no part label.
    /// </summary>
    public static string PartLabel(int i, int n) => n <= 1 ? null : $"partie {i} sur {n}";

    // One track of a meeting to segments, read one piece at a time. A piece that is digital
    // silence or peaks under 0.02 is not sent. A failed call skips its piece. live carries what
    // was already transcribed during the meeting: its lines are kept and only the stretches it
    // does not cover are read.
    public static async Task<List<Segment>> Track(string path, string language, TranscribePiece transcribe, LiveTrackRecord live = null)
    {
        var all = new List<Segment>();
        // A missing or unreadable track yields no segments rather than failing the meeting.
        if (!File.Exists(path)) return all;
        float[] samples;
        try { samples = Wav.Decode(File.ReadAllBytes(path)); }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException) { return all; }
        // Samples are taken as one channel at 16000 per second. The same rate converts seconds to
        // sample indexes below.
        var total = samples.Length / (double)Wav.SampleRate;
        var gaps = live == null ? null : LiveReuse.Plan(0, total, live.Covered);
        var pieces = gaps == null
            ? Pieces(total)
            : gaps.SelectMany(g => Pieces(g.Seconds).Select(p => (g.Start + p.Start, p.Seconds))).ToList();
        // Live lines are added only when a plan exists. When Plan gives null, the whole track is
        // read again, and adding them too would duplicate every stretch.
        if (gaps != null) all.AddRange(live.Lines);
        foreach (var (start, seconds) in pieces)
        {
            var slice = samples.AsSpan((int)(start * Wav.SampleRate), (int)(seconds * Wav.SampleRate)).ToArray();
            // Silent or very quiet pieces are skipped, which also saves a request.
            if (Wav.IsDigitalSilence(slice) || Wav.PeakLevel(slice) < 0.02f) continue;
            try
            {
                var segments = await transcribe(Wav.Encode(slice), seconds, language);
                // Segment times come back relative to the piece and are shifted to the recording's
                // clock.
                all.AddRange(segments.Where(s => s.Text.Length > 0 && !Transcriber.OnlyHallucinations(s.Text)).Select(s => s with { Start = s.Start + start, End = s.End + start }));
            }
            catch (RelayException) { /* a piece that fails loses its stretch, not the meeting */ }
            catch (NothingHeardException) { }
        }
        return all.OrderBy(s => s.Start).ToList();
    }

    // Notes a failed run leaves behind; a new run clears them.
    public static readonly string[] FailureNotes = ["Interrompue avant la fin.", "Rien entendu pendant la réunion.", "Transcription faite, mais"];

    public static async Task<Meeting> Process(
        Meeting m, string micPath, string systemPath, string language,
        TranscribePiece transcribe, Ask ask, Pause pause, Action<string> progress, LiveRecord live = null)
    {
        // Only notes left by a failed run are cleared; any other note stays.
        if (m.Note != null && FailureNotes.Any(m.Note.StartsWith)) m.Note = null;
        var mine = await Track(micPath, language, transcribe, live?.Mine);
        var theirs = (await Track(systemPath, language, transcribe, live?.Theirs)).Select(s => new MeetingLine { T = s.Start, Who = "Participants", Text = s.Text });
        m.Lines = WithoutEcho(theirs.Concat(mine.Select(s => new MeetingLine { T = s.Start, Who = "Toi", Text = s.Text })));
        // ??= keeps a note already present rather than overwriting it.
        if (m.Lines.Count == 0) { m.Status = "failed"; m.Note ??= "Rien entendu pendant la réunion."; return m; }
        // Rows are stamped mm:ss from the line's start. Past 99 minutes the minutes simply take
        // more digits.
        var rows = m.Lines.Select(l => $"[{(int)l.T / 60:00}:{(int)l.T % 60:00}] {l.Who} : {l.Text}").ToList();
        string raw;
        try { raw = await Summarize(rows, progress, ask, pause); }
        catch (RelayException e) when (e.Failure == RelayFailure.DailyLimit)
        {
            m.Status = "failed";
            m.Note = "Transcription faite, mais la limite du jour est atteinte : le résumé sera rédigé si tu réessaies demain.";
            return m;
        }
        catch (RelayException) { m.Status = "failed"; m.Note = "Transcription faite, mais le résumé n'a pas pu être rédigé. Réessaie."; return m; }
        if (!ApplySummary(m, raw)) { m.Status = "failed"; m.Note = "Transcription faite, mais le résumé n'a pas pu être rédigé. Réessaie."; return m; }
        m.Status = "done";
        return m;
    }

    // Fills the minutes from the raw JSON answer; false when it is not a JSON object.
    public static bool ApplySummary(Meeting m, string raw)
    {
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var o = doc.RootElement;
            if (o.ValueKind != JsonValueKind.Object) return false;
            // Non-string entries are skipped, and a leading "Toi " is turned into the second
            // person.
            static List<string> Strings(JsonElement o, string k) => o.TryGetProperty(k, out var a) && a.ValueKind == JsonValueKind.Array ? a.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => ToSecondPerson(x.GetString())).ToList() : [];
            m.Title = o.TryGetProperty("titre", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : "";
            m.Summary = Strings(o, "resume");
            m.Decisions = Strings(o, "decisions");
            m.Actions = o.TryGetProperty("actions", out var ac) && ac.ValueKind == JsonValueKind.Array
                ? ac.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object).Select(x => new MeetingAction { Who = x.TryGetProperty("qui", out var e) ? e.GetString() ?? "" : "", What = x.TryGetProperty("quoi", out var q) ? q.GetString() ?? "" : "" }).ToList() : [];
            return true;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { return false; }
    }
    /// <summary>
    /// Only a sentence starting with "Toi" followed by a space is changed; "Toi" elsewhere in the
    /// sentence is left as is.
    /// </summary>
    internal static string ToSecondPerson(string s) => s.StartsWith("Toi ") ? "Tu " + s.Substring(4) : s;
}

// A stretch of a recording, in seconds from its start.
public readonly record struct Span(double Start, double End)
{
    /// <summary>
    /// Redeclared with init so that with-expressions can change Start or End.
    /// </summary>
    public double Start { get; init; } = Start;
    public double End { get; init; } = End;
    /// <summary>
    /// Never negative, even when End precedes Start.
    /// </summary>
    public double Seconds => Math.Max(0, End - Start);
}

// One track's share of what was already transcribed during the meeting: the stretches covered,
// with the segments read from them.
public sealed class LiveTrackRecord
{
    public List<Span> Covered { get; } = new();
    public List<Segment> Lines { get; } = new();
}

public sealed class LiveRecord
{
    public LiveTrackRecord Mine { get; } = new();
    public LiveTrackRecord Theirs { get; } = new();
}

// Which stretches of a recording still need reading, given the stretches already covered (in
// any order, possibly overlapping). A gap under MinGap is not read. Plan gives null when less
// than MinGap is covered or there are more than MaxPieces gaps, so the whole recording is read
// instead.
public static class LiveReuse
{
    public const double MinGap = 1;
    public const int MaxPieces = 12;

    public static List<Span> Gaps(double from, double to, IEnumerable<Span> covered)
    {
        var gaps = new List<Span>();
        var at = from;
        foreach (var span in covered.OrderBy(c => c.Start))
        {
            if (span.End <= at) continue;
            // A covered span may start past to, so the gap is clipped at to.
            if (span.Start > at) gaps.Add(new Span(at, Math.Min(span.Start, to)));
            at = Math.Max(at, span.End);
            if (at >= to) break;
        }
        if (at < to) gaps.Add(new Span(at, to));
        // Gaps shorter than MinGap are dropped, so their stretches are never read.
        return gaps.Where(s => s.Seconds >= MinGap).ToList();
    }

    public static List<Span> Plan(double from, double to, IEnumerable<Span> covered)
    {
        if (to <= from) return null;
        var gaps = Gaps(from, to, covered);
        // Covered time is the range minus the gaps. For 0 to 100 s with 99.5 s of gaps, 0.5 s is
        // covered, which is under MinGap, so null is returned.
        return to - from - gaps.Sum(g => g.Seconds) < MinGap || gaps.Count > MaxPieces ? null : gaps;
    }
}
