using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Oblezo.Audio;

/// <summary>
/// Whole sound decoded up front into memory, already in the canonical output format. Short clips
/// and loops are only a few hundred KB, so decode cost is paid once and every trigger is then a
/// cheap memory copy — which also lets several sounds (and several voices of the same one) overlap.
/// </summary>
public sealed class CachedSound
{
    public static readonly WaveFormat CanonicalFormat = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);

    public float[] Data { get; }

    public TimeSpan Duration { get; }

    public CachedSound(string filePath)
    {
        using var opened = AudioFileFactory.Open(filePath);
        ISampleProvider source = opened.Source;

        // Convert once here rather than while mixing.
        if (source.WaveFormat.Channels == 1)
        {
            source = new MonoToStereoSampleProvider(source);
        }
        else if (source.WaveFormat.Channels > 2)
        {
            // Wider sources keep their front pair.
            source = new MultiplexingSampleProvider([source], 2);
        }

        if (source.WaveFormat.SampleRate != CanonicalFormat.SampleRate)
        {
            source = new WdlResamplingSampleProvider(source, CanonicalFormat.SampleRate);
        }

        var all = new List<float>();
        // One second of canonical audio per read: 44100 frames times 2 channels is 88200 floats.
        var chunk = new float[CanonicalFormat.SampleRate * CanonicalFormat.Channels];
        int read;
        while ((read = source.Read(chunk, 0, chunk.Length)) > 0)
        {
            all.AddRange(chunk.AsSpan(0, read).ToArray());
        }

        Data = [.. all];
        // Duration comes from the opened file, not from the decoded sample count.
        Duration = opened.TotalTime;
    }

    public CachedSoundReader CreateReader(bool loop) => new(this, loop);
}

public sealed class CachedSoundReader : ISampleProvider
{
    private readonly CachedSound _sound;
    private readonly bool _loop;
    private int _position;

    /// <summary>Set when a non-looping pass reaches the end.</summary>
    public volatile bool Finished;

    public CachedSoundReader(CachedSound sound, bool loop)
    {
        _sound = sound;
        _loop = loop;
    }

    public WaveFormat WaveFormat => CachedSound.CanonicalFormat;

    public int Read(float[] buffer, int offset, int count)
    {
        var data = _sound.Data;
        var read = 0;
        while (read < count)
        {
            // Position counts interleaved floats, not frames.
            var available = data.Length - _position;
            if (available <= 0)
            {
                // A non-looping reader, or a loop of an empty sound, returns fewer samples than
                // asked at the end, and zero on every later read.
                if (!_loop || data.Length == 0)
                {
                    Finished = true;
                    break;
                }

                // Looping wraps inside the same call, so one read can span the loop point without
                // a gap.
                _position = 0;
                available = data.Length;
            }

            var toCopy = Math.Min(available, count - read);
            Array.Copy(data, _position, buffer, offset + read, toCopy);
            _position += toCopy;
            read += toCopy;
        }

        return read;
    }
}
