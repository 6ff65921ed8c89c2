namespace Oblezo.Core.Models;

/// <summary>
/// One sound of the library: its file, its waveform and how it plays.
/// </summary>
public sealed class SoundClip
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public TimeSpan Duration { get; set; }
    public float[] WaveformPeaks { get; set; } = [];
    public bool IsFavorite { get; set; }
    /// <summary>A multiplier from 0 to 1, where 1 leaves the sound unchanged.</summary>
    public double Volume { get; set; } = 1.0;
    public PlaybackMode PlaybackMode { get; set; }
    public StopBehavior StopBehavior { get; set; }
    public SoundRoute Route { get; set; }
    public HotkeyBinding? Hotkey { get; set; }
    /// <summary>Empty until the user sets one; "Studio" for sounds made in the studio.</summary>
    public string Category { get; set; } = string.Empty;
    public List<string> Tags { get; set; } = [];
}
