namespace Oblezo.Core.Models;

public sealed class HotkeyBinding
{
    public AppModifierKeys Modifiers { get; set; }
    /// <summary>
    /// A Windows virtual-key code. Modifiers are kept apart from it in Modifiers.
    /// </summary>
    public int VirtualKeyCode { get; set; }

    /// <summary>
    /// A Windows "extended" key (arrows, right Ctrl/Alt, the navigation cluster...). Stored so we
    /// can match and re-press these exactly, which a key combination alone cannot express.
    /// </summary>
    public bool IsExtendedKey { get; set; }

    /// <summary>For an exclusive (steal) press: whether to swallow the key entirely.</summary>
    public bool EatInput { get; set; }

    /// <summary>
    /// The hardware scan code, recorded so the keyboard hook can tell the exact numpad key apart
    /// from the matching navigation key (both report VK_RETURN/VK_DECIMAL/etc. with the extended
    /// flag set — only the scan code reveals the real origin).
    /// </summary>
    public int ScanCode { get; set; }

    /// <summary>
    /// Text shown to the user only. It plays no part in matching, which uses the key fields.
    /// </summary>
    public string DisplayText { get; set; } = string.Empty;
}
