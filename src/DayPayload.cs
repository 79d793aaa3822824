/*
 * Turns one stored day into a bounded record: each total is clamped into a fixed range, and a
 * missing day yields zeros.
 */
using System.Text.Json.Nodes;

namespace AlbeZa.Core;

/// One day as the stats channel carries it, clamped.
public sealed record DayPayload(string Day, int Words, int Count, int Seconds, JsonObject Hours)
{
    public const int MaxWords = 200_000, MaxCount = 20_000, MaxSeconds = 86_400;

    public static DayPayload From(Stats stats, string key)
    {
        if (!stats.Days.TryGetValue(key, out var t))
            return new(key, 0, 0, 0, new JsonObject());
        // Seconds round, then clamp: 90000.4 becomes 86400, and a negative value becomes 0.
        return new(key,
            Math.Clamp(t.Words, 0, MaxWords),
            Math.Clamp(t.Count, 0, MaxCount),
            (int)Math.Clamp(Math.Round(t.Speak), 0, MaxSeconds),
            StatsCodec.EncodeHours(t.Hours));
    }
}
