namespace AlbeZa.Core;

/// <summary>
/// <c>obligatoire.json</c> : la version minimum qui évite une ligne trop
/// vieille, et les nouveautés. Le même JSON sur Windows et sur Mac.
/// </summary>
public sealed record UpdateNotice(string? MinVersion, List<string> Points)
{
    public const string FileName = "obligatoire.json";

    /// <summary>
    /// Returned for any empty, non-object or malformed file, so callers never get null.
    /// </summary>
    public static readonly UpdateNotice None = new(null, new List<string>());

    /// <summary>Nouveautés affichées quand le fichier n'apporte rien.</summary>
    public static readonly string[] FallbackPoints =
    {
        "Mochi apprend les mots que tu corriges",
        "Les noms affichés à l'écran sont bien écrits",
        "Fini le vieux texte collé à la place du nouveau",
    };

    /// <summary>
    /// At most three points from the file; an empty list falls back to the built-in points.
    /// </summary>
    public List<string> Highlights => Points.Count > 0 ? Points.Take(3).ToList() : FallbackPoints.ToList();

    /// <summary>Le texte du fichier, ce qu'il peut y avoir de plus ou rien.</summary>
    public static UpdateNotice Parse(string json)
    {
        // Empty or whitespace text counts as no notice, not as an error.
        if (string.IsNullOrWhiteSpace(json)) return None;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object) return None;
            // A version_min that is not a string is ignored rather than rejected.
            string? min = root.TryGetProperty("version_min", out var m) && m.ValueKind == System.Text.Json.JsonValueKind.String
                ? m.GetString() : null;
            // Non-string entries and entries empty after trimming are dropped.
            List<string> pts = root.TryGetProperty("nouveautes", out var n) && n.ValueKind == System.Text.Json.JsonValueKind.Array
                ? n.EnumerateArray().Where(e => e.ValueKind == System.Text.Json.JsonValueKind.String)
                    .Select(e => e.GetString()!.Trim()).Where(t => t.Length > 0).ToList()
                : new List<string>();
            // A blank minimum becomes null, which keeps IsMandatory false.
            return new UpdateNotice(string.IsNullOrWhiteSpace(min) ? null : min!.Trim(), pts);
        }
        catch (System.Text.Json.JsonException) { return None; }
    }

    /// <summary>L'install est sous <see cref="MinVersion"/> et la MAJ prête l'atteint.</summary>
    /// <param name="installed">Ce qui tourne maintenant.</param>
    /// <param name="ready">Ce qu'on vient de mettre en place sans redémarrer.</param>
    public bool IsMandatory(string installed, string ready)
        => MinVersion is { } min && ready is not null && Compare(installed, min) < 0 && Compare(ready, min) >= 0;

    /// <summary><c>1.6.2</c> avant <c>1.6.10</c>.</summary>
    public static int Compare(string a, string b)
    {
        // Text after '-' or '+' is ignored and non-numeric parts count as 0, so "1.6.2-beta"
        // equals "1.6.2".
        int[] Parts(string v) => v.Split('-', '+')[0].Split('.').Select(x => int.TryParse(x, out var n) ? n : 0).ToArray();
        var pa = Parts(a);
        var pb = Parts(b);
        // Missing parts count as 0, so "1.6" equals "1.6.0"; 1.6.2 vs 1.6.10 compares 2 with 10.
        for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            int c = (i < pa.Length ? pa[i] : 0).CompareTo(i < pb.Length ? pb[i] : 0);
            if (c != 0) return c;
        }
        return 0;
    }
}
