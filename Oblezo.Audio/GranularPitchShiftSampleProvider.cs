using NAudio.Wave;

namespace Oblezo.Audio;

/// <summary>
/// Two-head granular pitch shifter. Each channel keeps a delay line of three grains; two read
/// heads, one grain apart, are crossfaded with triangle windows and drift through that history at
/// a pitch-dependent rate. `PitchRatio` above 1 raises pitch, below 1 lowers it.
/// Grain state streams across chunks so the effect stays continuous when buffers don't align —
/// without this, every chunk boundary would snap the read heads back.
/// </summary>
public sealed class GranularPitchShiftSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly int _channels;
    private readonly int _grainSize;
    private readonly float[][] _delay;
    private readonly int _delayLength;
    private readonly float[] _readBuf;

    private int _writePos;
    private double _age0;
    private double _age1;

    public WaveFormat WaveFormat => _source.WaveFormat;

    public float PitchRatio { get; set; } = 1f;

    public GranularPitchShiftSampleProvider(ISampleProvider source, double grainSeconds = 0.050)
    {
        _source = source;
        _channels = source.WaveFormat.Channels;
        // At least 64 frames per grain; e.g. 48000 Hz × 0.050 s gives 2400.
        _grainSize = Math.Max(64, (int)(source.WaveFormat.SampleRate * grainSeconds));
        // 3 grains buys a full pitch cycle with margin so heads never collide against the write pointer.
        _delayLength = _grainSize * 3;
        _delay = new float[_channels][];
        for (var c = 0; c < _channels; c++)
        {
            _delay[c] = new float[_delayLength];
        }

        _readBuf = new float[4096];

        // age1 staggered by one grain so the two triangle windows overlap into a constant-gain crossfade.
        _age0 = 0d;
        _age1 = _grainSize;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        var totalFrames = count / _channels;
        var produced = 0;

        while (produced < totalFrames)
        {
            // Chunks are capped by the 4096-sample scratch buffer, i.e. 2048 frames for stereo.
            var requested = Math.Min(totalFrames - produced, _readBuf.Length / _channels);
            var samplesRead = _source.Read(_readBuf, 0, requested * _channels);
            if (samplesRead == 0)
            {
                break;
            }
            var framesRead = samplesRead / _channels;

            // Skip the granular machinery entirely when pitch is unity — clean copy that still fills the delay line.
            var pitch = Math.Clamp(PitchRatio, 0.25f, 4f);
            if (Math.Abs(pitch - 1f) < 0.001f)
            {
                for (var i = 0; i < framesRead; i++)
                {
                    for (var ch = 0; ch < _channels; ch++)
                    {
                        var sample = _readBuf[(i * _channels) + ch];
                        _delay[ch][_writePos] = sample;
                        buffer[offset + ((produced + i) * _channels) + ch] = sample;
                    }
                    _writePos = (_writePos + 1) % _delayLength;
                }
                produced += framesRead;
                // A short read means the source ran dry, so stop rather than loop on an empty
                // source.
                if (samplesRead < requested * _channels)
                {
                    break;
                }
                continue;
            }

            // Each head's age cycles over two grains; its triangle window peaks at one grain.
            var window = _grainSize * 2d;
            // Age drifts by 1 - pitch per output frame, e.g. pitch 1.5 lowers age by 0.5, so the
            // head reads history faster than real time.
            var agePerSample = 1d - pitch;

            for (var i = 0; i < framesRead; i++)
            {
                for (var ch = 0; ch < _channels; ch++)
                {
                    // Input is written before reading so age 0 refers to the current frame.
                    _delay[ch][_writePos] = _readBuf[(i * _channels) + ch];
                }

                var gain0 = TriangleWindow(_age0);
                var gain1 = TriangleWindow(_age1);

                for (var ch = 0; ch < _channels; ch++)
                {
                    var s0 = gain0 > 0f ? ReadInterpolated(ch, _age0) * gain0 : 0f;
                    var s1 = gain1 > 0f ? ReadInterpolated(ch, _age1) * gain1 : 0f;
                    buffer[offset + ((produced + i) * _channels) + ch] = s0 + s1;
                }

                _writePos++;
                if (_writePos >= _delayLength)
                {
                    _writePos = 0;
                }

                _age0 += agePerSample;
                _age1 += agePerSample;
                // Wrap into [0, window) instead of clamping — clamping freezes the head and creates ratcheting noise.
                if (_age0 < 0d)
                {
                    _age0 += window;
                }
                else if (_age0 >= window)
                {
                    _age0 -= window;
                }
                if (_age1 < 0d)
                {
                    _age1 += window;
                }
                else if (_age1 >= window)
                {
                    _age1 -= window;
                }
            }

            produced += framesRead;
            if (samplesRead < requested * _channels)
            {
                break;
            }
        }

        // Returns fewer samples than requested once the source ends, which signals end of stream.
        return produced * _channels;
    }

    private float TriangleWindow(double age)
    {
        var window = _grainSize;
        // Rises 0→1 over the first grain and falls 1→0 over the second; the two heads a grain
        // apart sum to 1.
        return age <= window ? (float)(age / window) : (float)(2d - (age / window));
    }

    private float ReadInterpolated(int channel, double age)
    {
        // Ages stay below two grains, inside the three-grain delay line, so reads never wrap onto
        // unwritten or overwritten data.
        var fractional = _writePos - age;
        fractional %= _delayLength;
        if (fractional < 0d)
        {
            fractional += _delayLength;
        }

        var index = (int)fractional;
        var nextIndex = index + 1;
        if (nextIndex >= _delayLength)
        {
            nextIndex = 0;
        }
        var frac = (float)(fractional - index);
        var line = _delay[channel];
        // Linear interpolation between neighbouring delay samples for fractional ages.
        return line[index] + ((line[nextIndex] - line[index]) * frac);
    }
}
