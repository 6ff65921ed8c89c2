/*
 * Wraps a provider and gives back zeros until a fixed number of interleaved samples has gone out,
 * then hands every read straight to the source.
 */
using NAudio.Wave;

namespace Oblezo.Audio;

/// <summary>
/// Emits the configured delay as silence before the source's audio.
/// </summary>
public sealed class DelayedSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private long _silenceSamplesRemaining;

    public WaveFormat WaveFormat { get; }

    public DelayedSampleProvider(ISampleProvider source, TimeSpan delay)
    {
        _source = source;
        WaveFormat = source.WaveFormat;
        var delaySamples = (long)(Math.Max(0, delay.TotalSeconds) * WaveFormat.SampleRate);
        // The count is in interleaved samples, so it covers whole frames: 0.5 s at 44100 Hz stereo
        // gives 22050 × 2 = 44100 zeros, and a negative delay counts as none.
        _silenceSamplesRemaining = delaySamples * WaveFormat.Channels;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        var filled = 0;
        if (_silenceSamplesRemaining > 0)
        {
            var toOutput = (int)Math.Min(count, _silenceSamplesRemaining);
            for (var i = 0; i < toOutput; i++)
            {
                buffer[offset + i] = 0f;
            }

            _silenceSamplesRemaining -= toOutput;
            filled = toOutput;
            if (filled == count)
            {
                return filled;
            }
        }

        // When the silence ends partway through a read, the rest of that buffer comes from the
        // source.
        var fromSource = _source.Read(buffer, offset + filled, count - filled);
        return filled + fromSource;
    }
}
