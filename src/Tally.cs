namespace AlbeZa.Core;

/// Dictated words, dictations and seconds spoken, with the typing time saved.
public class Tally
{
    public int Words { get; set; }
    public int Count { get; set; }

    /// spoken seconds; typing is counted at 50 words a minute
    public double Speak { get; set; }
    /// <summary>
    /// Saved is in minutes: 100 words over 60 s spoken is 2 − 1 = 1 minute; never negative.
    /// </summary>
    public double Saved => Math.Max(0, Words / 50.0 - Speak / 60.0);
    /// <summary>
    /// 100 words over 30 s gives 200; zero speaking time gives 0, avoiding a division by zero.
    /// </summary>
    public int Wpm => Speak > 0 ? (int)Math.Round(Words / (Speak / 60.0)) : 0;

    public void Add(Tally t)
    {
        Words += t.Words; Count += t.Count; Speak += t.Speak;
    }

    /// <summary>
    /// Each field is clamped at zero separately, so subtracting more than was added leaves 0.
    /// </summary>
    public void Subtract(Tally t)
    {
        Words = Math.Max(0, Words - t.Words);
        Count = Math.Max(0, Count - t.Count);
        Speak = Math.Max(0, Speak - t.Speak);
    }
}

public sealed class DayTally : Tally
{
    public Dictionary<string, Tally> Hours { get; set; } = [];
    public Dictionary<string, Tally> Apps { get; set; } = [];
}
