using System.Text.Json;

namespace AlbeZa.Core;

/// Local stats store: one entry per day with word count, dictations and time saved,
/// broken down by hour and by app.
public sealed class Stats
{
    public Dictionary<string, DayTally> Days { get; set; } = new();

    /// <summary>
    /// Keys are fixed-format invariant-culture dates, so the same day gives the same key under any
    /// user locale, and Parse and IsKey accept exactly what this produces.
    /// </summary>
    public static string Key(DateTime d) => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    private static DateTime Parse(string key) => DateTime.ParseExact(key, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// A genuine history key (yyyy-MM-dd).
    public static bool IsKey(string key) => DateTime.TryParseExact(
        key, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _);

    /// Fires with the day whose tally just changed.
    public event Action<DateTime>? DayChanged;

    /// Credit an entry to the day it was dictated on, not to whenever it arrived.
    public void Add(Dictation d) => Record(d.Date, d.Words, d.Seconds, d.AppName);

    /// Back out one entry that was deleted (undo / trash). Exact inverse of the day,
    /// hour and app increments.
    public void Remove(Dictation d)
    {
        // Nothing stored for that day means nothing to back out; no empty day is created.
        if (!Days.TryGetValue(Key(d.Date), out var day)) return;
        var one = new Tally { Words = d.Words, Count = 1, Speak = d.Seconds };
        day.Subtract(one);
        // Hour keys are invariant-culture integers with no padding, matching what Record writes
        // ("9", not "09").
        if (day.Hours.TryGetValue(d.Date.Hour.ToString(System.Globalization.CultureInfo.InvariantCulture), out var h)) h.Subtract(one);
        // An empty app name was never credited to an app in Record, so it is skipped here too.
        if (d.AppName.Length > 0 && day.Apps.TryGetValue(d.AppName, out var a)) a.Subtract(one);
        DayChanged?.Invoke(d.Date.Date);
    }

    /// Consecutive days of use ending today (or yesterday, so missing a day of
    /// dictation doesn't reset a streak you're about to extend).
    public int Streak(DateTime now)
    {
        // A day counts only with at least one dictation, so a day brought back to zero by Remove
        // breaks the streak.
        bool Has(DateTime d) => Days.TryGetValue(Key(d), out var t) && t.Count > 0;
        var day = now.Date;
        // If today has nothing yet, counting starts from yesterday; if yesterday is empty too, the
        // result is 0.
        if (!Has(day)) day = day.AddDays(-1);
        var n = 0;
        while (Has(day)) { n++; day = day.AddDays(-1); }
        return n;
    }

    /// Words per app over everything, high to low.
    public List<(string App, int Words)> TopApps(int count = 5) =>
        Days.Values.SelectMany(d => d.Apps)
            .GroupBy(kv => kv.Key)
            .Select(g => (App: g.Key, Words: g.Sum(kv => kv.Value.Words)))
            .Where(x => x.Words > 0)
            .OrderByDescending(x => x.Words).ThenBy(x => x.App)
            .Take(count).ToList();

    /// Record one dictation worth: word count, time saved (seconds), source app, at the given time.
    public void Record(DateTime now, int words, double seconds, string app = "")
    {
        // Count is always 1: each call is one dictation, whatever the word count, even zero.
        var add = new Tally { Words = words, Count = 1, Speak = seconds };

        var day = Key(now);
        // The day entry is created on first use, so Days never holds keys for days that were never
        // recorded.
        if (!Days.TryGetValue(day, out var t)) Days[day] = t = new DayTally();
        t.Add(add);

        var hour = now.Hour.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (!t.Hours.TryGetValue(hour, out var h)) t.Hours[hour] = h = new Tally();
        h.Add(add);

        // Entries with no app name still count toward the day and hour totals but never show up in
        // TopApps.
        if (app.Length > 0)
        {
            if (!t.Apps.TryGetValue(app, out var a)) t.Apps[app] = a = new Tally();
            a.Add(add);
        }
        DayChanged?.Invoke(now.Date);
    }

    /// This install's own history with other devices' days folded in. ADDITIVE, not
    /// last-write-wins.
    public Stats Merged(IEnumerable<RemoteDay> others)
    {
        var result = new Stats();
        foreach (var (day, local) in Days)
        {
            // The result shares the local Apps dictionaries rather than copying them, so changing
            // an app tally in the merged store changes the local one. Remote days bring no app
            // split.
            var d = new DayTally { Apps = local.Apps };
            d.Add(local);
            // Hour tallies are copied so that adding remote hours below leaves the local hour
            // entries untouched.
            foreach (var (hour, v) in local.Hours) { var t = new Tally(); t.Add(v); d.Hours[hour] = t; }
            result.Days[day] = d;
        }
        foreach (var r in others)
        {
            // Remote days whose key is not a strict yyyy-MM-dd date are dropped, since Between and
            // FirstDay would throw when parsing them.
            if (!IsKey(r.Day)) continue;
            if (!result.Days.TryGetValue(r.Day, out var d)) result.Days[r.Day] = d = new DayTally();
            // Remote totals are added to the local ones: the same day on two devices with 100 and
            // 40 words gives 140.
            d.Add(new Tally { Words = r.Words, Count = r.Count, Speak = r.Seconds });
            foreach (var (hour, v) in r.Hours)
            {
                if (!d.Hours.TryGetValue(hour, out var t)) d.Hours[hour] = t = new Tally();
                t.Add(v);
            }
        }
        return result;
    }

    /// Everything ever, summed across days.
    public Tally All { get { var t = new Tally(); foreach (var d in Days.Values) t.Add(d); return t; } }

    /// One day's tally.
    public Tally On(DateTime day) => Days.TryGetValue(Key(day), out var d) ? d : new Tally();

    /// Earliest day with data, for bounding report navigation.
    public DateTime? FirstDay => Days.Count == 0 ? null : Days.Keys.Select(Parse).Min();

    /// Every stored day in [start, end), for foldering a report period.
    public IEnumerable<(DateTime Day, DayTally Tally)> Between(DateTime start, DateTime end) =>
        Days.Select(kv => (Day: Parse(kv.Key), kv.Value)).Where(x => x.Day >= start && x.Day < end);

    /// <summary>
    /// Load and Save use the same options, so a saved file reads back in the same shape.
    /// </summary>
    static readonly JsonSerializerOptions Options = new() { WriteIndented = false };

    /// Load, or a fresh empty store if missing/corrupt — stats must never block dictation.
    public static Stats Load(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<Stats>(File.ReadAllText(path), Options) ?? new();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
        return new();
    }

    /// Atomic write: a crash mid-save can't truncate the stats file.
    public void Save(string path)
    {
        try
        {
            // Creates the parent folder on first save; the path must include a directory, or the
            // null-forgiving ! fails.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing to a side file and then moving it over the target means readers see either
            // the old file or the new one, never a half-written one.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Options));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
