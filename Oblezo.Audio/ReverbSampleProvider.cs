using NAudio.Wave;

namespace Oblezo.Audio;

/// <summary>
/// Schroeder/Moorer room reverb: eight damped comb filters in parallel, then four allpasses in
/// series, per channel. Channels get slightly different delays so stereo sounds wide.
/// </summary>
public sealed class ReverbSampleProvider : ISampleProvider
{
    // Classic tunings at 44.1 kHz, in samples; mutually prime so the echoes never line up.
    private static readonly int[] CombTunings = [1116, 1188, 1277, 1356, 1422, 1491, 1557, 1617];
    private static readonly int[] AllPassTunings = [556, 441, 341, 225];
    private const int StereoSpread = 23;
    private const float InputGain = 0.015f;
    // Brings the wet tail back to about the level of the dry signal.
    private const float WetGain = 2.5f;

    private readonly ISampleProvider _source;
    private readonly int _channels;
    private readonly CombFilter[][] _combs;
    private readonly AllPassFilter[][] _allPasses;

    public ReverbSampleProvider(ISampleProvider source)
    {
        _source = source;
        _channels = source.WaveFormat.Channels;
        var scale = source.WaveFormat.SampleRate / 44100d;
        _combs = new CombFilter[_channels][];
        _allPasses = new AllPassFilter[_channels][];
        for (var c = 0; c < _channels; c++)
        {
            var spread = c * StereoSpread;
            _combs[c] = [.. CombTunings.Select(t => new CombFilter((int)((t + spread) * scale), 0.84f, 0.2f))];
            _allPasses[c] = [.. AllPassTunings.Select(t => new AllPassFilter((int)((t + spread) * scale), 0.5f))];
        }
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    /// <summary>Wet/dry mix 0-1; at 0 the source passes through untouched.</summary>
    public float Mix { get; set; }

    public int Read(float[] buffer, int offset, int count)
    {
        var read = _source.Read(buffer, offset, count);
        var mix = Math.Clamp(Mix, 0f, 1f);
        if (mix <= 0f)
        {
            return read;
        }

        // Equal-power crossfade: the tail does not correlate with the dry sound, so their powers add.
        var dry = MathF.Cos(mix * MathF.PI / 2);
        var wetGain = MathF.Sin(mix * MathF.PI / 2) * WetGain;
        for (var i = 0; i + _channels <= read; i += _channels)
        {
            // Every channel's room is fed the same mono sum, as in a real space.
            var input = 0f;
            for (var c = 0; c < _channels; c++)
            {
                input += buffer[offset + i + c];
            }

            input *= InputGain / _channels;
            for (var c = 0; c < _channels; c++)
            {
                var wet = 0f;
                foreach (var comb in _combs[c])
                {
                    wet += comb.Process(input);
                }

                foreach (var allPass in _allPasses[c])
                {
                    wet = allPass.Process(wet);
                }

                var index = offset + i + c;
                buffer[index] = (buffer[index] * dry) + (wet * wetGain);
            }
        }

        return read;
    }
}
