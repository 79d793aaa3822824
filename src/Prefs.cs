using System.Text.Json.Serialization;

namespace AlbeZa.Core;

/// <summary>
/// Préférences de l'utilisateur, enregistrées en JSON.
/// </summary>
public sealed class Prefs
{
    /// <summary>Langue principale attendue de la dictée. "" = détection automatique.</summary>
    public string Language { get; set; } = "fr";
    /// <summary>Niveau de nettoyage du texte. Remplace le booléen Cleanup.</summary>
    public string CleanupLevel { get; set; } = "medium";

    /// <summary>
    /// Cleanup is not serialized; only CleanupLevel is stored. Setting it true always writes
    /// "medium" and replaces any other level.
    /// </summary>
    [JsonIgnore]
    public bool Cleanup
    {
        get => CleanupLevel != "none";
        set => CleanupLevel = value ? "medium" : "none";
    }
    /// <summary>Sons de l'interface.</summary>
    public bool InterfaceSounds { get; set; } = true;
    public bool MuteWhileDictating { get; set; }
    /// <summary>Mots propres séparés par des virgules.</summary>
    public string Vocabulary { get; set; } = "Mochi, AlbeZa, CleanMochi";
    /// <summary>Code de la langue vers laquelle traduire ("" = désactivée).</summary>
    public string TranslateTo { get; set; } = "";
    /// <summary>Registre choisi par type d'app ("formal"/"normal"/"casual").</summary>
    public Dictionary<string, string> Styles { get; set; } = new();
    public List<Snippet> Snippets { get; set; } = new();
    public int HotkeyVk { get; set; } = Hotkeys.RightCtrl.Vk;
    /// <summary>Ancien réglage des boutons de souris, repris dans SecondHotkeyVk par Migrate.</summary>
    public List<int> MouseButtons { get; set; } = new();
    public bool LaunchAtLogin { get; set; } = true;
    public string Appearance { get; set; } = "auto";
    public bool ShowPill { get; set; } = true;
    public bool ScreenNames { get; set; } = true;
    public bool LearnWords { get; set; } = true;
    public string TranslateKeyTarget { get; set; } = "en";
    public bool MeetingDetect { get; set; } = true;
    public bool MeetingLiveText { get; set; } = true;
    public int HandsFreeKey { get; set; }
    public int EnterKey { get; set; }
    public bool PressEnterCommand { get; set; }
    public string? MicrophoneId { get; set; }
    public string? MicrophoneName { get; set; }
    public double? OverlayLeft { get; set; }
    public double? OverlayTop { get; set; }
    public double? MeetingCardLeft { get; set; }
    public double? MeetingCardTop { get; set; }

    public string? FallbackDeviceId { get; set; }
    public bool AutoCheckUpdates { get; set; } = true;
    /// <summary>Installer les mises à jour sitôt téléchargées.</summary>
    public bool AutoInstallUpdates { get; set; } = true;

    public int WordsDictated { get; set; }
    public bool WhisperMode { get; set; }
    /// <summary>Seconde touche de dictée, touche souris comprise. 0 = non définie.</summary>
    public int SecondHotkeyVk { get; set; }

    public int TranslateHotkeyVk { get; set; }

    /// <summary>Visite guidée du premier lancement, passée jusqu'au bout une fois.</summary>
    public bool TutorialDone { get; set; }

    /// <summary>
    /// Keys are AppKind names. A kind with no stored choice gets its default style.
    /// </summary>
    public string Style(AppKind kind) => Styles.TryGetValue(kind.ToString(), out var s) ? s : Core.AppKinds.DefaultStyle(kind);

    /// <summary>Migre les anciens champs vers le schéma en cours après lecture.</summary>
    public void Migrate()
    {
        // Only the first button is kept, and only when no second hotkey is set. The list is always
        // cleared, so the next Save drops it.
        if (MouseButtons.Count > 0 && SecondHotkeyVk == 0)
            SecondHotkeyVk = Hotkeys.MouseCode(MouseButtons[0]);
        MouseButtons.Clear();
    }

    public static readonly (string Code, string Name)[] TranslateOptions =
    {
        ("", "Désactivée"), ("en", "Anglais"), ("pl", "Polonais"), ("fi", "Finnois"),
        ("no", "Norvégien"), ("de", "Allemand"), ("es", "Espagnol"), ("it", "Italien"),
        ("nl", "Néerlandais"), ("sv", "Suédois"), ("fr", "Français"),
    };

    public static readonly (string Code, string Name)[] LanguageOptions =
    {
        ("fr", "Français"), ("en", "Anglais"), ("es", "Espagnol"), ("de", "Allemand"),
        ("it", "Italien"), ("pt", "Portugais"), ("nl", "Néerlandais"), ("pl", "Polonais"),
        ("", "Détection automatique"),
    };

    /// <summary>
    /// This searches only TranslateOptions. A code not listed there, such as "pt", gets a default
    /// tuple with a null Name, so the code itself is returned.
    /// </summary>
    public static string LanguageName(string code) =>
        TranslateOptions.FirstOrDefault(o => o.Code == code).Name ?? code;

    /// <summary>Serialization options: indented for the user editing the file.</summary>
    static readonly System.Text.Json.JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// A missing file gives defaults, and so does a read, JSON or access error. Other exceptions
    /// propagate.
    /// </summary>
    public static Prefs Load(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                var text = File.ReadAllText(path);
                // A JSON null literal gives defaults instead of null.
                var p = System.Text.Json.JsonSerializer.Deserialize<Prefs>(text, Options) ?? new();
                // The deserializer skips Cleanup, so an old false value is found in the raw text.
                // The match relies on the indented format that Save writes, and a stored
                // CleanupLevel takes precedence.
                if (text.Contains("\"Cleanup\": false") && !text.Contains("CleanupLevel")) p.CleanupLevel = "none";
                p.Migrate();
                return p;
            }
        }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { }
        return new Prefs();
    }

    /// <summary>
    /// IO and access errors are swallowed, so a failed save reports nothing to the caller.
    /// </summary>
    public void Save(string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(this, Options));
            File.Move(tmp, path, overwrite: true);  // écriture atomique
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}

public sealed class Snippet
{
    /// <summary>
    /// With empty defaults, a snippet that lacks a field gets "" instead of null.
    /// </summary>
    public string Trigger { get; set; } = "";
    public string Text { get; set; } = "";
}
