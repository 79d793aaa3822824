namespace AlbeZa.Core;

/// <summary>
/// Erreur du service de transcription, typée pour que l'appelant raisonne sur Failure
/// au lieu de comparer des chaînes du corps.
/// </summary>
public sealed class RelayException : Exception
{
    /// <summary>Message montré à l'utilisateur pour un échec.</summary>
    public static string Describe(RelayFailure f, string code, int status) => f switch
    {
        RelayFailure.NotConnected => "Connecte-toi à AlbeZa",
        RelayFailure.DailyLimit => "Limite du jour atteinte",
        RelayFailure.Busy => "Trop de demandes, réessaie dans un instant",
        RelayFailure.TooLong => "Trop long pour être envoyé",
        RelayFailure.Refused => code switch
        {
            "beta_terminee" => "Cette version a pris fin",
            "mac_inconnu" => "Ce PC n'est plus rattaché à ton compte",
            _ => "Licence inactive",
        },
        RelayFailure.Offline => "Pas de connexion",
        _ => $"Le service n'a pas répondu ({status})",
    };

    /// <summary>
    /// Message is the Describe text, so it can be shown as is. Code changes the text only for
    /// Refused, and Status appears only in the fallback for unlisted failures.
    /// </summary>
    public RelayException(RelayFailure failure, string code, int status)
        : base(Describe(failure, code, status))
    { Failure = failure; Code = code; Status = status; }

    public RelayFailure Failure { get; }
    /// <summary>Code brut du corps, pour l'affichage : les appelants raisonnent sur Failure.</summary>
    public string Code { get; }
    public int Status { get; }
}
