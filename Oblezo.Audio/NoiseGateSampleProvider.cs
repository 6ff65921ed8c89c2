using NAudio.Wave;

namespace Oblezo.Audio;

/// <summary>
/// Mutes the signal while its level stays under the threshold, so background hiss between words
/// disappears. One detector drives every channel; the gain opens fast and closes smoothly.
/// </summary>
public sealed class NoiseGateSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly int _channels;
    private readonly float _attack;
    private readonly float _release;
    private readonly float _envelopeFall;
    private readonly int _holdFrames;
    private float _envelope;
    private float _gain;
    private int _hold;

    public NoiseGateSampleProvider(ISampleProvider source)
    {
        _source = source;
        _channels = source.WaveFormat.Channels;
        var rate = source.WaveFormat.SampleRate;
        // Opens in about 1 ms so the first syllable keeps its attack, closes over about 60 ms.
        _attack = 1f - MathF.Exp(-1f / (0.001f * rate));
        _release = 1f - MathF.Exp(-1f / (0.060f * rate));
        // The peak envelope falls with a 20 ms time constant: slow enough to ride over the
        // zero crossings of an 80 Hz voice.
        _envelopeFall = MathF.Exp(-1f / (0.020f * rate));
        // Stays open 80 ms after the level drops, so word endings are not chopped.
        _holdFrames = (int)(0.080 * rate);
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public bool Enabled { get; set; }

    /// <summary>Linear peak level under which the gate closes, e.g. 0.015 (about -36 dB).</summary>
    public float Threshold { get; set; } = 0.015f;

    public int Read(float[] buffer, int offset, int count)
    {
        var read = _source.Read(buffer, offset, count);
        if (!Enabled)
        {
            // Kept open, so switching the gate on does not fade in the voice already flowing.
            _gain = 1f;
            _hold = _holdFrames;
            return read;
        }

        var threshold = Threshold;
        for (var i = 0; i + _channels <= read; i += _channels)
        {
            var level = 0f;
            for (var c = 0; c < _channels; c++)
            {
                level = Math.Max(level, Math.Abs(buffer[offset + i + c]));
            }

            _envelope = level > _envelope ? level : _envelope * _envelopeFall;
            if (_envelope >= threshold)
            {
                _hold = _holdFrames;
            }
            else if (_hold > 0)
            {
                _hold--;
            }

            var target = _hold > 0 ? 1f : 0f;
            _gain += (target - _gain) * (target > _gain ? _attack : _release);
            for (var c = 0; c < _channels; c++)
            {
                buffer[offset + i + c] *= _gain;
            }
        }

        return read;
    }
}
