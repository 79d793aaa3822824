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

/// <summary>Une plage du micro, déjà à 16 kHz.</summary>
public interface IPcmSource
{
    /// <summary>
    /// Count and ranges are measured in samples at 16 kHz, whatever rate the microphone records at.
    /// </summary>
    int Count16k { get; }
    float[] Pcm16k(int from, int to);
}
