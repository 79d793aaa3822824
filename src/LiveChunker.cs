namespace AlbeZa.Core;

/// <summary>Découpe un flux audio continu en tranches à envoyer à la transcription pendant qu'on parle.</summary>
/// <remarks>
/// Les paquets sont accumulés jusqu'à 1 600 échantillons (100 ms) avant d'être lus en un seul
/// passage par Wav.Level.
/// Le point d'horodatage est celui du premier échantillon de chaque tranche.
/// En cas de trou réel entre deux paquets, la tranche en cours est refermée plutôt que de
/// recoller deux contextes sans rapport.
/// </remarks>
public sealed class LiveChunker
{
    /// <summary>
    /// Assumes 16 kHz audio: 480 000 samples give 30 s.
    /// </summary>
    public sealed record Cut(float[] Samples, double Start, float Peak, bool Silent, string Reason) { public double Seconds => Samples.Length / (double)Wav.SampleRate; }
    private readonly float silenceLevel; // Niveau sous lequel une tranche est notée silencieuse
    private const int Block = 1600; // 100 ms à 16 kHz, lus d'un seul tenant par Wav.Level
    private const double MinSeconds = 20, MaxSeconds = 30;
    private const float PauseLevel = 0.3f;
    private const int PauseBlocks = 3;

    public LiveChunker(float silence) => silenceLevel = silence;
    private readonly List<float> samples = new();
    private double? startTime;
    private int scanned, quiet; // blocs de Wav.Level : échantillons analysés, pauses en cours
    private float peak;

    /// <summary>Ajoute les échantillons x qui commencent à time (secondes) et renvoie les tranches closes, les plus anciennes d'abord.</summary>
    public List<Cut> Append(float[] x, double time)
    {
        var cuts = new List<Cut>();
        // A time over 1 s off the expected next time, earlier or later, counts as a gap. For
        // example, a start of 10 s plus 32 000 samples expects 12 s.
        if (startTime is { } t0 && Math.Abs(time - (t0 + samples.Count / (double)Wav.SampleRate)) > 1)
        {
            var g = CloseGap();
            if (g != null) cuts.Add(g);
            // This replaces the start that Take advanced, because the new samples begin at time.
            startTime = time;
        }
        else if (samples.Count == 0) startTime = time;
        samples.AddRange(x);
        // Only whole blocks of 1 600 samples are measured; a shorter rest waits for the next call.
        while (samples.Count - scanned >= Block)
        {
            var level = Wav.Level(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(samples).Slice(scanned, Block));
            scanned += Block;
            peak = Math.Max(peak, level);
            quiet = level < PauseLevel ? quiet + 1 : 0;
            var len = scanned / (double)Wav.SampleRate;
            // After 300 blocks (30 s) the slice is always cut. From 20 s on, it is also cut after
            // 3 quiet blocks in a row.
            if (len >= MaxSeconds) cuts.Add(Take("30 s"));
            else if (len >= MinSeconds && quiet >= PauseBlocks) cuts.Add(Take("pause"));
        }
        return cuts;
    }

    /// <summary>Abandonne la tranche en cours. À appeler au début d'une nouvelle dictée.</summary>
    public void Reset()
    {
        samples.Clear();
        startTime = null;
        scanned = quiet = 0;
        peak = 0;
    }

    // Les échantillons reçus depuis la dernière lecture n'ont pas encore de valeur.
    // Une tranche trop courte pour être transcrite est écartée.
    private Cut? CloseGap()
    {
        // A slice under 2 s (32 000 samples) is dropped and not returned.
        if (samples.Count / (double)Wav.SampleRate < 2) { Reset(); return null; }
        // The partial last block is measured too, so Peak covers every returned sample.
        if (samples.Count > scanned) peak = Math.Max(peak, Wav.Level(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(samples).Slice(scanned)));
        scanned = samples.Count;
        return Take("trou");
    }
    private Cut Take(string reason)
    {
        var taken = samples.GetRange(0, scanned).ToArray();
        samples.RemoveRange(0, scanned);
        var cut = new Cut(taken, startTime.GetValueOrDefault(), peak, peak < silenceLevel, reason);
        // The next slice starts where this one ends: taking 30 s from a start of 12 s gives 42 s.
        startTime = startTime.GetValueOrDefault() + scanned / (double)Wav.SampleRate;
        scanned = quiet = 0;
        peak = 0;
        return cut;
    }
}
