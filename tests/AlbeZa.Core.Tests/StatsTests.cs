/*
 * Tests for the dictation statistics. Stats keeps per-day tallies that Add, Remove and Record keep
 * balanced; Report and StatsText turn them into period buckets and French labels; StatsSync queues
 * changed days, sends them one by one to a REST RPC and pulls other devices' days. Merged folds
 * those remote days into a copy of the local store. The sync tests use a per-test temp directory
 * for the pending and others files, and a FakeHttp server whose answers depend on the request
 * path.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using AlbeZa.Core;

namespace AlbeZa.Core.Tests;

public class StatsTests
{
    /// <summary>
    /// A fixed reference time in the afternoon, so that buckets, streaks and titles are
    /// deterministic. Its hour, 15, is the current Day bucket.
    /// </summary>
    static readonly DateTime Now = new(2026, 6, 10, 15, 20, 0);

    [Fact]
    public void Add_and_Remove_balance_the_day_hour_and_app()
    {
        var stats = new Stats();
        var changed = new List<DateTime>();
        stats.DayChanged += changed.Add;
        var a = new Dictation { Date = new DateTime(2026, 6, 2, 9, 30, 0), Text = "un deux trois", Seconds = 6, AppName = "Word" };
        stats.Add(a);
        stats.Add(new Dictation { Date = new DateTime(2026, 6, 2, 9, 45, 0), Text = "quatre", Seconds = 2 });
        // Words come from splitting the text: "un deux trois" gives 3 and "quatre" gives 1. Speak
        // sums Seconds, 6 + 2 = 8. The dictation with no AppName is not added to Apps.
        var day = stats.Days["2026-06-02"];
        Assert.Equal((4, 2, 8.0), (day.Words, day.Count, day.Speak));
        Assert.Equal((4, 2), (day.Hours["9"].Words, day.Hours["9"].Count));
        Assert.Equal((3, 1), (day.Apps["Word"].Words, day.Apps["Word"].Count));
        Assert.Single(day.Apps);
        stats.Remove(a);
        Assert.Equal((1, 1, 2.0), (day.Words, day.Count, day.Speak));
        Assert.Equal((1, 1), (day.Hours["9"].Words, day.Hours["9"].Count));
        // Remove sets the app tally back to zero but keeps its entry.
        Assert.Equal((0, 0), (day.Apps["Word"].Words, day.Apps["Word"].Count));
        // Removing from a day that has no tally creates no day and raises no DayChanged.
        stats.Remove(new Dictation { Date = new DateTime(2026, 1, 1), Text = "x" });
        Assert.Equal(["2026-06-02"], stats.Days.Keys);
        // Each of the two Adds and the one effective Remove raise DayChanged with the date at
        // midnight.
        Assert.Equal(Enumerable.Repeat(new DateTime(2026, 6, 2), 3), changed);
    }

    [Fact]
    public void Streak_counts_back_from_today_or_yesterday()
    {
        var stats = new Stats();
        // Days -1, -2 and -4 hold data, so counting back from yesterday gives 2 before the gap at
        // -3.
        foreach (var d in new[] { -1, -2, -4 }) stats.Record(Now.AddDays(d), 5, 3);
        Assert.Equal(2, stats.Streak(Now));
        stats.Record(Now, 1, 1);
        Assert.Equal(3, stats.Streak(Now));
        // Two days ahead, neither that day nor the day before it has data, so the streak is 0.
        Assert.Equal(0, stats.Streak(Now.AddDays(2)));
        // Removing day -2's only dictation (5 words) empties that day, and the streak stops after
        // today and yesterday.
        stats.Remove(new Dictation { Date = Now.AddDays(-2), Text = "un deux trois quatre cinq", Seconds = 3 });
        Assert.Equal(2, stats.Streak(Now));
    }

    [Fact]
    public void TopApps_sums_words_per_app_high_to_low()
    {
        var stats = new Stats();
        stats.Record(Now, 10, 1, "Word");
        stats.Record(Now, 3, 1, "Mail");
        stats.Record(Now.AddDays(-1), 2, 1, "Mail");
        stats.Record(Now, 5, 1, "Arc");
        stats.Record(Now, 0, 1, "Vide");
        stats.Record(Now, 8, 1);
        // Mail sums to 3 + 2 = 5 over two days. The zero-word app and the unnamed dictation are
        // left out. Arc is listed before Mail at an equal 5.
        Assert.Equal([("Word", 10), ("Arc", 5), ("Mail", 5)], stats.TopApps());
        Assert.Equal([("Word", 10)], stats.TopApps(1));
    }

    [Fact]
    public void Merged_adds_remote_days_and_leaves_the_local_store_alone()
    {
        var stats = new Stats();
        stats.Record(new DateTime(2026, 6, 2, 9, 0, 0), 100, 60, "Word");
        var merged = stats.Merged([
            new RemoteDay { Day = "2026-06-02", Words = 40, Count = 2, Seconds = 20, Hours = { ["9"] = new() { Words = 40 }, ["10"] = new() { Words = 1 } } },
            new RemoteDay { Day = "2026-06-03", Words = 7, Count = 1 },
            new RemoteDay { Day = "2026-6-4", Words = 9 },
        ]);
        var day = merged.Days["2026-06-02"];
        // The local 100 words, 1 dictation and 60 s plus the remote 40, 2 and 20 give 140, 3 and
        // 80. Hour 9 becomes 100 + 40, and the remote-only hour 10 is added.
        Assert.Equal((140, 3, 80.0), (day.Words, day.Count, day.Speak));
        Assert.Equal((140, 1), (day.Hours["9"].Words, day.Hours["10"].Words));
        Assert.Equal((100, 1), (stats.Days["2026-06-02"].Hours["9"].Words, stats.Days.Count));
        // "2026-6-4" is not a well-formed key, so it is skipped here and also missing from All:
        // 140 + 7 = 147.
        Assert.Equal(["2026-06-02", "2026-06-03"], merged.Days.Keys.Order());
        Assert.Equal(147, merged.All.Words);
    }

    [Fact]
    public void Load_reads_back_what_Save_wrote_and_a_corrupt_file_is_empty()
    {
        // The "chiffres" subdirectory is not created by the test, so Save has to create it.
        var path = Path.Combine(Fx.TempDir(), "chiffres", "stats.json");
        var stats = new Stats();
        stats.Record(new DateTime(2026, 6, 2, 9, 0, 0), 100, 60, "Word");
        stats.Save(path);
        var back = Stats.Load(path).Days["2026-06-02"];
        Assert.Equal((100, 1, 60.0, 100, 100), (back.Words, back.Count, back.Speak, back.Hours["9"].Words, back.Apps["Word"].Words));
        // A truncated JSON file and a missing file both load as an empty store, not an exception.
        File.WriteAllText(path, "{\"Days\":");
        Assert.Empty(Stats.Load(path).Days);
        Assert.Empty(Stats.Load(path + ".absent").Days);
    }

    /// <summary>
    /// Four 6-second records: today in Word, the Monday of this week, the last day of the previous
    /// month, and the last day of the previous year.
    /// </summary>
    static Stats Sample()
    {
        var stats = new Stats();
        stats.Record(Now, 10, 6, "Word");
        stats.Record(new DateTime(2026, 6, 8, 9, 0, 0), 20, 6);
        stats.Record(new DateTime(2026, 5, 31, 9, 0, 0), 30, 6);
        stats.Record(new DateTime(2025, 12, 31, 9, 0, 0), 40, 6);
        return stats;
    }

    /// <summary>
    /// The Week row: Monday (20) and today (10) add up to 30, and today is index 2. The Year row:
    /// May (30) is index 4, and the total 60 leaves out last year's 40. CurrentIndex is null for
    /// past periods. CanGoBack is false for the year holding Sample's oldest record.
    /// </summary>
    [Theory]
    [InlineData(ReportPeriod.Day, 0, 24, 15, 10, 10, 15, true)]
    [InlineData(ReportPeriod.Week, 0, 7, 0, 20, 30, 2, true)]
    [InlineData(ReportPeriod.Month, 0, 30, 7, 20, 30, 9, true)]
    [InlineData(ReportPeriod.Month, -1, 31, 30, 30, 30, null, true)]
    [InlineData(ReportPeriod.Year, 0, 12, 4, 30, 60, 5, true)]
    [InlineData(ReportPeriod.Year, -1, 12, 11, 40, 40, null, false)]
    public void Report_buckets_each_period(ReportPeriod period, int offset, int buckets, int index, int words, int total, int? current, bool canGoBack)
    {
        var r = new Report(Sample(), period, offset, Now);
        Assert.Equal(buckets, r.Buckets.Length);
        Assert.Equal(words, r.Buckets[index].Words);
        Assert.Equal(total, r.Buckets.Sum(b => b.Words));
        Assert.Equal((total, current, canGoBack), (r.Total.Words, r.CurrentIndex, r.CanGoBack));
    }

    [Fact]
    public void StatsText_titles_axes_details_and_empty_lines()
    {
        var stats = Sample();
        Report R(ReportPeriod p, int offset, DateTime? now = null) => new(stats, p, offset, now ?? Now);
        Assert.Equal(("Hier", "Mardi 9 juin 2026"), StatsText.Title(R(ReportPeriod.Day, -1)));
        Assert.Equal(("Cette semaine", "Du 8 au 14 juin 2026"), StatsText.Title(R(ReportPeriod.Week, 0)));
        Assert.Equal(("La semaine dernière", "Du 1er au 7 juin 2026"), StatsText.Title(R(ReportPeriod.Week, -1)));
        Assert.Equal(("Cette semaine", "Du 29 juin au 5 juillet 2026"), StatsText.Title(R(ReportPeriod.Week, 0, new DateTime(2026, 7, 1))));
        Assert.Equal(("Il y a 26 semaines", "Du 29 décembre 2025 au 4 janvier 2026"), StatsText.Title(R(ReportPeriod.Week, -26, new DateTime(2026, 7, 1))));
        Assert.Equal(("Le mois dernier", "Mai 2026"), StatsText.Title(R(ReportPeriod.Month, -1)));
        Assert.Equal(("Il y a 2 ans", "Année 2024"), StatsText.Title(R(ReportPeriod.Year, -2)));
        var (day, week, month, year) = (R(ReportPeriod.Day, 0), R(ReportPeriod.Week, 0), R(ReportPeriod.Month, 0), R(ReportPeriod.Year, 0));
        // Only some hours and month days get a label, and the others are empty strings. Today's
        // week bucket reads "Auj." in place of a weekday.
        Assert.Equal(["6 h", "", "Auj.", "Lun", "8", "", "Juin", "Févr"],
            [StatsText.Axis(day, 6), StatsText.Axis(day, 7), StatsText.Axis(week, 2), StatsText.Axis(week, 0), StatsText.Axis(month, 7), StatsText.Axis(month, 8), StatsText.Axis(year, 5), StatsText.Axis(year, 1)]);
        Assert.Equal("Lundi 8 juin 2026 · 18 s · 20 mots", StatsText.Detail(week, 0));
        Assert.Equal("De 3 h à 4 h · aucune dictée", StatsText.Detail(day, 3));
        Assert.Equal("Mai 2026 · 30 s · 30 mots", StatsText.Detail(year, 4));
        Assert.Equal("Pas encore de dictée aujourd'hui", StatsText.Empty(day));
        Assert.Equal("Aucune dictée cette semaine-là", StatsText.Empty(R(ReportPeriod.Week, -2)));
        Assert.Equal("Pas encore de dictée cette année", StatsText.Empty(year));
    }

    [Fact]
    public void StatsText_numbers_times_days_pages_and_the_goal()
    {
        // The group separator is read from the Fr culture, not written out, so the expected
        // strings follow whatever that culture uses.
        var space = StatsText.Fr.NumberFormat.NumberGroupSeparator;
        Assert.Equal($"1{space}234", StatsText.Number(1234));
        Assert.Equal(("1 h 05", "12 min"), (StatsText.Time(65), StatsText.Time(12)));
        // Big takes minutes: 0.46 is 27.6 s, shown as "28 s", and 59.4/60 is 59.4 s, shown as "59
        // s". Time(65) gives "1 h 05".
        Assert.Equal(("28 s", "1 h 05", "59 s"), (StatsText.Big(0.46), StatsText.Big(65), StatsText.Big(59.4 / 60)));
        // 840 for 2 journées and 630 for 1,5 both work out to 420 per journée. Any count under 2
        // takes the singular.
        Assert.Equal(("2 journées", "1,5 journée", "0 journée"), (StatsText.Days(840), StatsText.Days(630), StatsText.Days(10)));
        // 300 per page: 100 shows as 0 and 600 as 2.
        Assert.Equal(("0 page", "1 page", "2 pages"), (StatsText.Pages(100), StatsText.Pages(300), StatsText.Pages(600)));
        Assert.Equal($"Ton objectif du jour : 1{space}000 mots", DailyGoal.Goal);
    }

    // ---------- Stats sync ----------

    const string Put = "rest/v1/rpc/poser_stats_jour";
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own directory for
    /// pending.json and others.json.
    /// </summary>
    readonly string dir = Fx.TempDir();

    /// <summary>
    /// Builds a StatsSync for device "dev-a" with a token provider that defaults to "tok". Its
    /// Delay is one hour, far beyond the test's run.
    /// </summary>
    StatsSync Sync(FakeHttp http, Func<string, DayPayload?> readDay, Func<bool, Task<string?>>? token = null) =>
        new(http.Client(), "dev-a", token ?? (_ => Task.FromResult<string?>("tok")), readDay,
            Path.Combine(dir, "pending.json"), Path.Combine(dir, "others.json")) { Delay = TimeSpan.FromHours(1) };

    static DayPayload Day(string key, int words) => new(key, words, 1, 3, new JsonObject { ["9"] = new JsonObject { ["m"] = words, ["d"] = 1, ["s"] = 3 } });

    /// <summary>
    /// The PUT path answers with put(body). Every other path answers with an empty list, which is
    /// what a pull reads.
    /// </summary>
    static FakeHttp Server(Func<string, string> put) => new((path, body) => (200, path == Put ? put(body) : "[]"));

    [Fact]
    public async Task Flush_sends_a_day_unqueues_it_and_pulls()
    {
        var http = Server(_ => """{"ok":true}""");
        using var sync = Sync(http, k => Day(k, 12));
        sync.MarkChanged(new DateTime(2026, 6, 2, 10, 0, 0));
        Assert.Equal(["2026-06-02"], sync.Pending);
        Assert.True(await sync.Flush());
        Assert.Empty(sync.Pending);
        // The PUT body takes its totals and hours from readDay. The pull that follows is sent to
        // lire_stats_autres.
        Assert.Equal("""{"p_app":"albeza","p_device_hash":"dev-a","p_jour":"2026-06-02","p_mots":12,"p_dictees":1,"p_secondes":3,"p_heures":{"9":{"m":12,"d":1,"s":3}}}""", http.Seen[0].Body);
        Assert.Equal(("rest/v1/rpc/lire_stats_autres", """{"p_app":"albeza","p_device_hash":"dev-a"}"""), (http.Seen[1].Path, http.Seen[1].Body));
        // The emptied queue is also written back to pending.json.
        Assert.Equal("[]", File.ReadAllText(Path.Combine(dir, "pending.json")));
    }

    [Fact]
    public async Task A_day_changed_while_sending_is_sent_again()
    {
        var http = Server(_ => """{"ok":true}""");
        var reads = 0;
        // readDay returns 1 the first time and 2 after that, so the day differs between reads. The
        // expected PUTs carry 1 and then 2, and the queue ends empty.
        using var sync = Sync(http, k => Day(k, ++reads < 2 ? 1 : 2));
        sync.MarkChanged(new DateTime(2026, 6, 2));
        await sync.Flush();
        Assert.Equal([1, 2], http.Seen.Where(s => s.Path == Put).Select(s => JsonDocument.Parse(s.Body).RootElement.GetProperty("p_mots").GetInt32()));
        Assert.Empty(sync.Pending);
    }

    [Theory]
    [InlineData("jour", true)]
    [InlineData("quantite", true)]
    [InlineData("heures", true)]
    [InlineData("autre", false)]
    public async Task A_lasting_refusal_drops_the_day_and_any_other_keeps_the_queue(string reason, bool dropped)
    {
        // Only the earlier day is refused. With the kept reason the count is one PUT, so sending
        // starts at the earlier day and stops there. Pending stays in day order.
        var http = Server(body => body.Contains("2026-06-01") ? $$"""{"ok":false,"raison":"{{reason}}"}""" : """{"ok":true}""");
        using var sync = Sync(http, k => Day(k, 1));
        sync.MarkChanged(new DateTime(2026, 6, 2));
        sync.MarkChanged(new DateTime(2026, 6, 1));
        Assert.Equal(dropped, await sync.Flush());
        Assert.Equal(dropped ? [] : ["2026-06-01", "2026-06-02"], sync.Pending);
        Assert.Equal(dropped ? 2 : 1, http.Count(Put));
    }

    [Fact]
    public async Task A_401_is_retried_once_with_a_renewed_token()
    {
        var calls = 0;
        var http = new FakeHttp((_, _) => calls++ == 0 ? (401, "{}") : (200, """{"ok":true}"""));
        using var sync = Sync(http, k => Day(k, 1), renew => Task.FromResult<string?>(renew ? "t2" : "t1"));
        sync.MarkChanged(new DateTime(2026, 6, 2));
        Assert.True(await sync.Flush());
        Assert.Equal(["t1", "t2"], http.Seen.Take(2).Select(s => s.Token));
    }

    [Fact]
    public async Task Pull_replaces_the_list_keeps_it_on_an_unreadable_answer_and_Clear_empties_it()
    {
        // "jour" comes back as a timestamp and is cut down to its date.
        var reply = """[{"jour":"2026-06-02T00:00:00","device_hash":"dev-b","mots":5,"dictees":1,"secondes":4,"heures":{"9":{"m":5,"d":1,"s":4}}}]""";
        var http = new FakeHttp((_, _) => (200, reply));
        using var sync = Sync(http, k => Day(k, 1));
        var changed = 0;
        sync.OthersChanged += () => changed++;
        await sync.Pull();
        var day = Assert.Single(sync.Others);
        Assert.Equal(("2026-06-02", "dev-b", 5, 5), (day.Day, day.Device, day.Words, day.Hours["9"].Words));
        reply = "<html>";
        // An unreadable answer leaves the list as it was.
        await sync.Pull();
        Assert.Single(sync.Others);
        // A new instance built on the same directory reads the list back from others.json.
        Assert.Single(Sync(http, k => Day(k, 1)).Others);
        sync.Clear();
        Assert.Empty(sync.Others);
        Assert.False(File.Exists(Path.Combine(dir, "others.json")));
        // OthersChanged is raised by the good Pull and by Clear, not by the failed Pull.
        Assert.Equal(2, changed);
    }

    [Fact]
    public async Task Start_requeues_today_and_yesterday_when_they_hold_counts()
    {
        var http = Server(_ => """{"ok":true}""");
        // Yesterday is given a count of 0, so only today should be queued and sent.
        using var sync = Sync(http, k => Day(k, 3) with { Count = k == "2026-06-01" ? 0 : 1 });
        await sync.Start(new DateTime(2026, 6, 2, 8, 0, 0), timer: false);
        Assert.Contains("\"p_jour\":\"2026-06-02\"", http.Seen.Single(s => s.Path == Put).Body);
        Assert.Empty(sync.Pending);
    }

    [Fact]
    public void DayPayload_clamps_the_day_and_StatsCodec_keeps_only_hours_0_to_23()
    {
        var stats = new Stats();
        stats.Record(new DateTime(2026, 6, 2, 9, 0, 0), 250_000, 90_000.6);
        var p = DayPayload.From(stats, "2026-06-02");
        // The payload totals are capped at 200,000 words and 86,400 seconds. The hours JSON keeps
        // the raw 250,000 and rounds 90,000.6 up to 90,001.
        Assert.Equal((200_000, 1, 86_400, """{"9":{"m":250000,"d":1,"s":90001}}"""), (p.Words, p.Count, p.Seconds, p.Hours.ToJsonString()));
        p = DayPayload.From(stats, "2026-06-03");
        Assert.Equal((0, 0, 0, "{}"), (p.Words, p.Count, p.Seconds, p.Hours.ToJsonString()));

        var hours = new Dictionary<string, Tally>
        {
            ["10"] = new() { Words = 3, Count = 1, Speak = 12.6 }, ["9"] = new() { Words = -2, Count = 1 },
            ["24"] = new() { Words = 1 }, ["x"] = new() { Words = 1 }, ["8"] = new() { Speak = 0.4 },
        };
        // Keys outside 0 to 23 and non-numbers are dropped, and the rest are ordered by number, 9
        // before 10. Negative words become 0 and 12.6 s rounds to 13. Hour 8 rounds to all zeros
        // and is left out.
        Assert.Equal("""{"9":{"m":0,"d":1,"s":0},"10":{"m":3,"d":1,"s":13}}""", StatsCodec.EncodeHours(hours).ToJsonString());
        // "07" becomes "7". "25" is out of range and "3" is not an object, so both are dropped.
        var decoded = StatsCodec.DecodeHours(JsonDocument.Parse("""{"07":{"m":2,"d":1,"s":5},"25":{"m":1},"3":4}""").RootElement);
        Assert.Equal(["7"], decoded.Keys);
        Assert.Equal((2, 1, 5.0), (decoded["7"].Words, decoded["7"].Count, decoded["7"].Speak));
        Assert.Null(StatsCodec.DecodeOthers("{}"));
        Assert.Null(StatsCodec.DecodeOthers("nope"));
        // A negative count or a non-numeric one becomes 0, and a missing device becomes "".
        // Entries with an unreadable day, with no day, or that are not objects are skipped.
        var other = Assert.Single(StatsCodec.DecodeOthers("""[{"jour":"2026-06-02T10:00:00","mots":-3,"dictees":"x"},{"jour":"hier"},5,{"mots":1}]""")!);
        Assert.Equal(("2026-06-02", "", 0, 0, 0), (other.Day, other.Device, other.Words, other.Count, other.Hours.Count));
    }
}
