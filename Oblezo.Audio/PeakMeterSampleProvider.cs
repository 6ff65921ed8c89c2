/*
 * Passes audio through unchanged while tracking the largest absolute sample seen since the last
 * `ReadAndResetPeak`. Each poll therefore reports the peak of the interval that just ended.
 */
using NAudio.Wave;

namespace Oblezo.Audio;

public sealed class PeakMeterSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private float _peak;

    public PeakMeterSampleProvider(ISampleProvider source)
    {
        _source = source;
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public float ReadAndResetPeak()
    {
        var peak = _peak;
        _peak = 0f;
        return peak;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        var read = _source.Read(buffer, offset, count);
        for (var i = 0; i < read; i++)
        {
            var sample = Math.Abs(buffer[offset + i]);
            if (sample > _peak)
            {
                _peak = sample;
            }
        }
        return read;
    }
}
