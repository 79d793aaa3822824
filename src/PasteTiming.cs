namespace AlbeZa.Core;

/// <summary>
/// Décide quand rendre le presse-papier après un collage, en suivant des lectures
/// observées plutôt qu'une durée choisie à l'avance.
///
/// Les durées fixes mènent à deux impasses : une trop courte efface le texte avant
/// que l'autre logiciel ne l'ait lu, une trop longue fait attendre le texte précédent
/// plus que nécessaire. On restaure quand l'app a fini de lire.
/// </summary>
public sealed class PasteTiming
{
    /// <summary>Silence laissé après la dernière lecture avant de restaurer.</summary>
    public static readonly TimeSpan AfterLastRead = TimeSpan.FromSeconds(0.5);
    /// <summary>Jamais de restauration avant cette durée après une lecture observée.</summary>
    public static readonly TimeSpan Earliest = TimeSpan.FromSeconds(1);
    /// <summary>Au-delà, on restaure même si l'app n'a pas fini sa lecture.</summary>
    public static readonly TimeSpan Latest = TimeSpan.FromSeconds(3);

    DateTime sentAt;
    DateTime? lastRead;
    public int Reads { get; private set; }
    public bool Done { get; private set; }
    public PasteTiming(DateTime sentAt) => this.sentAt = sentAt;

    /// <summary>À appeler à chaque lecture du presse-papier observée.</summary>
    public void Read(DateTime at) { lastRead = at; Reads++; }

    /// <summary>Quand on peut restaurer, même si rien n'a encore été observé.</summary>
    public DateTime RestoreAt {
        get {
            var last = lastRead;
            // If no read has been seen, it waits the full 3 s.
            if (last == null) return sentAt + Latest;
            // Restores 0.5 s after the last read, kept between 1 s and 3 s after sending. A read
            // at 0.2 s gives 1 s, and a read at 2.8 s gives 3 s.
            return Min(Max(last.Value + AfterLastRead, sentAt + Earliest), sentAt + Latest);
        }
    }

    public bool Due(DateTime now)
    {
        if (Done || now < RestoreAt) return false;
        // Done latches, so Due returns true only once per paste.
        Done = true;
        return true;
    }

    static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;
    static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;
}
