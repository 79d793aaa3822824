namespace AlbeZa.Core;

/// <summary>Ce qui empêche le compte de dicter.</summary>
public enum AccountBlock
{
    /// <summary>
    /// Any of these stops dictation; AccountNotice values only inform the user.
    /// </summary>
    Offline, LicenceInactive, TooManyDevices, BetaOver, NoLicence, Unavailable,
}

/// <summary>Ce qu'on signale au compte sans le bloquer.</summary>
public enum AccountNotice
{
    /// <summary>
    /// Reported to the user while dictation stays allowed.
    /// </summary>
    DeviceRemoved, SessionExpired,
}

/// <summary>Les formules de la licence.</summary>
public enum LicencePlan
{
    Beta, Free, Premium,
}

/// <summary>Ce qui peut arriver à la connexion.</summary>
public enum LoginIssue
{
    /// <summary>
    /// CodeSent is listed with the failures, though it reports that a code was sent.
    /// </summary>
    BadEmail, EmptyPassword, BadCredentials, TooMany, Offline, BadCode, CodeSent, Other,
}

/// <summary>Réponses que l'activation sait donner, pas d'affichage ici.</summary>
public enum Activation
{
    Ok, BadFormat, UnknownKey, InactiveKey, OtherApp, Full, Offline, Failed,
}
