// Stand-in for the RNNoise.NET package's Denoiser (not served here). It keeps the package's
// namespace and the members DenoiseSampleProvider calls, and does plain spectral noise gating:
// each 480-sample frame (10 ms at 48 kHz) is weighed per frequency against a tracked noise
// floor, so steady noise (hiss, hum, fans) drops by up to 20 dB while louder sounds pass. It is
// not RNNoise's neural network: noise that is not steady is left as it is.
namespace RNNoise.NET;

/// <summary>
/// Frame-by-frame noise reducer for mono 48 kHz audio in int16-scale floats.
/// </summary>
public sealed class Denoiser : IDisposable
{
    /// <summary>Samples per frame, as RNNoise uses.</summary>
    private const int FrameSize = 480;

    private const int FftSize = 1024;
    private const int Bins = (FftSize / 2) + 1;

    /// <summary>Most the gain drops, about -20 dB.</summary>
    private const float GainFloor = 0.1f;

    /// <summary>How far above the tracked floor a bin must rise to pass untouched.</summary>
    private const float OverSubtraction = 3f;

    /// <summary>Per-frame rise of the noise floor while the signal stays above it (~4 dB/s).</summary>
    private const float FloorRise = 1.01f;

    private static readonly float[] Cos = Enumerable.Range(0, FftSize / 2)
        .Select(i => MathF.Cos((2f * MathF.PI * i) / FftSize)).ToArray();
    private static readonly float[] Sin = Enumerable.Range(0, FftSize / 2)
        .Select(i => MathF.Sin((2f * MathF.PI * i) / FftSize)).ToArray();

    private readonly float[] _history = new float[FrameSize];
    private readonly float[] _window = new float[FrameSize * 2];
    private readonly float[] _re = new float[FftSize];
    private readonly float[] _im = new float[FftSize];
    private readonly float[] _power = new float[Bins];
    private readonly float[] _noise = new float[Bins];
    private readonly float[] _gain = new float[Bins];
    private readonly float[] _rawGain = new float[Bins];
    private bool _primed;

    public Denoiser()
    {
        for (var i = 0; i < _window.Length; i++)
        {
            _window[i] = 0.5f - (0.5f * MathF.Cos((2f * MathF.PI * i) / (_window.Length - 1)));
        }

        Array.Fill(_gain, 1f);
    }

    /// <summary>
    /// Denoises the buffer in place, 480 samples at a time, with no delay. A shorter last part is
    /// processed (as a frame padded with silence) only when finish is true. Returns the number of
    /// samples processed.
    /// </summary>
    public int Denoise(Span<float> buffer, bool finish = true)
    {
        var done = 0;
        while (done < buffer.Length)
        {
            var length = Math.Min(FrameSize, buffer.Length - done);
            if (length < FrameSize && !finish)
            {
                break;
            }

            ProcessFrame(buffer.Slice(done, length));
            done += length;
        }

        return done;
    }

    private void ProcessFrame(Span<float> frame)
    {
        // Analysis: the last frame and this one under a Hann window, to weigh each bin.
        Array.Clear(_re);
        Array.Clear(_im);
        for (var i = 0; i < FrameSize; i++)
        {
            _re[i] = _history[i] * _window[i];
            _re[FrameSize + i] = (i < frame.Length ? frame[i] : 0f) * _window[FrameSize + i];
        }

        Transform(_re, _im, inverse: false);
        for (var k = 0; k < Bins; k++)
        {
            var p = (_re[k] * _re[k]) + (_im[k] * _im[k]);
            _power[k] = _primed ? (0.8f * _power[k]) + (0.2f * p) : p;

            // The floor follows the quietest level at once and creeps up slowly otherwise.
            _noise[k] = !_primed || _power[k] < _noise[k] ? _power[k] : _noise[k] * FloorRise;
            _rawGain[k] = Math.Clamp(1f - (OverSubtraction * _noise[k] / (_power[k] + 1e-9f)), GainFloor, 1f);
        }

        _primed = true;

        // Neighbouring bins are averaged and the gain opens at once but closes over a few frames,
        // which keeps the "musical noise" of lone bins down.
        for (var k = 0; k < Bins; k++)
        {
            var g = (_rawGain[Math.Max(k - 1, 0)] + _rawGain[k] + _rawGain[Math.Min(k + 1, Bins - 1)]) / 3f;
            _gain[k] = g > _gain[k] ? g : (0.7f * _gain[k]) + (0.3f * g);
        }

        // Filtering: the unwindowed history and frame, gains applied, and the frame's half kept,
        // so the output lines up with the input sample for sample.
        Array.Clear(_re);
        Array.Clear(_im);
        for (var i = 0; i < FrameSize; i++)
        {
            _re[i] = _history[i];
            _re[FrameSize + i] = i < frame.Length ? frame[i] : 0f;
        }

        for (var i = 0; i < FrameSize; i++)
        {
            _history[i] = _re[FrameSize + i];
        }

        Transform(_re, _im, inverse: false);
        for (var k = 0; k < Bins; k++)
        {
            _re[k] *= _gain[k];
            _im[k] *= _gain[k];
            if (k > 0 && k < Bins - 1)
            {
                _re[FftSize - k] *= _gain[k];
                _im[FftSize - k] *= _gain[k];
            }
        }

        Transform(_re, _im, inverse: true);
        for (var i = 0; i < frame.Length; i++)
        {
            frame[i] = _re[FrameSize + i];
        }
    }

    /// <summary>In-place radix-2 FFT; the inverse divides by the size.</summary>
    private static void Transform(float[] re, float[] im, bool inverse)
    {
        var n = re.Length;
        for (int i = 1, j = 0; i < n; i++)
        {
            var bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1)
            {
                j ^= bit;
            }

            j ^= bit;
            if (i < j)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }

        for (var len = 2; len <= n; len <<= 1)
        {
            var stride = n / len;
            for (var i = 0; i < n; i += len)
            {
                for (var k = 0; k < len / 2; k++)
                {
                    var wr = Cos[k * stride];
                    var wi = inverse ? Sin[k * stride] : -Sin[k * stride];
                    var a = i + k;
                    var b = a + (len / 2);
                    var tr = (re[b] * wr) - (im[b] * wi);
                    var ti = (re[b] * wi) + (im[b] * wr);
                    re[b] = re[a] - tr;
                    im[b] = im[a] - ti;
                    re[a] += tr;
                    im[a] += ti;
                }
            }
        }

        if (inverse)
        {
            for (var i = 0; i < n; i++)
            {
                re[i] /= n;
                im[i] /= n;
            }
        }
    }

    public void Dispose()
    {
    }
}
