using System.IO;
using System.Linq;
using System.Text;

namespace AlbeZa.Core;

/// <summary>
/// petit utilitaire WAV pour le dictaphone — RIFF PCM 16 bits à 16 kHz. Le
/// ré-échantillonnage se fait dans cet espace pur pour rester testable sans Windows.
/// </summary>
public static class Wav
{
    /// <summary>
    /// Every encoder, the mono downmix in Decode and PeakLevel's 50 ms window (800 samples) assume
    /// this rate; the pipeline measures duration as samples divided by it.
    /// </summary>
    public const int SampleRate = 16000;

    /// <summary>
    /// Builds only the 44-byte header for a known payload size, so a caller can stream the PCM
    /// after it; the fields match those Encode writes.
    /// </summary>
    public static byte[] Header(int dataBytes)
    {
        using var ms = new MemoryStream(44);
        using (var w = new BinaryWriter(ms, Encoding.ASCII, leaveOpen: true))
        {
            // RIFF size counts everything after these 8 bytes: 36 header bytes plus the data, e.g.
            // 32000 data bytes gives 32036.
            w.Write("RIFF"u8); w.Write(36 + dataBytes);
            w.Write("WAVE"u8);
            w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
            // Byte rate is rate times 2 bytes per mono sample (32000), and block align is 2.
            w.Write(SampleRate); w.Write(SampleRate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data"u8); w.Write(dataBytes);
            w.Flush();
            return ms.ToArray();
        }
    }

    /// <summary>enregistre les samplets flottants en un WAV 16 bits mono à 16 kHz.</summary>
    public static byte[] Encode(ReadOnlySpan<float> samples)
    {
        int dataBytes = samples.Length * 2;
        using var ms = new MemoryStream(44 + dataBytes);
        using (var w = new BinaryWriter(ms, Encoding.ASCII, leaveOpen: true))
        {
            w.Write("RIFF"u8); w.Write(36 + dataBytes);
            w.Write("WAVE"u8);
            w.Write("fmt "u8);
            w.Write(16);            // PCM chunk size
            w.Write((short)1);      // PCM
            w.Write((short)1);      // mono
            w.Write(SampleRate);
            w.Write(SampleRate * 2);
            w.Write((short)2);
            w.Write((short)16);
            w.Write("data"u8);
            w.Write(dataBytes);
            foreach (float s in samples)
                w.Write((short)Math.Round(Math.Clamp(s, -1f, 1f) * 32767f));
            w.Flush();
            return ms.ToArray();
        }
    }

    /// <summary>décode un WAV PCM 16 bits (mono ou stéréo, 8/16 kHz…) en samplets
    /// mono-canal à 16 kHz. Pas de dépendance à un codec — seul le PCM brut est lu.</summary>
    public static float[] Decode(byte[] wav)
    {
        // Needs at least a full canonical header before reading the tags at offsets 0 and 8,
        // otherwise GetString would run past the array.
        if (wav.Length < 44 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
            throw new InvalidDataException("Ce n'est pas un fichier WAV");
        // Defaults apply if a data chunk comes before any fmt chunk: it is then read as 16-bit
        // mono at 16 kHz.
        int channels = 1, rate = SampleRate, bits = 16;
        int off = 12;
        while (off + 8 <= wav.Length)
        {
            string tag = Encoding.ASCII.GetString(wav, off, 4);
            int size = BitConverter.ToInt32(wav, off + 4);
            int body = off + 8;
            if (tag == "fmt ")
            {
                // Format code 1 is plain PCM; anything else is refused before its fields are
                // trusted.
                if (BitConverter.ToInt16(wav, body) != 1) throw new InvalidDataException("WAV compressé non pris en charge (PCM seulement)");
                channels = BitConverter.ToInt16(wav, body + 2);
                rate = BitConverter.ToInt32(wav, body + 4);
                bits = BitConverter.ToInt16(wav, body + 14);
            }
            else if (tag == "data")
            {
                if (bits != 16) throw new InvalidDataException("WAV 16 bits seulement");
                // The declared size is capped by the bytes actually present, so a truncated file
                // yields fewer frames instead of reading out of bounds; a partial last frame is
                // dropped.
                int total = Math.Min(size, wav.Length - body) / (2 * channels);
                var mono = new float[total];
                for (int i = 0; i < total; i++)
                {
                    float sum = 0f;
                    for (int c = 0; c < channels; c++)
                        sum += BitConverter.ToInt16(wav, body + (i * channels + c) * 2) / 32768f;
                    mono[i] = sum / channels;
                }
                return Resample(mono, rate, SampleRate);
            }
            // Odd-sized chunks carry one pad byte, so a size of 5 moves the cursor by 14 from the
            // chunk start.
            off = body + size + (size & 1); // les chunks RIFF sont alignés sur 2
        }
        throw new InvalidDataException("WAV sans données");
    }

    public static float[] Resample(float[] input, int from, int to)
    {
        // Returns the same array, not a copy, when no conversion is needed.
        if (from == to || input.Length == 0) return input;
        // The product is taken in long so long clips at high rates cannot overflow int; e.g. 48000
        // samples from 48 kHz give 16000.
        int outLen = (int)((long)input.Length * to / from);
        var output = new float[outLen];
        double ratio = (double)from / to;
        for (int i = 0; i < outLen; i++)
        {
            double src = i * ratio;
            // b is clamped so the last output points never index past the input; a stays in range
            // because i*ratio is below the input length.
            int a = (int)src, b = Math.Min(a + 1, input.Length - 1);
            float t = (float)(src - a);
            // Linear interpolation with no low-pass filter, so downsampling can alias.
            output[i] = input[a] * (1 - t) + input[b] * t;
        }
        return output;
    }

    /// <summary>niveau RMS d'un bloc en décibels normalisés 0..1.
    /// 0 au silence, 1 à plein volume.</summary>
    public static float Level(ReadOnlySpan<float> block)
    {
        if (block.Length == 0) return 0;
        double sum = 0;
        foreach (float s in block) sum += s * s;
        double rms = Math.Sqrt(sum / block.Length);
        // -50 dB → 0, 0 dB → 1
        if (rms <= 0) return 0;
        double db = 20 * Math.Log10(rms);
        // Maps -50..0 dB onto 0..1: an RMS of 0.1 is -20 dB and yields 0.6.
        return (float)Math.Clamp((db + 50) / 50.0, 0, 1);
    }

    /// <summary>niveau RMS max relevé par fenêtres de 50 ms — plus fiable que le
    /// RMS global pour décider "parlé ou pas" sur un fichier long avec des silences.</summary>
    public static float PeakLevel(ReadOnlySpan<float> samples)
    {
        const int window = SampleRate / 20;
        float peak = 0;
        for (int i = 0; i < samples.Length; i += window)
            peak = Math.Max(peak, Level(samples.Slice(i, Math.Min(window, samples.Length - i))));
        return peak;
    }

    /// <summary>Remonte le volume d'un enregistrement trop faible, avec un gain
    /// plafonné à 12.</summary>
    public static float[] Normalized(float[] samples)
    {
        float peak = 0;
        foreach (float s in samples) peak = Math.Max(peak, Math.Abs(s));
        // Below 0.0005 the clip is treated as noise, and from 0.5 it is already loud; both return
        // the input array itself.
        if (peak <= 0.0005f || peak >= 0.5f) return samples; // rien à gagner / déjà assez fort
        // Aims the peak at 0.9 but caps gain at 12, so a peak of 0.05 gets 12 (peak 0.6) instead
        // of 18.
        float gain = Math.Min(12f, 0.9f / peak);
        return samples.Select(s => s * gain).ToArray();
    }

    /// <summary>"silence numérique" — zéro exact sur toute la durée, pas du bruit faible.
    /// Windows coupe un micro sans autorisation sans jamais le dire : on lit du vrai
    /// silence, ni bruit ni erreur.</summary>
    public static bool IsDigitalSilence(ReadOnlySpan<float> samples)
    {
        foreach (float s in samples)
            if (s != 0f) return false;
        return true;
    }
}

/// <summary>
/// le résultat d'une dictée terminée.
/// </summary>
public sealed record DictationResult(
    string? Text,
    string? Notice,
    string? Error,
    bool Cancelled = false,
    string? Raw = null,
    string? Reason = null)
{
    public string? Text { get; init; } = Text;
    public string? Notice { get; init; } = Notice;
    public string? Error { get; init; } = Error;
    /// <summary>trop court pour être sûr que c'est voulu — ni son, ni erreur, rien à dire.</summary>
    public bool Cancelled { get; init; } = Cancelled;
    /// <summary>dictée telle qu'entendue, avant la mise en forme.</summary>
    public string? Raw { get; init; } = Raw;
    /// <summary>motif stable, quand le métier doit réagir sans lire une phrase française.</summary>
    public string? Reason { get; init; } = Reason;
}

/// <summary>
/// l'enchaînement d'une dictée terminée, sans le micro ni l'interface.
/// </summary>
public sealed class DictationPipeline
{
    public DictationPipeline(Transcriber transcriber) => Transcriber = transcriber;

    public Transcriber Transcriber { get; }

    public async Task<DictationResult> Run(float[] samples16k, AppKind kind = AppKind.Other,
        string? target = null, bool whisper = false, bool polish = true)
    {
        double seconds = samples16k.Length / (double)Wav.SampleRate;
        // Clips under 0.35 s (5600 samples) are treated as accidental presses and end silently,
        // with no error.
        if (seconds < Hotkeys.MinSeconds) return new(null, null, null, Cancelled: true);
        // Exact zeros are checked before the volume test so a muted microphone gets its own
        // message rather than "nothing heard".
        if (Wav.IsDigitalSilence(samples16k))
            return new(null, null, "Micro coupé par Windows (Confidentialité › Microphone)");
        float volume = Wav.PeakLevel(samples16k);
        // Whisper mode accepts quieter input; both thresholds are on PeakLevel's 0..1 scale, where
        // 0.08 is about -46 dB.
        if (volume < (whisper ? 0.02f : 0.08f)) return new(null, null, "Rien entendu");
        // Quiet or whispered audio is boosted before encoding; Normalized leaves it unchanged
        // outside its own peak bounds.
        float[] toSend = whisper || volume < 0.35f ? Wav.Normalized(samples16k) : samples16k;
        var wav = Wav.Encode(toSend);
        string? raw;
        try { raw = await Transcriber.Transcribe(wav, seconds); }
        catch (NothingHeardException nothing) { return new(null, null, nothing.Message, false, null, nothing.Message); }
        catch (RelayException relay) { return new(null, null, relay.Message, false, null, Dictation.Reason(relay)); }
        // Without polishing, only Raw is filled and Text stays null.
        if (!polish) return new(null, null, null, false, raw);
        var (text, notice) = await Transcriber.PolishReporting(raw, kind, target);
        return new(text, notice, null, false, raw);
    }

    public Task<DictationResult> Hear(float[] samples16k, bool whisper) => Run(samples16k, polish: false, whisper: whisper);
}

/// <summary>
/// le choix du micro à l'enregistrement — fonctions pures qui permettent de
/// tester la logique sans accès à WASAPI ni à Windows.
/// <para>Le micro du périphérique par défaut peut pointer sur un appareil
/// Bluetooth (écouteurs), qui dégrade la reconnaissance. On préfère alors le
/// micro intégré.</para>
/// </summary>
public static class AudioPick
{
    /// <summary>si le micro par défaut est Bluetooth, retourne l'ID d'un
    /// micro intégré à la place ; sinon null (utiliser le défaut).</summary>
    public static string? AvoidBluetooth(bool defaultIsBluetooth, string? builtInId)
    {
        if (!defaultIsBluetooth) return null; // pas Bluetooth → défaut OK
        return builtInId; // Bluetooth → prendre l'intégré (peut être null si pas trouvé)
    }

    public static bool IsBluetooth(string? enumerator) =>
        enumerator is not null && (enumerator.StartsWith("BTH", StringComparison.OrdinalIgnoreCase)
            || enumerator.Contains("BLUETOOTH", StringComparison.OrdinalIgnoreCase));

    public static bool IsBuiltIn(string? enumerator) =>
        !IsBluetooth(enumerator) && !((enumerator ?? "").StartsWith("USB", StringComparison.OrdinalIgnoreCase));

    /// <summary>canal d'un signal multi-canal avec la plus forte énergie.
    /// Retourne l'index du canal (0 = gauche pour stéréo, 0-indexé pour >2).</summary>
    public static int LoudestChannel(ReadOnlySpan<float> interleaved, int channels)
    {
        // Mono or invalid channel counts fall back to channel 0, which also avoids the modulo by
        // zero.
        if (channels <= 1) return 0;
        var energies = new double[channels];
        for (int i = 0; i < interleaved.Length; i++)
            energies[i % channels] += interleaved[i] * interleaved[i];
        int best = 0;
        // Strictly greater, so ties keep the lower channel index.
        for (int c = 1; c < channels; c++) if (energies[c] > energies[best]) best = c;
        return best;
    }
}
