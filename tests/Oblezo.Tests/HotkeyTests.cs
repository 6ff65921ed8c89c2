/*
 * Checks how HotkeyManager compares hotkey combos and writes them out as French labels. It also
 * checks that KeyHolder turns repeated hold and release calls into a single press and a single
 * release, as seen through its TestSink callback.
 */
using Oblezo.Core.Models;
using Oblezo.Input;

namespace Oblezo.Tests;

public sealed class HotkeyTests
{
    [Fact]
    public void CombosMatchOnModifiersAndKeyAndReadInFrench()
    {
        var ctrlA = new HotkeyBinding { Modifiers = AppModifierKeys.Control, VirtualKeyCode = 0x41 };
        // The scan code and display text differ here, yet the combos match, so neither takes part
        // in the match.
        Assert.True(HotkeyManager.SameCombo(ctrlA,
            new HotkeyBinding { Modifiers = AppModifierKeys.Control, VirtualKeyCode = 0x41, ScanCode = 0x1E, DisplayText = "autre" }));
        Assert.False(HotkeyManager.SameCombo(ctrlA, new HotkeyBinding { VirtualKeyCode = 0x41 }));
        Assert.False(HotkeyManager.SameCombo(ctrlA, new HotkeyBinding { Modifiers = AppModifierKeys.Control, VirtualKeyCode = 0x42 }));
        // A null on either side never matches, not even two nulls.
        Assert.False(HotkeyManager.SameCombo(ctrlA, null));
        Assert.False(HotkeyManager.SameCombo(null, null));
        // Two recorded presses of VK_RETURN: the main Enter and the keypad's (extended) are two keys.
        Assert.False(HotkeyManager.SameCombo(
            new HotkeyBinding { VirtualKeyCode = 0x0D, ScanCode = 0x1C },
            new HotkeyBinding { VirtualKeyCode = 0x0D, ScanCode = 0x1C, IsExtendedKey = true }));

        Assert.Equal("Ctrl + Num -", HotkeyManager.FormatCombo(AppModifierKeys.Control, 0x6D, false));
        Assert.Equal("Alt + R", HotkeyManager.FormatCombo(AppModifierKeys.Alt, 0x52, false));
        Assert.Equal("Ctrl + A", HotkeyManager.FormatCombo(AppModifierKeys.Control, 0x41, false));
        // The flags are given with Shift first, yet Ctrl is written before Maj, so the label's
        // order does not follow the order of the argument.
        Assert.Equal("Ctrl + Maj + Espace", HotkeyManager.FormatCombo(AppModifierKeys.Shift | AppModifierKeys.Control, 0x20, false));
        // The third argument is the extended flag; set on 0x0D, it names the keypad Enter.
        Assert.Equal("Entrée (pavé num.)", HotkeyManager.FormatCombo(AppModifierKeys.None, 0x0D, true));
        Assert.Equal("Début (pavé num.)", HotkeyManager.FormatCombo(AppModifierKeys.None, 0x24, false));
        Assert.Equal("Alt + F4", HotkeyManager.FormatCombo(AppModifierKeys.Alt, 0x73, false));
    }

    [Fact]
    public void PushToTalkKeyIsPressedOnceAndReleasedOnce()
    {
        var keys = new List<string>();
        // TestSink receives true for each press and false for each release, and the list records
        // them in order.
        using var holder = new KeyHolder { TestSink = down => keys.Add(down ? "appui" : "relâche") };
        var v = new HotkeyBinding { VirtualKeyCode = 0x56, ScanCode = 0x2F };

        holder.Hold(v);
        // A second Hold of the same key sends nothing more.
        holder.Hold(v);
        Assert.True(holder.IsHolding);
        // Another key: the first one is let go before the new one is pressed.
        holder.Hold(new HotkeyBinding { VirtualKeyCode = 0x42, ScanCode = 0x30 });
        holder.Release();
        // The second Release finds nothing held and adds no event.
        holder.Release();

        Assert.False(holder.IsHolding);
        Assert.Equal(["appui", "relâche", "appui", "relâche"], keys);
    }
}
