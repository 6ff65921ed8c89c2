namespace Oblezo.Core.Models;

public sealed class AppSettings
{
    public string? SpeakersDeviceId { get; set; }
    public string? VirtualCableDeviceId { get; set; }
    public string? MicrophoneDeviceId { get; set; }

    /// <summary>The capture device ("Your stream") recorded by Oblezo for sharing.</summary>
    public string? SystemCaptureDeviceId { get; set; }
    /// <summary>
    /// Global levels and switches. The volumes are multipliers where 1.0 means unchanged.
    /// </summary>
    public bool MicPassthroughEnabled { get; set; }
    public bool SpeakersBusEnabled { get; set; } = true;
    public bool VirtualCableBusEnabled { get; set; } = true;
    public double MasterVolume { get; set; } = 1.0;
    public double MonitorVolume { get; set; } = 1.0;
    public double BroadcastVolume { get; set; } = 1.0;
    public double MicPassthroughVolume { get; set; } = 1.0;
    public string? OriginalDefaultRecordingDeviceId { get; set; }
    public HotkeyBinding? MicRecordHotkey { get; set; }
    public HotkeyBinding? SystemRecordHotkey { get; set; }
    public HotkeyBinding? StopAllHotkey { get; set; }
    public HotkeyBinding? PushToTalkKey { get; set; }
    public bool DuckingEnabled { get; set; }
    /// <summary>
    /// A percentage, unlike the 0–1 volumes above.
    /// </summary>
    public double DuckingPercent { get; set; } = 60;
    public List<BroadcastProfile> BroadcastProfiles { get; set; } = [];
    /// <summary>
    /// Looked up by name in BroadcastProfiles, so renaming a profile has to update this name as
    /// well.
    /// </summary>
    public string ActiveBroadcastProfile { get; set; } = "Jeu";
    /// <summary>
    /// Null is allowed. It can be read together with ActiveVoiceName to re-select a preset.
    /// </summary>
    public VoiceEffect? CurrentVoice { get; set; }
    /// <summary>
    /// These are stored apart from CurrentVoice's own Pitch, Wobble and Robot values.
    /// </summary>
    public double VoicePitchPercent { get; set; }
    public double VoiceWobblePercent { get; set; }
    public double VoiceRobotPercent { get; set; }

    /// <summary>The named voice that <see cref="CurrentVoice"/> was taken from, so it is re-selected on load.</summary>
    public string ActiveVoiceName { get; set; } = "Normale";

    /// <summary>The user-saved voice presets, in addition to the built-in ones.</summary>
    public List<VoiceEffect> CustomVoices { get; set; } = [];

    /// <summary>Per-voice hotkeys, keyed by voice name (built-in and custom). No hotkey = not in the map.</summary>
    public Dictionary<string, HotkeyBinding?> VoiceHotkeys { get; set; } = [];
    /// <summary>
    /// Noise reduction and gate switches for the voice path. The gate sensitivity is a 0–100 value.
    /// </summary>
    public bool VoiceDenoise { get; set; }
    public bool VoiceGate { get; set; }
    public double VoiceGateSensitivity { get; set; } = 60;

    /// <summary>The voice-path console (EQ + compressor on the cable path).</summary>
    public ConsoleSettings VoiceConsole { get; set; } = new();

    /// <summary>The console preset selected on the Console page (Neutre, Voix, ...).</summary>
    public string ConsolePreset { get; set; } = "Neutre";

    /// <summary>How loudly you hear your own processed voice through your real headphones, 0–200.</summary>
    public double VoiceMonitorVolumePercent { get; set; } = 100;

    /// <summary>The theme's accent color, a <c>#RRGGBB</c> hex string. Null = the default blue.</summary>
    public string? AccentColor { get; set; }
}
