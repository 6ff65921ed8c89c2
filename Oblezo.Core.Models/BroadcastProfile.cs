namespace Oblezo.Core.Models;

/// <summary>A reusable broadcast setup (Game / Music / Custom): levels, ducking and passthrough.</summary>
public sealed class BroadcastProfile
{
    /// <summary>
    /// Matched against AppSettings.ActiveBroadcastProfile to pick the active profile.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public double MonitorVolume { get; set; } = 1.0;
    public double BroadcastVolume { get; set; } = 1.0;

    /// <summary>The voice volume used while this profile is active.</summary>
    public double VoiceVolume { get; set; } = 1.0;
    /// <summary>
    /// These mirror the global passthrough and ducking fields of AppSettings, with the same 60
    /// default.
    /// </summary>
    public bool MicPassthrough { get; set; }
    public bool DuckingEnabled { get; set; }
    public double DuckingPercent { get; set; } = 60;

    /// <summary>Only used by the Push to Talk profile: the hotkey held to open the mic. Null elsewhere.</summary>
    public HotkeyBinding? PushToTalkKey { get; set; }
}
