/*
 * Keeps the list of dictations in history.json, newest first, and each dictation's WAV file in an
 * audio subfolder. Add, Delete and Update change the list, mirror successful entries into the
 * shared Stats, then save both and raise Changed. Purge removes expired entries and sweeps
 * unreferenced audio. Entries marked with BeginRecovery are left alone until EndRecovery. Load
 * replaces the in-memory list with what is on disk.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlbeZa.Core;

// Historique des dictées, sur disque.
public sealed class HistoryStore {
    /// <summary>
    /// Null properties are left out of the JSON, so entries that succeeded carry no Status or
    /// Failure keys.
    /// </summary>
    static readonly JsonSerializerOptions Options = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public List<Dictation> Items { get; private set; } = new();

    readonly string dir, file;
    public string AudioDir { get; }
    readonly Stats stats;
    readonly Action saveStats;
    readonly HashSet<Guid> recovering = new();

    /// <summary>
    /// KeepFor and FailedFor are both two hours, so successful and failed entries expire after the
    /// same delay; NoteAudioFor caps the age of any audio file at seven days.
    /// </summary>
    public static readonly TimeSpan KeepFor = TimeSpan.FromHours(2);
    public static readonly TimeSpan NoteAudioFor = TimeSpan.FromDays(7);
    public static readonly TimeSpan FailedFor = TimeSpan.FromHours(2);

    public HistoryStore(string dir, Stats stats, Action saveStats) {
        this.dir = dir; this.stats = stats; this.saveStats = saveStats;
        file = Path.Combine(dir, "history.json");
        AudioDir = Path.Combine(dir, "audio");
    }

    public event Action? Changed;

    public void Load() {
        try {
            if (File.Exists(file))
                Items = JsonSerializer.Deserialize<List<Dictation>>(File.ReadAllText(file), Options) ?? new();
        } catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) {
            // An unreadable history is moved aside under a timestamped name, so the next Save
            // cannot overwrite it; if that move fails, the file stays where it is.
            try { File.Move(file, Path.Combine(dir, $"history-illisible-{DateTime.Now:yyyyMMddHHmmss}.json")); } catch (Exception) { }
        }
    }

    void Save() {
        try {
            Directory.CreateDirectory(dir);
            // Writing to a temporary file and then moving it over the old one keeps the old
            // history intact if the write fails; write errors are ignored, so the disk can lag
            // behind Items.
            string tmp = file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(Items, Options));
            File.Move(tmp, file, overwrite: true);
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    // Garde l'audio d'une dictée pour pouvoir la rejouer ou la réparer.
    public string? KeepAudio(byte[] wav, Guid id) {
        try {
            Directory.CreateDirectory(AudioDir);
            // The file is named after the dictation id, so saving twice for one id overwrites it;
            // the bare name is returned for Dictation.Audio and null on failure.
            string name = id + ".wav";
            File.WriteAllBytes(Path.Combine(AudioDir, name), wav);
            return name;
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    public string? AudioPath(Dictation d) {
        string? name = d.Audio;
        // Gives null both when no audio was recorded and when the file has since been deleted.
        return name != null && File.Exists(Path.Combine(AudioDir, name)) ? Path.Combine(AudioDir, name) : null;
    }

    public void Add(Dictation d) {
        // Inserting at index 0 keeps the newest entry first; ids are not checked for duplicates.
        Items.Insert(0, d);
        if (d.Ok) stats.Add(d);
        Save(); saveStats(); Changed?.Invoke();
    }

    public void Delete(Guid id) {
        Dictation? d = Items.FirstOrDefault(x => x.Id == id);
        if (d is null) return;
        string? audio = AudioPath(d);
        if (audio != null) TryDelete(audio);
        Items.Remove(d);
        if (d.Ok) stats.Remove(d);
        Save(); saveStats(); Changed?.Invoke();
    }

    // Remplace une entrée (réparation) : stats retirées puis recomptées, position et identité conservées.
    public void Update(Dictation d) {
        int i = Items.FindIndex(x => x.Id == d.Id);
        // Stats drop the old version only if it had succeeded, and add the new one only if it
        // succeeds: a failed entry repaired to ok removes nothing and adds one.
        if (i >= 0) { if (Items[i].Ok) stats.Remove(Items[i]); Items[i] = d; }
        else {
            // An unknown id goes in front of the first older entry, keeping newest-first order, or
            // at the end if none is older.
            int j = Items.FindIndex(x => x.Date < d.Date);
            Items.Insert(j < 0 ? Items.Count : j, d);
        }
        if (d.Ok) stats.Add(d);
        Save(); saveStats(); Changed?.Invoke();
    }

    public void BeginRecovery(Guid id) => recovering.Add(id);
    public void EndRecovery(Guid id) => recovering.Remove(id);

    // Ménage périodique : les dictées autres que les notes réussies partent au bout de 2 h,
    // comptées depuis la réparation s'il y en a eu ; puis ménage des fichiers audio.
    public int Purge(DateTime now) {
        // Successful notes are never purged here; failed notes are. Age runs from Recovered when
        // set: an entry from 10:00 recovered at 11:30 expires after 13:30.
        var expired = Items.Where(d => !d.IsNote || !d.Ok)
            .Where(d => !recovering.Contains(d.Id) && (d.Recovered ?? d.Date) < now - (d.Ok ? KeepFor : FailedFor)).ToList();
        foreach (var d in expired) {
            string? audio = AudioPath(d);
            if (audio != null) TryDelete(audio);
            Items.Remove(d);
        }
        // Purge leaves Stats untouched, so removed successful entries stay counted and saveStats
        // is not called.
        if (expired.Count > 0) { Save(); Changed?.Invoke(); }
        SweepAudio(now);
        return expired.Count;
    }

    void SweepAudio(DateTime now) {
        if (!Directory.Exists(AudioDir)) return;
        // Audio files of entries under recovery are never deleted. Other files go after seven
        // days, or after two hours if no entry references them.
        HashSet<string> kept = Items.Where(d => d.Audio != null).Select(d => d.Audio!).ToHashSet();
        HashSet<string> reserved = Items.Where(d => recovering.Contains(d.Id) && d.Audio != null)
            .Select(d => d.Audio!).ToHashSet();
        foreach (string path in Directory.GetFiles(AudioDir)) {
            string name = Path.GetFileName(path);
            if (reserved.Contains(name)) continue;
            TimeSpan age = now - File.GetLastWriteTime(path);
            if (age > NoteAudioFor || age > KeepFor && !kept.Contains(name)) TryDelete(path);
        }
    }

    static void TryDelete(string path) {
        try { File.Delete(path); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
