/*
 * Computes report periods and their chart buckets from a stats store, then formats them as French
 * text. Report turns a period and an offset into a half-open window from Start to End around Now.
 * It splits that window into bucket start times and sums each stored day into its bucket and into
 * Total. StatsText reads a built Report (Start, End, Offset, BucketStarts, Buckets, CurrentIndex)
 * to produce headings, axis labels, per-bucket details and empty-state messages.
 */
namespace AlbeZa.Core;

/// Pure calendar/bucket math for the reports, no locks or I/O.
public sealed class Report
{
    public ReportPeriod Period { get; }
    public int Offset { get; }
    public DateTime Now { get; }

    public DateTime Start { get; }          // inclusive, local
    public DateTime End { get; }            // exclusive, local
    public DateTime[] BucketStarts { get; }
    public Tally[] Buckets { get; }
    public Tally Total { get; } = new();
    public bool CanGoBack { get; }

    /// <summary>
    /// Offset counts whole periods from the one containing now: 0 is the current period and -1 the
    /// previous one, which Title shows as one period ago.
    /// </summary>
    public Report(Stats stats, ReportPeriod period, int offset, DateTime now)
    {
        Period = period; Offset = offset; Now = now;
        // Using the date part puts every window bound at midnight, so it compares cleanly with
        // stored day keys, which parse to midnight.
        var today = now.Date;

        switch (period)
        {
            case ReportPeriod.Day:
                Start = today.AddDays(offset);
                End = Start.AddDays(1);
                BucketStarts = Enumerable.Range(0, 24).Select(h => Start.AddHours(h)).ToArray();
                break;
            case ReportPeriod.Week:
            {
                // Steps back to Monday: (DayOfWeek + 6) % 7 maps Monday to 0 and Sunday to 6, so a
                // Wednesday (3) steps back two days.
                var monday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
                Start = monday.AddDays(7 * offset);
                End = Start.AddDays(7);
                BucketStarts = Enumerable.Range(0, 7).Select(d => Start.AddDays(d)).ToArray();
                break;
            }
            case ReportPeriod.Month:
            {
                Start = new DateTime(today.Year, today.Month, 1).AddMonths(offset);
                End = Start.AddMonths(1);
                // One bucket per calendar day of that month, so a February in a leap year gets 29
                // buckets.
                BucketStarts = Enumerable.Range(0, (int)(End - Start).TotalDays).Select(d => Start.AddDays(d)).ToArray();
                break;
            }
            default:
                // Every period other than Day, Week and Month is treated as a year of 12 monthly
                // buckets.
                Start = new DateTime(today.Year, 1, 1).AddYears(offset);
                End = Start.AddYears(1);
                BucketStarts = Enumerable.Range(0, 12).Select(m => Start.AddMonths(m)).ToArray();
                break;
        }

        // Buckets stay index-aligned with BucketStarts, and each starts empty, so a period with no
        // data still charts its full set of bars.
        Buckets = BucketStarts.Select(_ => new Tally()).ToArray();

        foreach (var (day, tally) in stats.Between(Start, End))
        {
            Total.Add(tally);
            if (period == ReportPeriod.Day)
            {
                // A day report charts the single day's hour tallies; hour keys outside 0–23 or not
                // numeric are skipped, though their counts still reach Total.
                foreach (var (hour, v) in tally.Hours)
                    if (int.TryParse(hour, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var h)
                        && h is >= 0 and < 24) Buckets[h].Add(v);
                continue;
            }
            // Index of the last bucket starting on/before the day sorts it, so every
            // day lands in exactly one bucket.
            var i = Array.FindLastIndex(BucketStarts, s => s <= day);
            if (i >= 0) Buckets[i].Add(tally);
        }

        // An empty store has no FirstDay, so going back is only offered while older stored data
        // exists before this window.
        CanGoBack = stats.FirstDay is { } first && first < Start;
    }

    public bool IsCurrent => Offset == 0;

    public int? CurrentIndex
    {
        get
        {
            if (!IsCurrent) return null;
            // Only the current period marks a bucket as now: a Week report viewed on a Thursday
            // gives index 3.
            var i = Array.FindLastIndex(BucketStarts, s => s <= Now);
            return i >= 0 ? i : null;
        }
    }
}

/// French report labels and formatting.
public static class StatsText
{
    public static readonly System.Globalization.CultureInfo Fr =
        System.Globalization.CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>
    /// French day and month names come out lowercase, so only the first character is raised, using
    /// French casing rules.
    /// </summary>
    static string Cap(string s) => s.Length == 0 ? s : char.ToUpper(s[0], Fr) + s[1..];

    /// 1 234 (French thousands separator).
    public static string Number(int n) => n.ToString("N0", Fr);

    /// 65 -> "1 h 05"; 12 -> "12 min". For the big numbers.
    public static string Time(int minutes) =>
        minutes >= 60 ? $"{minutes / 60} h {minutes % 60:00}" : $"{minutes} min";

    /// 0.46 (minutes) -> "28 s"; 65 -> "1 h 05"; 12 -> "12 min". For big card figures.
    public static string Big(double minutes)
    {
        // Rounds to whole seconds first: 0.995 minutes is 59.7 s, which rounds to 60 and so shows
        // as "1 min" rather than seconds.
        var sec = (int)Math.Round(minutes * 60);
        return sec < 60 ? $"{sec} s" : Time((int)Math.Round(minutes));
    }

    /// Minutes as 7-hour working days, to the half day: 840 -> "2 journées".
    public static string Days(int minutes)
    {
        // Minutes to hours to 7-hour days, rounded to the half: 1050 minutes is 17.5 h, exactly
        // 2.5 days, shown as "2,5 journées".
        var v = Math.Round(minutes / 60d / 7d * 2d) / 2d;
        // Plural starts at 2, so 1.5 stays "1,5 journée".
        return v.ToString("0.#", Fr) + " " + (v >= 2 ? "journées" : "journée");
    }

    /// ~250 words/page.
    public static string Pages(int words)
    {
        // Math.Round rounds halves to even: 375 words gives 2 pages, but 625 words also gives 2.
        var n = (int)Math.Round(words / 250.0);
        return Number(n) + " " + (n >= 2 ? "pages" : "page");
    }

    public static string Label(ReportPeriod p) => p switch
    {
        ReportPeriod.Day => "Jour",
        ReportPeriod.Week => "Semaine",
        ReportPeriod.Month => "Mois",
        _ => "Année",
    };

    /// "Cette semaine" + "Du 6 au 12 juin 2026" vs "Il y a 3 semaines" + date.
    public static (string Heading, string Date) Title(Report r)
    {
        // Offsets are zero or negative, so negating gives how many periods back: offset -3 reads
        // "Il y a 3 …".
        int ago = -r.Offset;
        // End is exclusive, so the last shown day is one before it.
        var lastDay = r.End.AddDays(-1);
        switch (r.Period)
        {
            case ReportPeriod.Day:
                string dayHead = ago switch { 0 => "Aujourd'hui", 1 => "Hier", _ => $"Il y a {ago} jours" };
                return (dayHead, LongDay(r.Start));
            case ReportPeriod.Week:
                string weekHead = ago switch { 0 => "Cette semaine", 1 => "La semaine dernière", _ => $"Il y a {ago} semaines" };
                return (weekHead, Range(r.Start, lastDay));
            case ReportPeriod.Month:
                string monthHead = ago switch { 0 => "Ce mois-ci", 1 => "Le mois dernier", _ => $"Il y a {ago} mois" };
                return (monthHead, Cap(r.Start.ToString("MMMM yyyy", Fr)));
            default:
                string yearHead = ago switch { 0 => "Cette année", 1 => "L'an dernier", _ => $"Il y a {ago} ans" };
                return (yearHead, $"Année {r.Start.Year}");
        }
    }

    /// The day's number alone ("1er" the 1st, plain "15": "lundi 1er juin", not "lundi premier juin").
    static string DayNumber(DateTime d) => d.Day == 1 ? "1er" : d.Day.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static string LongDay(DateTime d) => $"{Cap(d.ToString("dddd", Fr))} {DayNumber(d)} {d.ToString("MMMM yyyy", Fr)}";

    static string Range(DateTime a, DateTime b)
    {
        // The start month is written only when it differs from the end month, and its year only
        // when the years differ too.
        var fromDay = DayNumber(a) + (a.Month != b.Month
            ? " " + a.ToString(a.Year == b.Year ? "MMMM" : "MMMM yyyy", Fr) : "");
        return $"Du {fromDay} au {DayNumber(b)} {b.ToString("MMMM yyyy", Fr)}";
    }

    /// Sparse x-axis labels: day = every 6 h, week = abbreviated days,
    /// month = 1,8,15,22,29, year = months.
    public static string Axis(Report r, int i)
    {
        var start = r.BucketStarts[i];
        return r.Period switch
        {
            ReportPeriod.Day => i % 6 == 0 ? $"{i} h" : "",
            ReportPeriod.Week => i == r.CurrentIndex ? "Auj." : Cap(start.ToString("ddd", Fr).TrimEnd('.')),
            ReportPeriod.Month => i % 7 == 0 ? (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) : "",
            _ => Cap(start.ToString("MMM", Fr).TrimEnd('.')),
        };
    }

    /// <summary>
    /// Week and Month both chart daily buckets, so they share one caption.
    /// </summary>
    public static string Caption(ReportPeriod p) => p switch
    {
        ReportPeriod.Day => "Temps gagné heure par heure",
        ReportPeriod.Year => "Temps gagné mois par mois",
        _ => "Temps gagné jour par jour",
    };

    /// "Mardi 2 juin 2026 · 45 min · 520 mots".
    public static string Detail(Report r, int i)
    {
        var start = r.BucketStarts[i];
        var label = r.Period switch
        {
            ReportPeriod.Day => $"De {i} h à {i + 1} h",
            ReportPeriod.Year => Cap(start.ToString("MMMM yyyy", Fr)),
            _ => LongDay(start),
        };
        var t = r.Buckets[i];
        // Saved goes through Big, which reads minutes; "mots" is plural only above one word.
        return t.Count == 0
            ? label + " · aucune dictée"
            : $"{label} · {Big(t.Saved)} · {Number(t.Words)} mot{(t.Words > 1 ? "s" : "")}";
    }

    /// <summary>
    /// Wording depends on whether the period is the current one, and any unlisted period falls
    /// through to the year phrasing.
    /// </summary>
    public static string Empty(Report r) => (r.Period, r.IsCurrent) switch
    {
        (ReportPeriod.Day, true) => "Pas encore de dictée aujourd'hui",
        (ReportPeriod.Day, false) => "Aucune dictée ce jour-là",
        (ReportPeriod.Week, true) => "Pas encore de dictée cette semaine",
        (ReportPeriod.Week, false) => "Aucune dictée cette semaine-là",
        (ReportPeriod.Month, true) => "Pas encore de dictée ce mois-ci",
        (ReportPeriod.Month, false) => "Aucune dictée ce mois-là",
        (_, true) => "Pas encore de dictée cette année",
        _ => "Aucune dictée cette année-là",
    };
}
