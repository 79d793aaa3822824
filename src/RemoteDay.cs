namespace AlbeZa.Core;

/// The wire form of one day on the shared stats channel: the day's total plus the
/// same hour split the report buckets need.
public sealed class RemoteDay
{
    /// <summary>
    /// Expected as yyyy-MM-dd; Stats.Merged ignores anything else.
    /// </summary>
    public string Day { get; set; } = "";
    /// Which install last wrote this day.
    public string Device { get; set; } = "";
    public int Words { get; set; }
    public int Count { get; set; }
    public double Seconds { get; set; }
    /// <summary>
    /// Keyed by hour as text ("0".."23"), the same as the local DayTally.Hours.
    /// </summary>
    public Dictionary<string, Tally> Hours { get; set; } = new();
}
