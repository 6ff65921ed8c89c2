using NAudio.Wave;
using Oblezo.Core.Models;

namespace Oblezo.Audio;

/// <summary>
/// Makes the voice sound as if it came through a device: a band of the EQ per device, then the
/// device's own saturation and hiss. With no filter chosen the voice passes untouched.
/// </summary>
public sealed class VoiceFilterSampleProvider : ISampleProvider
{
    private readonly ParametricEqSampleProvider _eq;
    private readonly int _channels;
    private readonly float _envelopeFall;
    private readonly Random _random = new(7);
    private volatile Shape _shape = Shape.Clean;
    private VoiceFilter _filter;
    private float _envelope;

    /// <param name="Drive">Saturation strength; 0 is clean.</param>
    /// <param name="Hiss">Noise riding on the voice, as a share of its level.</param>
    /// <param name="Gain">Brings the narrowed band back to about the voice's loudness.</param>
    private sealed record Shape(float Drive, float Hiss, float Gain)
    {
        public static readonly Shape Clean = new(0, 0, 1);
    }

    public VoiceFilterSampleProvider(ISampleProvider source)
    {
        _eq = new ParametricEqSampleProvider(source);
        _channels = source.WaveFormat.Channels;
        // The level follower falls over 30 ms, so the saturation rides the syllable, not the
        // waveform.
        _envelopeFall = MathF.Exp(-1f / (0.030f * source.WaveFormat.SampleRate));
    }

    public WaveFormat WaveFormat => _eq.WaveFormat;

    public VoiceFilter Filter
    {
        get => _filter;
        set
        {
            _filter = value;
            // Each device: its band (high-pass, low-pass, a resonance), then drive, hiss and gain.
            var (bands, shape) = value switch
            {
                // A narrow, crackling band, pushed into saturation.
                VoiceFilter.Radio => (Band(500, 2800, 1600, 5, 1.0), new Shape(4, 0.10f, 0.85f)),
                // The classic 300-3400 Hz line, a little warm.
                VoiceFilter.Telephone => (Band(300, 3400, 1000, 3, 0.8), new Shape(1.5f, 0, 1.0f)),
                // A horn: thin, very bright and hard clipped.
                VoiceFilter.Megaphone => (Band(700, 4500, 2200, 9, 1.4), new Shape(9, 0.02f, 1.0f)),
                // Muffled behind the cartridge, with the boxy ring of the mask.
                VoiceFilter.GasMask => (Band(120, 1100, 500, 7, 2.5), new Shape(1.2f, 0, 1.0f)),
                // Only the lows get through the water, with a hollow resonance.
                VoiceFilter.Underwater => (Band(80, 550, 300, 6, 1.5), new Shape(0, 0, 2.2f)),
                _ => (Array.Empty<EqBandSettings>(), Shape.Clean),
            };
            _eq.Set(bands, bands.Length > 0);
            _shape = shape;
        }
    }

    private static EqBandSettings[] Band(double lowHz, double highHz, double peakHz, double peakDb, double peakQ) =>
    [
        new() { Kind = EqBandKind.HighPass, Hz = lowHz, Q = 0.71 },
        new() { Kind = EqBandKind.LowPass, Hz = highHz, Q = 0.71 },
        new() { Kind = EqBandKind.Bell, Hz = peakHz, GainDb = peakDb, Q = peakQ },
    ];

    public int Read(float[] buffer, int offset, int count)
    {
        var read = _eq.Read(buffer, offset, count);
        var shape = _shape;
        if (shape == Shape.Clean)
        {
            return read;
        }

        var normalize = shape.Drive > 0 ? 1f / MathF.Tanh(shape.Drive) : 1f;
        for (var i = 0; i + _channels <= read; i += _channels)
        {
            var level = 0f;
            for (var c = 0; c < _channels; c++)
            {
                level = Math.Max(level, Math.Abs(buffer[offset + i + c]));
            }

            _envelope = Math.Max(level, _envelope * _envelopeFall);
            // Saturation is measured against the current loudness, so a quiet voice distorts as
            // much as a loud one and the level stays where it was.
            var reference = Math.Max(_envelope, 1e-4f);
            var hiss = shape.Hiss > 0 ? ((float)_random.NextDouble() - 0.5f) * 2f * shape.Hiss * _envelope : 0f;
            for (var c = 0; c < _channels; c++)
            {
                var sample = buffer[offset + i + c];
                if (shape.Drive > 0)
                {
                    sample = reference * MathF.Tanh(shape.Drive * sample / reference) * normalize;
                }

                buffer[offset + i + c] = Math.Clamp((sample + hiss) * shape.Gain, -1f, 1f);
            }
        }

        return read;
    }
}
