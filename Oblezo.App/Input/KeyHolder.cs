using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Oblezo.Core.Models;

namespace Oblezo.Input;

/// <summary>
/// Holds the game's push-to-talk key down while sounds are broadcast. The key is pressed once by
/// its scan code (games read scan codes, not virtual keys) and released once.
/// </summary>
public sealed class KeyHolder : IDisposable
{
    private const uint InputKeyboard = 1;
    private const uint KeyeventfExtendedKey = 0x0001;
    private const uint KeyeventfKeyUp = 0x0002;
    private const uint KeyeventfScanCode = 0x0008;

    private readonly object _gate = new();
    private HotkeyBinding? _held;

    /// <summary>For tests: when set, receives true for a press and false for a release instead of sending keys.</summary>
    public Action<bool>? TestSink { get; set; }

    public bool IsHolding
    {
        get { lock (_gate) return _held != null; }
    }

    /// <summary>Presses the key if it is not held yet; holding another key releases that one first.</summary>
    public void Hold(HotkeyBinding binding)
    {
        lock (_gate)
        {
            if (_held != null)
            {
                if (_held.ScanCode == binding.ScanCode && _held.IsExtendedKey == binding.IsExtendedKey) return;
                Send(_held, down: false);
                _held = null;
            }
            Send(binding, down: true);
            _held = binding;
        }
    }

    /// <summary>Releases the held key; does nothing when none is held.</summary>
    public void Release()
    {
        lock (_gate)
        {
            if (_held == null) return;
            var held = _held;
            _held = null;
            Send(held, down: false);
        }
    }

    private void Send(HotkeyBinding key, bool down)
    {
        if (TestSink is { } sink)
        {
            sink(down);
            return;
        }

        uint flags = KeyeventfScanCode
                     | (key.IsExtendedKey ? KeyeventfExtendedKey : 0)
                     | (down ? 0 : KeyeventfKeyUp);
        var input = new Input
        {
            Type = InputKeyboard,
            Keyboard = new KeybdInput { ScanCode = (ushort)key.ScanCode, Flags = flags }
        };
        // A refused key is not worth an error in the middle of a sound: the game simply hears nothing.
        if (SendInput(1, [input], Marshal.SizeOf<Input>()) != 1)
        {
            Debug.WriteLine("SendInput failed: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
        }
    }

    public void Dispose() => Release();

    // --- user32 -------------------------------------------------------------------------

    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public InputUnion Union;

        public KeybdInput Keyboard
        {
            set => Union.Keyboard = value;
        }
    }

    // The union is as large as its largest member (MOUSEINPUT), which SendInput checks through cbSize.
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeybdInput Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int Dx;
        public int Dy;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public UIntPtr ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeybdInput
    {
        public ushort VirtualKey;
        public ushort ScanCode;
        public uint Flags;
        public uint Time;
        public UIntPtr ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, Input[] pInputs, int cbSize);
}
