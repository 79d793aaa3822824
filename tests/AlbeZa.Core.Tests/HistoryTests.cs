/*
 * Tests HistoryStore on a fresh temp folder per test instance. It uses a Stats object the store
 * keeps up to date and a save callback that counts writes. The tests cover how Add, Update and
 * Delete keep the per-day word and dictation counts balanced, what Purge keeps and removes, and
 * how an unreadable history file is handled. They also check the texts Dictation gives for failed
 * entries.
 */
using AlbeZa.Core;

namespace AlbeZa.Core.Tests;

public class HistoryTests
{
    /// <summary>
    /// A fixed local time makes purge ages and the day key used by Stats predictable.
    /// </summary>
    static readonly DateTime Now = new(2026, 6, 2, 12, 0, 0);
    readonly string dir = Fx.TempDir();
    readonly Stats stats = new();
    int saves;

    /// <summary>
    /// Each call builds a new store on the same folder, so a second store can Load what the first
    /// one wrote.
    /// </summary>
    HistoryStore Store() => new(dir, stats, () => saves++);

    [Fact]
    public void Add_Delete_and_Update_keep_the_stats_balanced()
    {
        var store = Store();
        var ok = new Dictation { Date = Now, Text = "un deux trois", Seconds = 4, AppName = "Word" };
        // A failed entry adds neither words nor a dictation, so after both Adds the stats show 3
        // words and 1 dictation.
        var failed = new Dictation { Date = Now.AddMinutes(-1), Text = "perdu", Status = "failed", Failure = Dictation.DailyLimit };
        store.Add(failed);
        store.Add(ok);
        // Items puts the most recently added entry first.
        Assert.Equal([ok.Id, failed.Id], store.Items.Select(d => d.Id));
        Assert.Equal((3, 1), (stats.On(Now).Words, stats.On(Now).Count));
        // Updating the failed Id with a recovered text counts it at last: 3 + 2 = 5 words, 2
        // dictations.
        store.Update(new Dictation { Id = failed.Id, Date = failed.Date, Text = "réparé enfin", Recovered = Now });
        Assert.Equal((5, 2), (stats.On(Now).Words, stats.On(Now).Count));
        // Cutting the text to one word takes the day down to 1 + 2 = 3 words and the app's words
        // to 1.
        store.Update(new Dictation { Id = ok.Id, Date = ok.Date, Text = "un", AppName = "Word" });
        Assert.Equal((3, 2, 1), (stats.On(Now).Words, stats.On(Now).Count, stats.Days["2026-06-02"].Apps["Word"].Words));
        // A new Id makes Update add the entry; with the oldest date it lands last. The day now
        // holds 5 words and 3 dictations.
        store.Update(new Dictation { Date = Now.AddMinutes(-30), Text = "plus vieux" });
        Assert.Equal(("plus vieux", 3), (store.Items[^1].Text, store.Items.Count));
        // Removing the one-word entry leaves 4 words and 2 dictations.
        store.Delete(ok.Id);
        Assert.Equal((4, 2), (stats.On(Now).Words, stats.On(Now).Count));
        var reloaded = Store();
        reloaded.Load();
        Assert.Equal(store.Items.Select(d => d.Id), reloaded.Items.Select(d => d.Id));
        // Six saves match the six Add, Update and Delete calls.
        Assert.Equal(6, saves);
    }

    [Fact]
    public void Purge_keeps_notes_and_recoveries_and_sweeps_audio()
    {
        var store = Store();
        // Adds an entry dated hoursAgo before Now; recoveredAgo sets Recovered the same way.
        Dictation Entry(double hoursAgo, bool note = false, string? status = null, double? recoveredAgo = null)
        {
            var d = new Dictation { Date = Now.AddHours(-hoursAgo), Text = "x", Note = note, Status = status, Recovered = recoveredAgo is { } r ? Now.AddHours(-r) : null };
            store.Add(d);
            return d;
        }
        // For an entry, KeepAudio names the file after its Id; for null, a loose file with the
        // given name is written. Either file is then backdated.
        string Audio(Dictation? d, string name, double hoursOld)
        {
            var file = d is null ? name : store.KeepAudio([1, 2], d.Id)!;
            File.WriteAllBytes(Path.Combine(store.AudioDir, file), [1]);
            File.SetLastWriteTime(Path.Combine(store.AudioDir, file), Now.AddHours(-hoursOld));
            if (d is not null) d.Audio = file;
            return file;
        }
        var old = Entry(3);
        var fresh = Entry(1);
        var note = Entry(3, note: true);
        Entry(3, note: true, status: "failed");
        var recovering = Entry(3);
        var recovered = Entry(3, recoveredAgo: 1);
        store.BeginRecovery(recovering.Id);
        Assert.Equal(old.Id + ".wav", Audio(old, "", 0));
        Assert.Equal(Path.Combine(store.AudioDir, old.Id + ".wav"), store.AudioPath(old));
        Audio(fresh, "", 8 * 24);
        var kept = new[] { Audio(note, "", 3), Audio(recovering, "", 8 * 24) };
        Audio(null, "orpheline.wav", 3);
        Audio(null, "recente.wav", 1);

        // Purge reports two removed entries: the plain one three hours old and the failed note.
        // The one an hour old stays, as do the ordinary note, the one under recovery and the one
        // recovered an hour ago.
        Assert.Equal(2, store.Purge(Now));
        // Reversing Items gives the order in which the surviving entries were added.
        Assert.Equal([fresh.Id, note.Id, recovering.Id, recovered.Id], store.Items.Select(d => d.Id).Reverse());
        // The audio of the removed entry goes. So do the eight-day-old audio of the fresh entry
        // and the three-hour-old orphan. The note's file, the file of the entry under recovery and
        // the recent orphan stay.
        Assert.Equal(kept.Append("recente.wav").Order(), Directory.GetFiles(store.AudioDir).Select(Path.GetFileName).Order());
        Assert.Null(store.AudioPath(fresh));
        // AudioPath is null once the file is swept and for an entry that never had audio.
        Assert.Null(store.AudioPath(new Dictation()));
    }

    [Fact]
    public void An_unreadable_history_file_is_set_aside()
    {
        var file = Path.Combine(dir, "history.json");
        // Malformed JSON makes Load fail to read the history file.
        File.WriteAllText(file, "[{");
        var store = Store();
        store.Load();
        Assert.Empty(store.Items);
        Assert.False(File.Exists(file));
        // The bad file is renamed to a history-illisible-* name with its content untouched, and
        // the store starts empty.
        Assert.Equal("[{", File.ReadAllText(Assert.Single(Directory.GetFiles(dir, "history-illisible-*.json"))));
    }

    [Fact]
    public void FailedLabel_tells_the_limit_reset_at_the_next_utc_midnight()
    {
        // Late evening local time: the reset is the next UTC midnight after the dictation date.
        var d = new Dictation { Date = new DateTime(2026, 6, 2, 23, 30, 0, DateTimeKind.Local), Text = "a b", Status = "failed", Failure = Dictation.DailyLimit };
        var reset = Dictation.LimitReset(d.Date);
        Assert.Equal(d.Date.ToUniversalTime().Date.AddDays(1), reset.ToUniversalTime());
        // Just before the reset the label speaks of a reset to come; from the reset on it says the
        // reset is done.
        Assert.Equal($"Limite du jour atteinte. Remise à zéro à {reset:HH:mm}.", d.FailedLabel(reset.AddMinutes(-1)));
        Assert.Equal($"Limite du jour atteinte. Remise à zéro faite à {reset:HH:mm}.", d.FailedLabel(reset));
        Assert.Equal("Dictée annulée.", new Dictation { Status = "dismissed" }.FailedLabel(Now));
        Assert.Equal("Le service n'a pas répondu.", new Dictation { Status = "failed" }.FailedLabel(Now));
        // A failed dictation reports zero words and is not Ok, which is why the stats skip it.
        Assert.Equal((0, false), (d.Words, d.Ok));
        // Reason maps a RelayFailure to the failure text stored on the dictation.
        Assert.Equal(Dictation.DailyLimit, Dictation.Reason(new RelayException(RelayFailure.DailyLimit, "", 403)));
        Assert.Equal("Pas de connexion", Dictation.Reason(new RelayException(RelayFailure.Offline, "", 0)));
    }
}
