namespace AlbeZa.Core;

// Une dictée enregistrée. Les dictées ratées comptent aussi : chacune doit atterrir quelque part.
public sealed class Dictation {
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime Date { get; set; }
    public string Text { get; set; } = "";
    public string Raw { get; set; } = "";
    public double Seconds { get; set; }
    public string AppName { get; set; } = "";   // la fenêtre où s'est tapé le texte
    /// <summary>
    /// Ok is true for both null and "ok", so older entries without a status still count as
    /// successes.
    /// </summary>
    public string? Status { get; set; }         // null/"ok" = réussie ; sinon l'échec (par exemple dismissed)
    public string? Failure { get; set; }        // détail de l'échec réparable à distance : "plafond_jour"
    public string? Audio { get; set; }          // fichier audio de la dictée, pour rejouer la réparation
    public string? Translated { get; set; }
    public bool? Note { get; set; }
    public string? Transform { get; set; }
    public DateTime? Recovered { get; set; }

    /// <summary>
    /// This value is stored in Failure, so renaming it would stop entries already saved on disk
    /// from being recognised as quota failures.
    /// </summary>
    public const string DailyLimit = "plafond_jour";

    public bool IsNote => Note == true;

    // Ce qui distingue un échec du quota des autres : l'action de réparation y est proposée.
    public static string Reason(Exception e) => e is RelayException { Failure: RelayFailure.DailyLimit } ? DailyLimit : e.Message;
    public bool Ok => Status is null or "ok";
    /// <summary>
    /// Failed dictations always count zero words, whatever Text holds.
    /// </summary>
    public int Words => Ok
        ? Text.Split(null as char[], StringSplitOptions.RemoveEmptyEntries).Length
        : 0;
    // Remise à zéro du compteur d'aujourd'hui : minuit UTC, rendu en heure locale.
    public static DateTime LimitReset(DateTime local) {
        // The quota resets at the next UTC midnight. For example, at UTC+2 a dictation at 23:30
        // local, 21:30 UTC, resets at 02:00 local the next day.
        DateTime utc = local.ToUniversalTime();
        return DateTime.SpecifyKind(utc.Date.AddDays(1), DateTimeKind.Utc).ToLocalTime();
    }

    public string FailedLabel(DateTime now) {
        if (Status == "dismissed") return "Dictée annulée.";
        if (Failure == DailyLimit) {
            DateTime reset = LimitReset(Date);
            string clock = reset.ToString("HH:mm");
            // The reset is computed from the dictation's date, so once it has passed the label
            // switches to the past tense.
            return now < reset
                ? $"Limite du jour atteinte. Remise à zéro à {clock}."
                : $"Limite du jour atteinte. Remise à zéro faite à {clock}.";
        }
        return "Le service n'a pas répondu.";
    }
}
