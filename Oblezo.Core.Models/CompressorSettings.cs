/*
 * Holds the compressor and limiter parameters as plain settable values with defaults, and Copy
 * returns an independent duplicate.
 */
namespace Oblezo.Core.Models;

/// <summary>
/// A compressor followed by an optional limiter.
/// </summary>
public sealed class CompressorSettings
{
    public bool Enabled { get; set; } = true;
    public double ThresholdDb { get; set; } = -24;
    public double Ratio { get; set; } = 3;
    public double InputDb { get; set; }
    public double MakeupDb { get; set; }
    public double AttackMs { get; set; } = 15;
    public double ReleaseMs { get; set; } = 180;
    public bool AutoGain { get; set; } = true;

    /// <summary>Parallel dry/wet, 0–100.</summary>
    public double Mix { get; set; } = 100;

    public bool Limiter { get; set; } = true;
    public double LimiterDb { get; set; } = -2;

    /// <summary>
    /// A memberwise clone is enough here because every property is a bool or a double, so the copy
    /// shares no state with the original.
    /// </summary>
    public CompressorSettings Copy() => (CompressorSettings)MemberwiseClone();
}
