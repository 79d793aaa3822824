namespace AlbeZa.Core;

/// <summary>Classe l'app au premier plan par type, d'après le nom du processus et le titre de la fenêtre.</summary>
public static class AppKinds
{
    /// <summary>Registre par défaut d'un type d'app quand l'utilisateur n'en a pas choisi.</summary>
    public static string DefaultStyle(this AppKind k) => k switch { AppKind.Messages => "casual", AppKind.Email => "formal", _ => "normal" };

    /// <summary>
    /// Entries must be lowercase and have no ".exe", because they are compared for equality with
    /// the normalized process name.
    /// </summary>
    public static readonly string[] Chat = { "whatsapp", "discord", "telegram", "slack", "signal", "messenger", "ms-teams", "teams" };
    public static readonly string[] Mail = { "outlook", "olk", "hxoutlook", "thunderbird", "mailspring", "em client", "mailbird" };
    public static readonly string[] Browsers = {
        "chrome", "msedge", "firefox", "brave", "opera", "vivaldi", "arc", "zen",
    };
    /// <summary>Titres de navigateur sur messagerie web.</summary>
    public static readonly string[] WebMail = { "gmail", "outlook", "proton mail", "yahoo mail", "icloud mail", "zimbra", "roundcube" };

    /// <summary>Titres de navigateur sur messagerie instantanée web.</summary>
    public static readonly string[] WebChat = {
        "whatsapp", "messenger", "slack", "discord", "telegram", "microsoft teams",
        "google chat", "messagerie | linkedin", "messaging | linkedin",
    };

    public static AppKind Of(string process, string? windowTitle = null)
    {
        // A null process counts as empty, and "Slack.EXE" becomes "slack".
        var p = (process ?? "").ToLowerInvariant();
        if (p.EndsWith(".exe")) p = p[..^4];
        if (Chat.Contains(p)) return AppKind.Messages;
        if (Mail.Contains(p)) return AppKind.Email;
        // Window titles are read only for browsers and matched by substring. A browser with no
        // title is Other.
        if (Browsers.Contains(p) && windowTitle != null)
        {
            var t = windowTitle.ToLowerInvariant();
            // Mail is tested first, so a title that matches both lists is Email.
            if (WebMail.Any(t.Contains)) return AppKind.Email;
            if (WebChat.Any(t.Contains)) return AppKind.Messages;
        }
        return AppKind.Other;
    }
}
