using NAudio.Wave;

namespace Oblezo.Audio;

/// <summary>
/// Passes audio through and keeps the peak of the last block read, for the level meters.
/// </summary>
public sealed class LevelMeterSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private volatile float _level;

    public LevelMeterSampleProvider(ISampleProvider source)
    {
        _source = source;
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    /// <summary>Peak of the last block across all channels, 0-1 for unclipped audio.</summary>
    public float Level => _level;

    public int Read(float[] buffer, int offset, int count)
    {
        var read = _source.Read(buffer, offset, count);
        var peak = 0f;
        for (var i = 0; i < read; i++)
        {
            peak = Math.Max(peak, Math.Abs(buffer[offset + i]));
        }

        _level = peak;
        return read;
    }
}
