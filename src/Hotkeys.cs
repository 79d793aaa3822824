/*
 * Lists the keys and mouse buttons that can start recording, with their labels. Keys use Windows
 * virtual-key codes, and mouse buttons are encoded as 1000 plus the button number.
 */
namespace AlbeZa.Core;

// Touche d'enregistrement. Les vk sont les codes virtuels Windows réels.
public sealed record HotkeyDef(int Vk, string Label, bool IsModifier, string? Warning = null) {
    /// <summary>
    /// In the pattern, "and" binds tighter than "or", so this matches codes 91–92 and 164–165.
    /// </summary>
    public bool NeedsMask => Vk is >= Hotkeys.VkLWin and <= Hotkeys.VkRWin or >= Hotkeys.VkLMenu and <= Hotkeys.VkRMenu;  // touches Win et Alt
}

public static class Hotkeys {
    public const int VkRControl = 163, VkLControl = 162, VkRMenu = 165, VkLMenu = 164,
                     VkRShift = 161, VkRWin = 92, VkLWin = 91, VkApps = 93, VkCapital = 20,
                     VkInsert = 45, VkPause = 19, VkF13 = 124;

    public static readonly HotkeyDef RightCtrl = new(VkRControl, "Ctrl droit", true);
    public static readonly HotkeyDef[] Choices = {
        RightCtrl,
        new(VkRMenu, "Alt droit (AltGr)", true, "En AZERTY, AltGr sert à taper @, # et €."),
        new(VkRShift, "Maj droite", true),
        new(VkApps, "Touche Menu", false, "Absente de beaucoup de portables."),
        new(VkInsert, "Inser", false),
        new(VkPause, "Pause", false),
        new(VkF13, "F13 (touche de macro)", false),
    };

    /// <summary>
    /// An unknown code falls back to right Ctrl, so Label always finds a text.
    /// </summary>
    public static HotkeyDef ByVk(int vk) => Choices.FirstOrDefault(c => c.Vk == vk) ?? RightCtrl;

    // Les boutons de souris gardent 1000+index : un code que le clavier ne peut pas fabriquer.
    public static int MouseCode(int button) => 1000 + button;
    /// <summary>
    /// Only codes 1001 to 1009 count as mouse buttons, so MouseCode(0) and buttons above 9 are not
    /// recognised.
    /// </summary>
    public static bool IsMouse(int code) => code > 1000 && code < 1010;

    /// <summary>
    /// Code 0 means no key is chosen.
    /// </summary>
    public static string Label(int code) => code == 0 ? "Aucune" : IsMouse(code) ? MouseLabel(code - 1000) : ByVk(code).Label;

    public static IEnumerable<(int Code, string Label)> AllCodes() =>
        Choices.Select(c => (c.Vk, c.Label)).Concat(new[] { 4, 5, 3 }.Select(b => (MouseCode(b), MouseLabel(b))));

    public static string MouseLabel(int button) => button switch {
        3 => "Clic molette",
        4 => "Souris bouton 4 (latéral arrière)",
        5 => "Souris bouton 5 (latéral avant)",
        _ => $"Souris bouton {button}",
    };

    public const double MinSeconds = 0.35;
    public const double DoubleTapSeconds = 0.4;
}
