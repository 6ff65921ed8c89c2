using NAudio.Wave;

namespace Oblezo.Audio;

/// <summary>
/// Pass-through tap that keeps the most recent 2048 frames, folded to mono, for a windowed
/// radix-2 FFT spectrum.
/// </summary>
public sealed class SpectrumTapSampleProvider : ISampleProvider
{
    public const int FftSize = 2048;

    private ISampleProvider _source;
    private readonly int _channels;
    private readonly float[] _ring;
    private readonly Fft _fft;
    private readonly float[] _re;
    private readonly float[] _im;
    private int _write;

    public SpectrumTapSampleProvider(ISampleProvider source)
    {
        _source = source;
        _channels = _source.WaveFormat.Channels;
        _ring = new float[FftSize];
        _fft = new Fft(FftSize);
        _re = new float[FftSize];
        _im = new float[FftSize];
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public int SampleRate => _source.WaveFormat.SampleRate;

    public int Read(float[] buffer, int offset, int count)
    {
        var read = _source.Read(buffer, offset, count);
        // Incomplete trailing frames are skipped, not folded into the ring.
        for (var i = 0; i + _channels <= read; i += _channels)
        {
            var sum = 0f;
            for (var c = 0; c < _channels; c++)
            {
                sum += buffer[offset + i + c];
            }

            _ring[_write] = sum / _channels;
            // The ring always holds the last 2048 mono frames; the oldest is overwritten.
            _write = (_write + 1) % FftSize;
        }

        return read;
    }

    /// <summary>Magnitudes of the lower half of the bins, in dB, through a Hann window.</summary>
    public void ReadSpectrum(float[] decibels)
    {
        // This reads from the audio thread's ring without a lock, so a snapshot can mix two
        // blocks.
        var start = _write; // oldest sample; the window is traversed forward in time
        for (var n = 0; n < FftSize; n++)
        {
            var hann = 0.5f - (0.5f * MathF.Cos(2 * MathF.PI * n / FftSize));
            _re[n] = _ring[(start + n) % FftSize] * hann;
            _im[n] = 0;
        }

        _fft.Forward(_re, _im);

        // 2/N scales a full-scale sine to about 1, and the factor 2 makes up the Hann window's
        // half gain, so a 0.5 sine reads about -6 dB.
        var norm = 4f / FftSize;
        // Only bins below Nyquist are written; any extra entries in decibels keep their old
        // values.
        for (var bin = 0; bin < decibels.Length && bin < FftSize / 2; bin++)
        {
            var mag = MathF.Sqrt((_re[bin] * _re[bin]) + (_im[bin] * _im[bin])) * norm;
            decibels[bin] = 20 * MathF.Log10(Math.Max(mag, 1e-6f));
        }
    }
}
