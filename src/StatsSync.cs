using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace AlbeZa.Core;

/// <summary>
/// La synchro des chiffres : chaque poste envoie ses jours seul à seul sous sa
/// clé, et réclame ceux des autres.
/// <para>
/// Les compteurs locaux ne servent qu'à compter ; "les chiffres que les autres m'envoient"
/// est une liste à part, remplacée tout entière par chaque réponse. Additionner les deux,
/// ou envoyer ce que les autres avaient envoyé, compterait deux fois. La liste des jours
/// à envoyer regroupe ceux qui ont changé (debounce de 3 s) ; un aller-retour échoué la
/// laisse telle quelle. Chaque envoi est renvoyé avant d'être retiré, et les chiffres du
/// fichier sont relus au moment d'envoyer. Un poste sans jeton ne fait rien.
/// </para>
/// </summary>
public sealed class StatsSync : IDisposable
{
    public static readonly TimeSpan PullEvery = TimeSpan.FromMinutes(10);
    private readonly HttpClient http;
    private readonly string deviceHash;
    private readonly string pendingPath, othersPath;
    private readonly Func<bool, Task<string?>> token;
    private readonly Func<string, DayPayload?> readDay;
    private readonly Action<string> log;
    private readonly object gate = new();
    private readonly SortedSet<string> pending = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim sendGate = new(1, 1), pullGate = new(1, 1);
    private System.Threading.Timer? debounce, pullTimer;
    private List<RemoteDay> others;
    private int generation;
    public TimeSpan Delay { get; init; } = TimeSpan.FromSeconds(3);
    public event Action? OthersChanged;

    public StatsSync(HttpClient http, string deviceHash, Func<bool, Task<string?>> token, Func<string, DayPayload?> readDay, string pendingPath, string othersPath, Action<string>? log = null)
    {
        this.http = http; this.deviceHash = deviceHash; this.token = token; this.readDay = readDay;
        this.pendingPath = pendingPath; this.othersPath = othersPath; this.log = log ?? (_ => { });
        foreach (string s in ReadJson<List<string>>(pendingPath) ?? [])
            if (Stats.IsKey(s)) pending.Add(s);
        others = ReadJson<List<RemoteDay>>(othersPath) ?? [];
    }

    public IReadOnlyList<RemoteDay> Others { get { lock (gate) return [.. others]; } }
    public IReadOnlyCollection<string> Pending { get { lock (gate) return [.. pending]; } }

    /// <summary>Ce jour-là change : il sera renvoyé après DELAY.</summary>
    public void MarkChanged(DateTime day)
    {
        lock (gate)
        {
            pending.Add(Stats.Key(day));
            SavePending();
            // One timer is shared by every change, and each call pushes it back by Delay, so a
            // burst of changes ends in a single Flush.
            debounce ??= new System.Threading.Timer(_ => _ = Flush());
            debounce.Change(Delay, System.Threading.Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>Au lancement : les jours du fichier d'abord, puis envoi des attentes.</summary>
    public async Task Start(DateTime now, bool timer = true)
    {
        foreach (DateTime d in new[] { now.Date, now.Date.AddDays(-1) })
        {
            string key = Stats.Key(d);
            // Today and yesterday go back in the queue when their file has counts, so a change
            // made before a crash or exit still gets sent.
            if (readDay(key).Count > 0) lock (gate) pending.Add(key);
        }
        lock (gate) { SavePending(); if (timer) pullTimer ??= new System.Threading.Timer(_ => _ = Pull(), null, PullEvery, PullEvery); }
        // A Flush that sends something already pulls afterwards, so Pull runs here only when
        // nothing was sent.
        if (!await Flush()) await Pull();
    }

    /// <summary>Envoie les jours en attente. true s'il y avait quelque chose à envoyer.</summary>
    public async Task<bool> Flush()
    {
        await sendGate.WaitAsync();
        int sent = 0;
        try
        {
            while (true)
            {
                string? key;
                // The set is ordinal-sorted, so the oldest day goes first.
                lock (gate) key = pending.FirstOrDefault();
                if (key is null) break;
                DayPayload body;
                // When a day can't be read, the loop stops and the day stays queued instead of
                // being dropped.
                try { body = readDay(key)!; } catch (Exception ex) { log($"chiffres : lecture du {key} impossible ({ex.GetType().Name})"); break; }
                (int status, string reply)? call = await Call(t => PutDay(t, body));
                if (call is null) break; // réseau ou jeton : rien n'est perdu, la liste reste telle quelle
                string? why = null;
                if (call.Value.status is >= 200 and < 300 && Ok(call.Value.reply, out why))
                {
                    // Un jour changé depuis reste en attente et repart.
                    DayPayload now = body; try { now = readDay(key)!; } catch (Exception) { }
                    // The day is removed only if the file still holds the numbers that were just
                    // sent. Otherwise it stays queued, and the next pass of the loop sends the
                    // newer figures.
                    if (SameNumbers(now, body)) lock (gate) { pending.Remove(key); SavePending(); }
                    sent++;
                }
                else
                {
                    log($"chiffres : envoi du {key} refusé ({call.Value.status}{(why is null ? "" : ", " + why)})");
                    // These reasons mean the server will never accept this day, so it is dropped
                    // and the loop goes on with the next one. Any other refusal keeps the whole
                    // queue and stops.
                    if (why is "jour" or "quantite" or "heures") { lock (gate) { pending.Remove(key); SavePending(); } continue; } // refus durable : ce jour est abandonné
                    break; // on garde, on réessaiera
                }
            }
        }
        finally { sendGate.Release(); }
        // Pull is called after sendGate is released, so a Pull started by the timer can't hold up
        // sending.
        if (sent > 0) await Pull();
        return sent > 0;
    }

    public async Task Pull()
    {
        // A Pull that finds one already running returns at once rather than waiting.
        if (!await pullGate.WaitAsync(0)) return; // un tirage déjà en cours rendra la même liste
        try
        {
            // The generation is read before the call. If Clear runs during the round trip, the
            // reply belongs to the old key and is thrown away.
            int gen = generation;
            (int status, string reply)? call = await Call(ReadOthers);
            if (call is null) return;
            if (call.Value.status is < 200 or >= 300) { log($"chiffres : lecture des autres appareils refusée ({call.Value.status})"); return; }
            List<RemoteDay>? list = StatsCodec.DecodeOthers(call.Value.reply);
            if (list is null) { log("chiffres : réponse illisible"); return; } // la liste précédente reste
            lock (gate)
            {
                if (gen != generation) return; // la clé a changé pendant le tirage : ces chiffres-là ne sont plus les nôtres
                // The whole list is replaced and never merged, so a day that is missing from the
                // reply also disappears here.
                others = list;
                WriteJson(othersPath, list);
            }
            OthersChanged?.Invoke();
        }
        finally { pullGate.Release(); }
    }

    /// <summary>Nouvelle clé : plus rien à moi dans la liste des autres.</summary>
    public void Clear()
    {
        // Bumping generation makes any Pull still in flight discard its reply. The cache file is
        // deleted so the old figures don't come back on the next start.
        lock (gate) { generation++; others = []; try { File.Delete(othersPath); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
        OthersChanged?.Invoke();
    }

    public void Dispose()
    {
        debounce?.Dispose();
        pullTimer?.Dispose();
    }

    private static bool SameNumbers(DayPayload a, DayPayload b)
        => a.Day == b.Day && a.Words == b.Words && a.Count == b.Count && a.Seconds == b.Seconds
           && a.Hours.ToJsonString() == b.Hours.ToJsonString();

    private sealed record PutBody(string p_app, string p_device_hash, string p_jour, int p_mots, int p_dictees, int p_secondes, JsonNode p_heures);
    private sealed record ReadBody(string p_app, string p_device_hash);

    private HttpRequestMessage PutDay(string tok, DayPayload d)
        => Backend.Request("rest/v1/rpc/poser_stats_jour", null,
            new PutBody("albeza", deviceHash, d.Day, d.Words, d.Count, d.Seconds, d.Hours.DeepClone()), tok);
    private HttpRequestMessage ReadOthers(string tok)
        => Backend.Request("rest/v1/rpc/lire_stats_autres", null, new ReadBody("albeza", deviceHash), tok);

    /// <summary>Un appel avec le jeton ; une seule tentative si le 401 vient d'un jeton périmé.</summary>
    private async Task<(int status, string reply)?> Call(Func<string, HttpRequestMessage> make)
    {
        // The second attempt asks the token source for a fresh token, with attempt == 1 passed as
        // true. A 401 on that second try is returned as it is.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            string? tok;
            try { tok = await token(attempt == 1); }
            catch (Exception ex) { log("chiffres : jeton indisponible (" + ex.GetType().Name + ")"); return null; }
            // Without a token nothing is sent and the queue stays as it was.
            if (tok is null) return null;
            try
            {
                using HttpRequestMessage req = make(tok);
                using CancellationTokenSource cts = new(TimeSpan.FromSeconds(20));
                using HttpResponseMessage resp = await http.SendAsync(req, cts.Token);
                // The body is read even on failure, because the refusal reason is in it.
                string text = await resp.Content.ReadAsStringAsync(cts.Token);
                if (resp.StatusCode == HttpStatusCode.Unauthorized && attempt == 0) continue;
                return ((int)resp.StatusCode, text);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
            { log("chiffres : serveur injoignable (" + ex.GetType().Name + ")"); return null; }
        }
        return null;
    }

    private static bool Ok(string json, out string? reason)
    {
        reason = null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return false;
            if (doc.RootElement.TryGetProperty("raison", out JsonElement r) && r.ValueKind == JsonValueKind.String) reason = r.GetString();
            // Only a literal true counts as success. A reason can be reported even when ok is
            // true.
            return doc.RootElement.TryGetProperty("ok", out JsonElement o) && o.ValueKind == JsonValueKind.True;
        }
        catch (JsonException) { reason = "illisible"; return false; }
    }

    private void SavePending() => WriteJson(pendingPath, pending.ToList());

    private static T? ReadJson<T>(string path) where T : class
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : null; }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    private static void WriteJson<T>(string path, T value)
    {
        // Writing to a .tmp file and then moving it over the target means a crash leaves either
        // the old file or the new one, never half of one. Write errors are ignored, so the queue
        // then lives only in memory.
        try { Directory.CreateDirectory(Path.GetDirectoryName(path)!); string tmp = path + ".tmp"; File.WriteAllText(tmp, JsonSerializer.Serialize(value)); File.Move(tmp, path, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
