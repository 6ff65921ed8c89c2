using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Oblezo.Core.Models;

namespace Oblezo.Input;

/// <summary>
/// Global hotkeys through a low-level keyboard hook (WH_KEYBOARD_LL), so they work while a game
/// has the focus. The hook lives on its own thread with its own message loop; the actions and the
/// recording callbacks are posted to the synchronization context that called <see cref="Start"/>
/// (the UI thread), never run inside the hook.
/// </summary>
public sealed class HotkeyManager : IDisposable
{
    private const int WhKeyboardLl = 13;
    private const int WmKeyDown = 0x0100;
    private const int WmKeyUp = 0x0101;
    private const int WmSysKeyDown = 0x0104;
    private const int WmSysKeyUp = 0x0105;
    private const int WmQuit = 0x0012;
    private const int LlkhfExtended = 0x01;
    private const int LlkhfInjected = 0x10;
    private const int VkEscape = 0x1B;

    private readonly object _gate = new();
    private readonly Dictionary<Guid, (HotkeyBinding Binding, Action Action)> _hotkeys = new();
    // Keys currently down, so an auto-repeating key triggers its hotkey only once per press.
    private readonly HashSet<int> _down = new();
    private Recording? _recording;
    // A key whose press was swallowed has its release swallowed too.
    private int _swallowedVk = -1;

    private Thread? _thread;
    private uint _threadId;
    private IntPtr _hook;
    // Kept in a field: the delegate handed to Windows must not be collected while hooked.
    private LowLevelKeyboardProc? _proc;
    private SynchronizationContext? _context;
    private bool _disposed;

    private sealed record Recording(Action<HotkeyBinding> OnRecorded, Action OnCancelled, bool ForwardEvents);

    /// <summary>When it returns true, registered hotkeys do not fire (e.g. while typing in a text box of the app).</summary>
    public Func<bool>? ShouldIgnoreTriggers { get; set; }

    /// <summary>Installs the hook on its own thread. Call it from the UI thread: callbacks are posted back to it.</summary>
    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_thread != null) return;

        _context = SynchronizationContext.Current;
        using var ready = new ManualResetEventSlim();
        Exception? failure = null;
        _thread = new Thread(() =>
        {
            _threadId = GetCurrentThreadId();
            _proc = HookProc;
            _hook = SetWindowsHookEx(WhKeyboardLl, _proc, GetModuleHandle(null), 0);
            if (_hook == IntPtr.Zero) failure = new Win32Exception(Marshal.GetLastWin32Error());
            ready.Set();
            if (_hook == IntPtr.Zero) return;

            while (GetMessage(out var msg, IntPtr.Zero, 0, 0) > 0)
            {
                TranslateMessage(ref msg);
                DispatchMessage(ref msg);
            }
            UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
        })
        { IsBackground = true, Name = "Oblezo.KeyboardHook" };
        _thread.Start();
        ready.Wait();
        if (failure != null)
        {
            _thread = null;
            throw failure;
        }
    }

    /// <summary>Registers the owner's combination; an owner has one binding, a new one replaces the old.</summary>
    public void RegisterHotkey(Guid owner, HotkeyBinding binding, Action action)
    {
        lock (_gate) _hotkeys[owner] = (binding, action);
    }

    public void UnregisterHotkey(Guid owner)
    {
        lock (_gate) _hotkeys.Remove(owner);
    }

    /// <summary>
    /// Hands the next combination pressed to <paramref name="onRecorded"/>; Escape calls
    /// <paramref name="onCancelled"/> instead. With <paramref name="forwardEvents"/> the key still
    /// reaches the focused program (the game learns its own key); otherwise it is swallowed.
    /// A recording already under way is cancelled first.
    /// </summary>
    public void BeginRecording(Action<HotkeyBinding> onRecorded, Action onCancelled, bool forwardEvents = false)
    {
        Recording? previous;
        lock (_gate)
        {
            previous = _recording;
            _recording = new Recording(onRecorded, onCancelled, forwardEvents);
        }
        if (previous != null) Post(previous.OnCancelled);
    }

    /// <summary>Stops a recording under way without calling either callback.</summary>
    public void CancelRecording()
    {
        lock (_gate) _recording = null;
    }

    /// <summary>Same modifiers and same key. The extended flag counts only when both were recorded from a real press (scan code known). Null never matches.</summary>
    public static bool SameCombo(HotkeyBinding? a, HotkeyBinding? b)
    {
        if (a is null || b is null || a.VirtualKeyCode == 0 || b.VirtualKeyCode == 0) return false;
        if (a.Modifiers != b.Modifiers || a.VirtualKeyCode != b.VirtualKeyCode) return false;
        return a.ScanCode == 0 || b.ScanCode == 0 || a.IsExtendedKey == b.IsExtendedKey;
    }

    /// <summary>Text of a combination, for example "Ctrl + Num -", "Alt + R", "Ctrl + Maj + F5".</summary>
    public static string FormatCombo(AppModifierKeys modifiers, int vk, bool extended)
    {
        var parts = new List<string>(5);
        if (modifiers.HasFlag(AppModifierKeys.Control)) parts.Add("Ctrl");
        if (modifiers.HasFlag(AppModifierKeys.Alt)) parts.Add("Alt");
        if (modifiers.HasFlag(AppModifierKeys.Shift)) parts.Add("Maj");
        if (modifiers.HasFlag(AppModifierKeys.Windows)) parts.Add("Win");
        parts.Add(KeyName(vk, extended));
        return string.Join(" + ", parts);
    }

    private static string KeyName(int vk, bool extended)
    {
        if (vk is >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A) return ((char)vk).ToString();
        if (vk is >= 0x60 and <= 0x69) return "Num " + (vk - 0x60);
        if (vk is >= 0x70 and <= 0x87) return "F" + (vk - 0x6F);
        // Without NumLock the keypad sends the navigation keys, but not extended.
        string pad = extended ? "" : " (pavé num.)";
        switch (vk)
        {
            case 0x08: return "Retour arrière";
            case 0x09: return "Tab";
            case 0x0C: return "Num 5";
            case 0x0D: return extended ? "Entrée (pavé num.)" : "Entrée";
            case 0x13: return "Pause";
            case 0x14: return "Verr. Maj";
            case 0x1B: return "Échap";
            case 0x20: return "Espace";
            case 0x21: return "Page préc." + pad;
            case 0x22: return "Page suiv." + pad;
            case 0x23: return "Fin" + pad;
            case 0x24: return "Début" + pad;
            case 0x25: return "Flèche gauche" + pad;
            case 0x26: return "Flèche haut" + pad;
            case 0x27: return "Flèche droite" + pad;
            case 0x28: return "Flèche bas" + pad;
            case 0x2C: return "Impr. écran";
            case 0x2D: return "Inser" + pad;
            case 0x2E: return "Suppr" + pad;
            case 0x5D: return "Menu";
            case 0x6A: return "Num *";
            case 0x6B: return "Num +";
            case 0x6D: return "Num -";
            case 0x6E: return "Num .";
            case 0x6F: return "Num /";
            case 0x90: return "Verr. Num";
            case 0x91: return "Arrêt défil.";
            case 0xAD: return "Muet";
            case 0xAE: return "Volume -";
            case 0xAF: return "Volume +";
            case 0xB0: return "Piste suivante";
            case 0xB1: return "Piste précédente";
            case 0xB2: return "Stop média";
            case 0xB3: return "Lecture/Pause";
        }
        // Punctuation keys depend on the keyboard layout: Windows tells which character they type.
        if (OperatingSystem.IsWindows() && MapVirtualKey((uint)vk, 2) is var ch and > 0)
        {
            return char.ToUpperInvariant((char)(ch & 0xFFFF)).ToString();
        }
        return $"Touche {vk:X2}";
    }

    private IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0)
        {
            var data = Marshal.PtrToStructure<KbdLlHookStruct>(lParam);
            int message = (int)wParam;
            // Keys sent by programs (push-to-talk included) are neither hotkeys nor recorded.
            bool injected = (data.Flags & LlkhfInjected) != 0;
            bool swallow = false;
            if (!injected && message is WmKeyDown or WmSysKeyDown)
            {
                swallow = OnKeyDown((int)data.VkCode, (int)data.ScanCode, (data.Flags & LlkhfExtended) != 0);
            }
            else if (!injected && message is WmKeyUp or WmSysKeyUp)
            {
                lock (_gate)
                {
                    _down.Remove((int)data.VkCode);
                    if (_swallowedVk == (int)data.VkCode)
                    {
                        _swallowedVk = -1;
                        swallow = true;
                    }
                }
            }
            if (swallow) return 1;
        }
        return CallNextHookEx(IntPtr.Zero, nCode, wParam, lParam);
    }

    /// <summary>Runs on the hook thread; returns true when the key must not reach other programs.</summary>
    private bool OnKeyDown(int vk, int scanCode, bool extended)
    {
        if (IsModifier(vk)) return false;
        var modifiers = CurrentModifiers();
        List<Action> actions;
        bool swallow;
        lock (_gate)
        {
            if (!_down.Add(vk)) return _swallowedVk == vk; // auto-repeat

            if (_recording is { } recording)
            {
                _recording = null;
                if (!recording.ForwardEvents) _swallowedVk = vk;
                if (vk == VkEscape && modifiers == AppModifierKeys.None)
                {
                    Post(recording.OnCancelled);
                }
                else
                {
                    var binding = new HotkeyBinding
                    {
                        Modifiers = modifiers,
                        VirtualKeyCode = vk,
                        ScanCode = scanCode,
                        IsExtendedKey = extended,
                        DisplayText = FormatCombo(modifiers, vk, extended)
                    };
                    Post(() => recording.OnRecorded(binding));
                }
                return !recording.ForwardEvents;
            }

            var pressed = new HotkeyBinding { Modifiers = modifiers, VirtualKeyCode = vk, ScanCode = scanCode, IsExtendedKey = extended };
            var matches = _hotkeys.Values.Where(h => SameCombo(h.Binding, pressed)).ToList();
            if (matches.Count == 0) return false;
            actions = matches.Select(h => h.Action).ToList();
            swallow = matches.Any(h => h.Binding.EatInput);
            if (swallow) _swallowedVk = vk;
        }

        // ShouldIgnoreTriggers looks at the UI, so it is asked on the UI thread with the actions.
        Post(() =>
        {
            if (ShouldIgnoreTriggers?.Invoke() == true) return;
            foreach (var action in actions) action();
        });
        return swallow;
    }

    private void Post(Action action)
    {
        void Run(object? _)
        {
            try { action(); }
            catch (Exception ex) { Debug.WriteLine("Hotkey callback failed: " + ex); }
        }

        if (_context != null) _context.Post(Run, null);
        else ThreadPool.QueueUserWorkItem(Run);
    }

    private static bool IsModifier(int vk) =>
        vk is 0x10 or 0x11 or 0x12 or >= 0xA0 and <= 0xA5 or 0x5B or 0x5C;

    private static AppModifierKeys CurrentModifiers()
    {
        var modifiers = AppModifierKeys.None;
        if (IsDown(0x11)) modifiers |= AppModifierKeys.Control;
        if (IsDown(0x12)) modifiers |= AppModifierKeys.Alt;
        if (IsDown(0x10)) modifiers |= AppModifierKeys.Shift;
        if (IsDown(0x5B) || IsDown(0x5C)) modifiers |= AppModifierKeys.Windows;
        return modifiers;
    }

    private static bool IsDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        lock (_gate)
        {
            _recording = null;
            _hotkeys.Clear();
        }
        if (_thread != null)
        {
            PostThreadMessage(_threadId, WmQuit, IntPtr.Zero, IntPtr.Zero);
            _thread.Join(TimeSpan.FromSeconds(2));
            _thread = null;
        }
    }

    // --- user32 / kernel32 ------------------------------------------------------------

    private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct KbdLlHookStruct
    {
        public uint VkCode;
        public uint ScanCode;
        public uint Flags;
        public uint Time;
        public UIntPtr ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Msg
    {
        public IntPtr Hwnd;
        public uint Message;
        public IntPtr WParam;
        public IntPtr LParam;
        public uint Time;
        public int X;
        public int Y;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern int GetMessage(out Msg lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref Msg lpMsg);

    [DllImport("user32.dll")]
    private static extern IntPtr DispatchMessage(ref Msg lpMsg);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool PostThreadMessage(uint idThread, int msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKey(uint uCode, uint uMapType);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? lpModuleName);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
}
