/*
 * Describes one EQ band: its filter kind, whether it is on, and its frequency, gain and Q, with a
 * field-by-field Copy.
 */
namespace Oblezo.Core.Models;

public enum EqBandKind
{
    HighPass,
    LowShelf,
    Bell,
    HighShelf,
    LowPass
}

/// <summary>
/// One band of a console EQ.
/// </summary>
public sealed class EqBandSettings
{
    public EqBandKind Kind { get; set; } = EqBandKind.Bell;
    public bool Enabled { get; set; } = true;
    public double Hz { get; set; } = 1000;
    public double GainDb { get; set; }
    public double Q { get; set; } = 1.0;

    /// <summary>
    /// Copies each of the five properties, so editing the copy leaves the original band unchanged.
    /// </summary>
    public EqBandSettings Copy() => new()
    {
        Kind = Kind,
        Enabled = Enabled,
        Hz = Hz,
        GainDb = GainDb,
        Q = Q
    };
}
