namespace Oblezo.Core.Models;

/// <summary>
/// An EQ and a compressor wired as one unit on a node of the audio path, such as the mic→cable path.
/// </summary>
public sealed class ConsoleSettings
{
    /// <summary>
    /// The console is off by default. EqEnabled and Compressor.Enabled add their own switches
    /// inside it.
    /// </summary>
    public bool Enabled { get; set; }
    public bool EqEnabled { get; set; } = true;
    /// <summary>
    /// Eight bands, ordered low to high. Both pass filters start disabled and every gain starts at
    /// 0 dB, so the default EQ changes nothing.
    /// </summary>
    public List<EqBandSettings> Bands { get; set; } = DefaultBands();
    public CompressorSettings Compressor { get; set; } = new();

    /// <summary>
    /// Returns a new list on every call, so each console edits its own bands.
    /// </summary>
    public static List<EqBandSettings> DefaultBands() =>
    [
        new() { Kind = EqBandKind.HighPass, Enabled = false, Hz = 80, Q = 0.71 },
        new() { Kind = EqBandKind.LowShelf, Hz = 120, Q = 0.71 },
        new() { Kind = EqBandKind.Bell, Hz = 250, Q = 1.0 },
        new() { Kind = EqBandKind.Bell, Hz = 800, Q = 1.0 },
        new() { Kind = EqBandKind.Bell, Hz = 2500, Q = 1.0 },
        new() { Kind = EqBandKind.Bell, Hz = 6000, Q = 1.0 },
        new() { Kind = EqBandKind.HighShelf, Hz = 9000, Q = 0.71 },
        new() { Kind = EqBandKind.LowPass, Enabled = false, Hz = 16000, Q = 0.71 }
    ];

    /// <summary>
    /// A deep copy: the bands and the compressor are copied too, so editing the copy never changes
    /// this console.
    /// </summary>
    public ConsoleSettings Copy() => new()
    {
        Enabled = Enabled,
        EqEnabled = EqEnabled,
        Bands = Bands.Select(b => b.Copy()).ToList(),
        Compressor = Compressor.Copy()
    };
}
