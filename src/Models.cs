namespace AlbeZa.Core;

/// <summary>
/// Tout ce qui est partagé entre Windows et Mac, à la main.
/// Pour le micro (IPcmSource) c'est à l'opposé : chaque plateforme a le sien.
/// </summary>

/// <summary>La machine où tourne l'appli. Windows et Mac y répondent.</summary>
public interface IDeviceInfo
{
    /// <summary>
    /// Each platform supplies its own implementation; shared code only reads these values.
    /// </summary>
    string Hash { get; }
    string Name { get; }
    string OsVersion { get; }
    string AppVersion { get; }
}

/// <summary>Comment écrire la session et le cache dans ce système.</summary>
public interface IAccountStorage
{
    /// <summary>
    /// Each platform decides where the session and licence cache are stored; shared code only goes
    /// through these calls.
    /// </summary>
    StoredSession LoadSession();
    void SaveSession(StoredSession s);
    void DeleteSession();
    LicenceCacheEntry LoadCache();
    void SaveCache(LicenceCacheEntry e);
    void ClearCache();
}

/// <summary>Une plage du micro, déjà à 16 kHz.</summary>
public interface IPcmSource
{
    /// <summary>
    /// Count and ranges are measured in samples at 16 kHz, whatever rate the microphone records at.
    /// </summary>
    int Count16k { get; }
    float[] Pcm16k(int from, int to);
}
