namespace AlbeZa.Core;

// Proper nouns from OCR'd screenshots: the words speech recognition gets wrong.
public static class ScreenNames
{
    public const int MaxElements = 600;
    public const int MaxChars = 20_000;
    public const int MaxChildren = 80;
    public static readonly TimeSpan MaxTime = TimeSpan.FromMilliseconds(300);

    // Common words, weekdays and months, never taken for names.
    private static readonly HashSet<string> Stop = [
        "je", "tu", "il", "elle", "on", "nous", "vous", "ils", "elles", "le", "la", "les",
        "un", "une", "des", "ce", "cette", "the", "this", "that", "you", "and", "for",
        "not", "new", "all", "ok", "pdf", "url", "http", "https", "www",
        "lundi", "mardi", "mercredi", "jeudi", "vendredi", "samedi", "dimanche",
        "janvier", "février", "mars", "avril", "mai", "juin", "juillet", "août",
        "septembre", "octobre", "novembre", "décembre",
        "monday", "tuesday", "wednesday", "thursday", "friday", "saturday", "sunday",
        "today", "yesterday", "aujourd'hui", "hier"];
    private const string Trim = ".,;:!?()[]{}«»\"'’“”@#*_";

    /// Proper nouns in OCR'd text: internal capitals (AlbeZa), letters mixed with
    /// digits, short all-caps words, or a capitalized word that does not open a sentence
    /// (unless the line is short or the word ends with a colon). Known words excluded;
    /// the 25 most frequent, ties in order of appearance.
    public static List<string> Names(string text, IEnumerable<string> known)
    {
        // Known words are compared in lower case, so any casing in the list excludes the name.
        var knownLower = known.Select(k => k.ToLowerInvariant()).ToHashSet();
        var count = new Dictionary<string, int>();
        var order = new List<string>();
        foreach (var line in text.Split('\n'))
        {
            bool first = true;
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            bool shortLine = words.Length <= 3;
            foreach (var word in words)
            {
                var w0 = word.TrimEnd('\r');
                if (w0.Length == 0)
                {
                    continue;
                }

                var firstWord = first;
                // The next word opens a sentence when this one ends with . ! ? or :, checked
                // before trimming punctuation.
                first = ".!?:".Contains(w0[^1]);
                var w = w0.Trim(Trim.ToCharArray());
                // Length is measured after trimming; "(Al)" trims to "Al", 2 letters, and is
                // skipped.
                if (w.Length < 3 || w.Length > 30 || !char.IsLetterOrDigit(w[0]))
                {
                    continue;
                }

                var letters = w.Where(char.IsLetter).ToList();
                if (letters.Count == 0)
                {
                    continue;
                }

                var upper = letters.Count(char.IsUpper);
                // Camel requires a capital past the first character and at least one lowercase
                // letter, so "AlbeZa" counts but "NASA" does not.
                bool camel = upper >= 2 && upper < letters.Count && w.Skip(1).Any(char.IsUpper);
                bool mixed = w.Any(char.IsDigit) && w.Any(char.IsLetter); // C3PO
                // All-caps counts only up to 5 letters: "NASA" is kept, "BONJOUR" is not.
                bool all = upper == letters.Count && letters.Count <= 5;
                bool cap = char.IsUpper(w[0]) && upper == 1
                    && (!firstWord || shortLine || w0.EndsWith(':'));
                if (!(camel || mixed || all || cap) || Stop.Contains(w.ToLowerInvariant())
                    || knownLower.Contains(w.ToLowerInvariant()))
                {
                    continue;
                }

                // Counting is case-sensitive, so "Paris" and "PARIS" are tallied as two separate
                // names.
                if (!count.ContainsKey(w))
                {
                    order.Add(w);
                    count[w] = 0;
                }

                count[w]++;
            }
        }

        // The index from order breaks ties by first appearance; at most 25 names return.
        return [.. order.Select((w, i) => (w, i)).OrderByDescending(x => count[x.w]).ThenBy(x => x.i)
            .Take(25).Select(x => x.w)];
    }
}
