/*
 * Scales a clip's samples by a linear fade-in from silence and a linear fade-out that reaches zero
 * at the clip's stated length. Positions are counted in frames from the first `Read`, so the
 * provider must wrap a source that starts at the clip's beginning. Where the two fades overlap,
 * the lower gain wins.
 */
using NAudio.Wave;

namespace Oblezo.Audio;

/// <summary>
/// Applies a fade-in/fade-out envelope over a bounded clip.
/// </summary>
public sealed class FadeEnvelopeSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly long _totalSamples;
    private readonly long _fadeInSamples;
    private readonly long _fadeOutStartSample;
    private readonly long _fadeOutSamples;
    private long _position;

    public FadeEnvelopeSampleProvider(ISampleProvider source, TimeSpan totalDuration, double fadeInSeconds, double fadeOutSeconds)
    {
        _source = source;
        WaveFormat = source.WaveFormat;
        // Counts frames, not interleaved samples. For example, 2 s at 48000 Hz gives 96000.
        _totalSamples = (long)(totalDuration.TotalSeconds * WaveFormat.SampleRate);
        _fadeInSamples = (long)(Math.Max(0, fadeInSeconds) * WaveFormat.SampleRate);
        _fadeOutSamples = (long)(Math.Max(0, fadeOutSeconds) * WaveFormat.SampleRate);
        // If the fade-out is longer than the clip, the fade starts at frame 0.
        _fadeOutStartSample = Math.Max(0, _totalSamples - _fadeOutSamples);
    }

    public WaveFormat WaveFormat { get; }

    public int Read(float[] buffer, int offset, int count)
    {
        var read = _source.Read(buffer, offset, count);
        var channels = Math.Max(1, WaveFormat.Channels);
        for (var i = 0; i < read; i += channels)
        {
            // `i` steps one whole frame at a time, so every channel in a frame gets the same gain.
            var sampleIdx = _position + (i / channels);
            var gain = 1f;
            if (_fadeInSamples > 0 && sampleIdx < _fadeInSamples)
            {
                gain = Math.Min(gain, (float)sampleIdx / _fadeInSamples);
            }
            if (_fadeOutSamples > 0 && sampleIdx >= _fadeOutStartSample)
            {
                // For example, a 0.5 s fade at 48000 Hz spans 24000 frames, and with a 96000-frame
                // clip it starts at 72000. Frame 84000 then gives p = 0.5 and a gain of 0.5, while
                // frames past the clip end clamp to 0.
                var p = (float)(sampleIdx - _fadeOutStartSample) / _fadeOutSamples;
                gain = Math.Min(gain, Math.Max(0f, 1f - p));
            }
            if (gain != 1f)
            {
                for (var c = 0; c < channels && i + c < read; c++)
                {
                    buffer[offset + i + c] *= gain;
                }
            }
        }
        // `_position` advances by whole frames so that the next call continues the envelope where
        // this one stopped.
        _position += read / channels;
        return read;
    }
}
