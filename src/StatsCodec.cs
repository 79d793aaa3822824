/*
 * Converts per-hour tallies to and from JSON for the stats sync, using short keys m, d and s for
 * words, count and speak. Hour keys outside 0–23 are dropped both ways. DecodeOthers returns null
 * rather than an empty list when the reply is unreadable or not an array.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlbeZa.Core;

/// <summary>
/// Format de fil de la synchro des chiffres : les 24 heures du jour, une clé par heure.
/// </summary>
public static class StatsCodec
{
    /// <summary>Le JSON des 24 heures, les nuls omis.</summary>
    public static JsonObject EncodeHours(IReadOnlyDictionary<string, Tally> hours)
    {
        JsonObject o = new JsonObject();
        // Sorting by numeric value puts "2" before "10". Keys that do not parse get 99, so they
        // sort last and are then skipped below. JsonObject keeps insertion order, so the output is
        // in hour order.
        foreach (KeyValuePair<string, Tally> kv in hours.OrderBy(kv => int.TryParse(kv.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out int h) ? h : 99))
        {
            // The key is rewritten from the parsed value, so "07" is stored as "7". If two keys
            // normalize to the same hour, the later one overwrites the earlier.
            if (!int.TryParse(kv.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out int h) || h < 0 || h > 23) continue;
            Tally t = kv.Value;
            // An hour with Words 0, Count 0 and Speak 0.4 is omitted, since 0.4 would round to 0
            // anyway.
            if (t.Words <= 0 && t.Count <= 0 && t.Speak < 0.5) continue;
            // Math.Round rounds halves to even, so 2.5 becomes 2. Negative values are clamped to
            // 0.
            o[h.ToString(CultureInfo.InvariantCulture)] = new JsonObject { ["m"] = Math.Max(0, t.Words), ["d"] = Math.Max(0, t.Count), ["s"] = (int)Math.Max(0, Math.Round(t.Speak)) };
        }
        return o;
    }

    /// <summary>Les clés autres que 0 à 23 ne comptent pas.</summary>
    public static Dictionary<string, Tally> DecodeHours(JsonElement e)
    {
        Dictionary<string, Tally> o = [];
        if (e.ValueKind != JsonValueKind.Object) return o;
        foreach (JsonProperty p in e.EnumerateObject())
        {
            if (!int.TryParse(p.Name, NumberStyles.Integer, CultureInfo.InvariantCulture, out int h) || h < 0 || h > 23) continue;
            if (p.Value.ValueKind != JsonValueKind.Object) continue;
            // Speak is read back as a whole number because it is written rounded.
            o[h.ToString(CultureInfo.InvariantCulture)] = new Tally { Words = Int(p.Value, "m"), Count = Int(p.Value, "d"), Speak = Int(p.Value, "s") };
        }
        return o;
    }

    /// <summary>Une réponse illisible est inconnue, pas vide : null, pour que l'afficheur le dise.</summary>
    public static List<RemoteDay>? DecodeOthers(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;
            List<RemoteDay> list = [];
            foreach (JsonElement e in doc.RootElement.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty("jour", out JsonElement day) || day.ValueKind != JsonValueKind.String) continue;
                string jour = day.GetString()!;
                // Longer strings, such as timestamps, are cut to their first ten characters before
                // the key check.
                if (jour.Length > 10) jour = jour[..10];
                if (!Stats.IsKey(jour)) continue;
                list.Add(new RemoteDay
                {
                    Day = jour,
                    Device = e.TryGetProperty("device_hash", out JsonElement d) && d.ValueKind == JsonValueKind.String ? d.GetString()! : "",
                    Words = Int(e, "mots"),
                    Count = Int(e, "dictees"),
                    Seconds = Int(e, "secondes"),
                    Hours = e.TryGetProperty("heures", out JsonElement h) ? DecodeHours(h) : [],
                });
            }
            return list;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Fractions and numbers beyond the int range fail TryGetInt32 and give 0, as do negative
    /// values.
    /// </summary>
    private static int Int(JsonElement o, string name) => o.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i) ? Math.Max(0, i) : 0;
}
