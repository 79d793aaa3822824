namespace AlbeZa.Core;

using System.Linq;

/// <summary>
/// Découpe l'audio en cours de prise en parts envoyées pendant que la personne continue de parler.
/// La reconnaissance se fait donc pendant la dictée, et le collage à la fin n'attend plus que les dernières secondes.
/// </summary>
public sealed class Streamer
{
    private readonly Func<float[], Task<string>> transcribe;
    public const int Rate = Wav.SampleRate;
    private readonly object gate = new();
    private IPcmSource? source;          // null quand inactif
    private int cut;                     // limite traitée et incluse dans le texte, en échantillons 16 kHz
    private readonly List<Task<string>> parts = [];

    public Streamer(Func<float[], Task<string>> transcribe) => this.transcribe = transcribe;

    public int Parts { get { lock (gate) return parts.Count; } }

    public void Start(IPcmSource src, bool whisperMode)
    {
        Cancel();
        if (whisperMode) return;
        lock (gate) source = src;
    }

    public void Cancel() { lock (gate) { source = null; parts.Clear(); cut = 0; } }

    public void Tick()
    {
        float[] part;
        lock (gate)
        {
            if (source is not { } src) return;
            var total = src.Count16k;
            // Fewer than 7 s of unsent audio never produces a part, so short dictations are
            // handled entirely by Finish.
            if (total - cut < 7 * Rate) return;
            var window = src.Pcm16k(cut, total);
            int n;
            // The earliest cut is 5 s into the window, and a cut is forced only once 20 s have
            // piled up without a pause; otherwise the tick waits for more audio.
            if (SplitPoint(window, 5 * Rate, window.Length >= 20 * Rate) is { } p) n = p;
            else return;
            part = window[..n];
            // cut only moves forward by the length that was actually sent, so Finish picks up
            // exactly where the last part ended.
            cut += n;
            Launch(part);
        }
    }

    /// <summary>Retranscrit le dernier bout non encore envoyé et recolle tous les textes dans l'ordre.</summary>
    public async Task<string?> Finish(float[] all16k)
    {
        List<Task<string>> snapshot;
        lock (gate)
        {
            // With no part launched, or after Cancel, null tells the caller to transcribe the
            // whole recording the usual way instead of stitching.
            if (parts.Count == 0 || source is null) { source = null; cut = 0; return null; }
            // The bound is capped at the buffer length, so a buffer shorter than what was already
            // sent gives an empty tail instead of a range error.
            var start = Math.Min(cut, all16k.Length);
            var tail = all16k[start..];
            // A tail of 0.3 s (4800 samples) or less is dropped rather than sent as a near-silent
            // part.
            if (tail.Length > 0.3 * Rate) parts.Add(Part(tail));
            // The parts are copied and cleared inside the lock, then awaited outside it, so Tick
            // and Launch are never blocked on recognition.
            snapshot = [.. parts];
            parts.Clear();
            cut = 0;
            source = null;
        }
        var texts = new List<string>();
        // The parts are awaited in launch order, so the text keeps the order of speech even when
        // later parts come back first.
        foreach (var t in snapshot) texts.Add(await t);
        // Empty parts (nothing heard) are skipped before joining; if every part is empty, Clean
        // throws NothingHeardException.
        return Transcriber.Clean(string.Join(" ", texts.Where(t => t.Length > 0)));
    }

    /// <summary>
    /// Runs inside Tick's lock, in the same step that moves cut, so Finish never starts its tail
    /// past a part it does not hold, and a Cancel never lets the part into the next dictation.
    /// </summary>
    private void Launch(float[] samples) { var part = Part(samples); lock (gate) { if (source is not null) parts.Add(part); } }

    // transcribe fait tout le travail synchrone (sérialisation de l'audio, appel, relais) :
    // Task.Run garantit qu'il ne touche jamais le thread de pompe, qui tient les touches de la dictée.
    private Task<string> Part(float[] samples) => Task.Run(() => transcribe(samples));

    /// <summary>Milieu de la première pause d'au moins 0,3 s sous le seuil de silence après <paramref name="minAt"/>, sinon, si <paramref name="force"/>, la fenêtre la plus calme.</summary>
    public static int? SplitPoint(ReadOnlySpan<float> s, int minAt, bool force)
    {
        // The windows are 320 samples, which is 20 ms at 16 kHz.
        const int winN = 320;
        var nWin = s.Length / winN;
        // At least 26 windows are needed (about 0.52 s); anything shorter returns null.
        if (nWin <= 25) return null;
        var envelope = new float[nWin];
        for (var w = 0; w < nWin; w++)
        {
            float sum = 0;
            for (var i = w * winN; i < (w + 1) * winN; i++) sum += s[i] * s[i];
            envelope[w] = MathF.Sqrt(sum / winN);
        }
        // Le seuil se cale sur le souffle typique de la prise et non sur les seules pauses, parfois minuscules :
        // il se trouve donc aussi sur un flux continu.
        var ordered = (float[])envelope.Clone();
        Array.Sort(ordered);
        // The threshold is 15 % of the median window RMS, never below 0.004. For example, a median
        // of 0.05 gives 0.0075.
        var threshold = Math.Max(0.004f, ordered[nWin / 2] * 0.15f);
        var first = minAt / winN;
        // The last 10 windows (200 ms) are never chosen, so the cut never falls on the audio still
        // arriving.
        var lastSafe = nWin - 10;
        if (first >= lastSafe) return null;
        var run = 0;
        for (var w = first; w < lastSafe; w++)
        {
            run = envelope[w] < threshold ? run + 1 : 0;
            // 15 quiet windows in a row make 0.3 s; stepping back 7 windows puts the cut at the
            // middle of that pause.
            if (run == 15) return (w - 7) * winN;
        }
        if (!force) return null;
        var quietest = first;
        // On a tie, the earliest of the quietest windows wins.
        for (var w = first + 1; w < lastSafe; w++) if (envelope[w] < envelope[quietest]) quietest = w;
        return quietest * winN;
    }
}
