namespace AlbeZa.Core;

public sealed class StoredSession
{
    /// <summary>Access Token (expire vite, TTL ~1h par défaut).</summary>
    public string AccessToken { get; set; } = "";
    /// <summary>Refresh Token.</summary>
    public string RefreshToken { get; set; } = "";
    /// <summary>Heure à laquelle l'Access Token expire.</summary>
    public DateTimeOffset ExpiresAt { get; set; }
    public string Email { get; set; } = "";
    public string UserId { get; set; } = "";
    /// <summary>Prénom issu des métadonnées utilisateur.</summary>
    public string? FirstName { get; set; }

    /// <summary>Compose une session depuis la réponse Auth :
    /// email/user/prénom retombent sur la précédente en cas d'absence
    /// (refresh ne les renvoie pas toujours).</summary>
    public static StoredSession From(Backend.SessionBody b, string fallbackEmail,
        StoredSession? previous, DateTimeOffset now)
    {
        // Blank or whitespace-only first names are treated as absent, so a refresh reply without
        // metadata keeps the previous first name instead of wiping it.
        var firstName = b.user?.user_metadata?.prenom?.Trim();
        // Tokens always come from the new reply, while e-mail and user id fall back to the
        // previous session, then to the fallback e-mail or an empty id.
        return new StoredSession
        {
            AccessToken = b.access_token,
            RefreshToken = b.refresh_token,
            ExpiresAt = now.AddSeconds(b.expires_in ?? 3600),
            Email = b.user?.email ?? previous?.Email ?? fallbackEmail,
            UserId = b.user?.id ?? previous?.UserId ?? "",
            FirstName = string.IsNullOrEmpty(firstName) ? previous?.FirstName : firstName,
        };
    }
}

/// <summary>
/// Last verified licence, kept so the plan can be known without checking again; the plan defaults
/// to "beta".
/// </summary>
public sealed class LicenceCacheEntry
{
    public string User { get; set; } = "";
    public string Plan { get; set; } = "beta";
    public DateTimeOffset VerifiedAt { get; set; }
    public string? DeviceId { get; set; }
    public string? Key { get; set; }
    public string? LicenceId { get; set; }
    public int? MaxDevices { get; set; }
}

/// <summary>Port de persistance du compte : session et cache de licence.</summary>
public interface IAccountStorage
{
    StoredSession? LoadSession();
    void SaveSession(StoredSession s);
    void DeleteSession();
    LicenceCacheEntry? LoadCache();
    void SaveCache(LicenceCacheEntry e);
    void ClearCache();
}

/// <summary>
/// In-memory storage: nothing survives the process, and saved objects are kept by reference, not
/// copied.
/// </summary>
public sealed class MemoryAccountStorage : IAccountStorage
{
    public StoredSession? Session;
    public LicenceCacheEntry? Cache;
    public StoredSession? LoadSession() => Session;
    public void SaveSession(StoredSession s) => Session = s;
    public void DeleteSession() => Session = null;
    public LicenceCacheEntry? LoadCache() => Cache;
    public void SaveCache(LicenceCacheEntry e) => Cache = e;
    public void ClearCache() => Cache = null;
}

/// <summary>État du compte.</summary>
public abstract record AccountState
{
    /// <summary>Vérification en cours.</summary>
    public sealed record Checking : AccountState;

    /// <summary>Non connecté. <paramref name="Notice"/> explique pourquoi une
    /// reconnexion a été exigée.</summary>
    public sealed record SignedOut(AccountNotice? Notice = null) : AccountState;

    /// <summary>
    /// FirstName is non-null here, unlike in StoredSession, so a missing first name must be
    /// replaced before building this state.
    /// </summary>
    public sealed record Connected(LicencePlan Plan, string Email, string FirstName) : AccountState;

    /// <summary>Compte bloqué, avec le nombre de postes autorisés.</summary>
    public sealed record Blocked(AccountBlock Block, int MaxDevices = 1) : AccountState;
}
