using NAudio.Wave;
using Oblezo.Core.Models;

namespace Oblezo.Audio;

/// <summary>Coefficients of one biquad section, normalised so the feedback sum is 1.</summary>
internal sealed record EqCoefficients(double B0, double B1, double B2, double A1, double A2, int Stages)
{
    private static readonly EqCoefficients Flat = new(1, 0, 0, 0, 0, 1);

    /// <summary>
    /// RBJ biquad. Low/high cuts are two of the same section (24 dB/oct).
    /// </summary>
    public static EqCoefficients For(EqBandSettings band, int sampleRate)
    {
        if (!band.Enabled)
        {
            return Flat;
        }

        // Frequency is kept between 10 Hz and 45% of the sample rate, below Nyquist, so the filter
        // stays stable; at 44.1 kHz the top is 19845 Hz.
        var omega = 2 * Math.PI * Math.Clamp(band.Hz, 10, sampleRate * 0.45) / sampleRate;
        var cos = Math.Cos(omega);
        var sin = Math.Sin(omega);
        // Q is clamped to avoid a divide by zero in alpha and very sharp resonances.
        var q = Math.Clamp(band.Q, 0.1, 18);
        var alpha = sin / (2 * q);
        // Amplitude for peak and shelf, as the square root of the linear gain: +6 dB gives about
        // 1.41.
        var a = Math.Pow(10, band.GainDb / 40);

        // Cut filters ignore GainDb; only peaks and shelves use the amplitude a.
        var (b0, b1, b2, a0, a1, a2, stages) = band.Kind switch
        {
            EqBandKind.HighPass => (
                (1 + cos) / 2, -(1 + cos), (1 + cos) / 2,
                1 + alpha, -2 * cos, 1 - alpha, 2),
            EqBandKind.LowPass => (
                (1 - cos) / 2, 1 - cos, (1 - cos) / 2,
                1 + alpha, -2 * cos, 1 - alpha, 2),
            EqBandKind.LowShelf => Shelf(a, cos, sin, q, low: true),
            EqBandKind.HighShelf => Shelf(a, cos, sin, q, low: false),
            _ => (
                1 + (alpha * a), -2 * cos, 1 - (alpha * a),
                1 + (alpha / a), -2 * cos, 1 - (alpha / a), 1),
        };

        return new EqCoefficients(
            b0 / a0, b1 / a0, b2 / a0, a1 / a0, a2 / a0, stages);
    }

    private static (double b0, double b1, double b2, double a0, double a1, double a2, int stages)
        Shelf(double a, double cos, double sin, double q, bool low)
    {
        // Shelf slope is controlled by Q in the same way as alpha, scaled by 2·sqrt(a).
        var beta = 2 * Math.Sqrt(a) * sin / (2 * q);
        var sign = low ? 1.0 : -1.0;
        return (
            a * (a + 1 - (sign * (a - 1) * cos) + beta),
            sign * 2 * a * ((a - 1) - (sign * (a + 1) * cos)),
            a * (a + 1 - (sign * (a - 1) * cos) - beta),
            a + 1 + (sign * (a - 1) * cos) + beta,
            -sign * 2 * ((a - 1) + (sign * (a + 1) * cos)),
            a + 1 + (sign * (a - 1) * cos) - beta,
            1);
    }

    /// <summary>Response at one frequency, so the editable curve draws without guessing.</summary>
    public double GainDbAt(double hz, int sampleRate)
    {
        // Evaluates the transfer function on the unit circle at this frequency.
        var omega = 2 * Math.PI * hz / sampleRate;
        var cos = Math.Cos(omega);
        var sin = Math.Sin(omega);
        var cos2 = Math.Cos(2 * omega);
        var sin2 = Math.Sin(2 * omega);

        var numeratorRe = B0 + (B1 * cos) + (B2 * cos2);
        var numeratorIm = -(B1 * sin) - (B2 * sin2);
        var denominatorRe = 1 + (A1 * cos) + (A2 * cos2);
        var denominatorIm = -(A1 * sin) - (A2 * sin2);

        // The denominator floor keeps a near-zero pole response from dividing by zero.
        var power = ((numeratorRe * numeratorRe) + (numeratorIm * numeratorIm))
            / Math.Max(1e-20, (denominatorRe * denominatorRe) + (denominatorIm * denominatorIm));
        // Cascaded identical sections add in dB, so a two-stage cut doubles the single-section
        // response.
        return Stages * 10 * Math.Log10(Math.Max(1e-12, power));
    }
}

/// <summary>Sum of the bands' responses, for drawing the curve the user is shaping.</summary>
public static class EqResponse
{
    /// <summary>Summed response of all bands at one frequency.</summary>
    public static double GainDb(IEnumerable<EqBandSettings> bands, double hz, int sampleRate = 44100)
        => bands.Sum(b => BandGainDb(b, hz, sampleRate));

    public static double BandGainDb(EqBandSettings band, double hz, int sampleRate = 44100)
        => EqCoefficients.For(band, sampleRate).GainDbAt(hz, sampleRate);

    /// <summary>
    /// Additive version of <see cref="GainDb"/>, so the display composes many curves in one pass
    /// instead of evaluating the full sum at every plot pixel.
    /// </summary>
    public static void AddBand(EqBandSettings band, double[] frequencies, double[] decibels, int sampleRate = 44100)
    {
        // Coefficients are built once per band, not once per plotted frequency.
        var coefficients = EqCoefficients.For(band, sampleRate);
        for (var i = 0; i < frequencies.Length; i++)
        {
            decibels[i] += coefficients.GainDbAt(frequencies[i], sampleRate);
        }
    }
}

/// <summary>
/// The whole tone-shaping filter: every band, run in series. Held as biquad cascade rather than
/// FFT convolution so the latency stays at zero.
/// </summary>
public sealed class ParametricEqSampleProvider : ISampleProvider
{
    private ISampleProvider _source;
    private const int MaxStages = 2;

    private readonly int _channels;
    private readonly int _sampleRate;
    private volatile EqCoefficients[] _bands;

    // Direct form I: two inputs and two outputs remembered per channel per biquad stage.
    private double[] _memory;

    public ParametricEqSampleProvider(ISampleProvider source)
    {
        _source = source;
        _channels = _source.WaveFormat.Channels;
        _sampleRate = _source.WaveFormat.SampleRate;
        _bands = [];
        _memory = [];
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    /// <summary>Called from the settings thread. The audio thread picks it up at its next read.</summary>
    public void Set(IEnumerable<EqBandSettings> bands, bool enabled)
    {
        // A fresh array is published as a whole, so the audio thread sees either the old or the
        // new set, never a half-built one.
        _bands = enabled
            ? [.. bands.Where(b => b.Enabled).Select(b => EqCoefficients.For(b, _sampleRate))]
            : [];
    }

    public int Read(float[] buffer, int offset, int count)
    {
        var read = _source.Read(buffer, offset, count);
        var bands = _bands;
        if (bands.Length == 0)
        {
            return read;
        }

        // Sized to replaced coefficients, so a filter change can never index past the memory.
        var needed = bands.Length * MaxStages * _channels * 4;
        if (_memory.Length != needed)
        {
            // Changing the band count clears all filter history, which may give a short click.
            _memory = new double[needed];
        }

        var memory = _memory;
        for (var i = 0; i < read; i++)
        {
            // Assumes interleaved samples with read starting on a frame boundary.
            var channel = i % _channels;
            double sample = buffer[offset + i];

            for (var b = 0; b < bands.Length; b++)
            {
                var band = bands[b];
                for (var stage = 0; stage < band.Stages; stage++)
                {
                    // Slots 0,1 hold the last two inputs and 2,3 the last two outputs of this
                    // stage and channel.
                    var memoryIndex = (((b * MaxStages) + stage) * _channels * 4) + (channel * 4);
                    var result = (band.B0 * sample) + (band.B1 * memory[memoryIndex + 0]) + (band.B2 * memory[memoryIndex + 1])
                        - (band.A1 * memory[memoryIndex + 2]) - (band.A2 * memory[memoryIndex + 3]);
                    memory[memoryIndex + 1] = memory[memoryIndex + 0];
                    memory[memoryIndex + 0] = sample;
                    memory[memoryIndex + 3] = memory[memoryIndex + 2];
                    memory[memoryIndex + 2] = result;
                    sample = result;
                }
            }

            buffer[offset + i] = (float)sample;
        }

        return read;
    }
}
