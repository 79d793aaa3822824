namespace AlbeZa.Core;

/// <summary>Raisons d'arrêt du cloud.</summary>
public enum RelayFailure
{
    /// <summary>
    /// Reasons a cloud dictation stops before returning text.
    /// </summary>
    NotConnected, DailyLimit, Busy, TooLong, Refused, Offline, Service,
}
