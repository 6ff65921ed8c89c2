using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using NVorbis;

namespace Oblezo.Audio;

/// <summary>
/// Opens any audio file the app accepts as float samples. WAV goes through WaveFileReader and OGG
/// through NVorbis (a built-in decoder, independent of Windows); everything else (mp3, flac, m4a,
/// video) goes through Media Foundation, so only on Windows. A file that cannot be decoded throws
/// NotSupportedException (or COMException from Media Foundation, or IOException when the file
/// cannot be read), which the importers catch.
/// </summary>
public static class AudioFileFactory
{
    public static OpenedAudioFile Open(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension != ".wav" && extension != ".ogg")
        {
            return OperatingSystem.IsWindows()
                ? FromWaveStream(new MediaFoundationReader(path), null)
                : throw new NotSupportedException($"Le format « {extension} » n'est lisible que sous Windows.");
        }

        // The file is opened here and closed with the reader, or at once when decoding fails.
        var file = File.OpenRead(path);
        try
        {
            return extension == ".wav"
                ? FromWaveStream(new WaveFileReader(file), file)
                : FromVorbis(new VorbisReader(file, closeOnDispose: true));
        }
        catch (Exception ex)
        {
            file.Dispose();
            if (ex is IOException or NotSupportedException or InvalidOperationException)
            {
                throw;
            }

            // Malformed files surface as FormatException, ArgumentException or
            // InvalidDataException; the importers expect one of the types above.
            throw new NotSupportedException($"Fichier audio illisible : {Path.GetFileName(path)}", ex);
        }
    }

    private static OpenedAudioFile FromWaveStream(WaveStream stream, Stream? file)
    {
        ISampleProvider source;
        try
        {
            source = stream.ToSampleProvider();
        }
        catch (ArgumentException) when (stream.WaveFormat is WaveFormatExtraData { Encoding: WaveFormatEncoding.Extensible, ExtraData.Length: >= 8 } extensible)
        {
            // WAVE_FORMAT_EXTENSIBLE (24-bit and multichannel WAVs): its sub-format, after the
            // valid bits and the channel mask, says whether the samples are PCM (1) or float (3).
            var format = extensible.ExtraData[6] == 3
                ? WaveFormat.CreateIeeeFloatWaveFormat(extensible.SampleRate, extensible.Channels)
                : new WaveFormat(extensible.SampleRate, extensible.BitsPerSample, extensible.Channels);
            source = new RawSourceWaveStream(stream, format).ToSampleProvider();
        }
        catch (ArgumentException ex)
        {
            // An encoding with no sample converter (ADPCM, µ-law...).
            stream.Dispose();
            throw new NotSupportedException(ex.Message, ex);
        }

        return new OpenedAudioFile(source, stream.TotalTime, time => stream.CurrentTime = time, () =>
        {
            stream.Dispose();
            file?.Dispose();
        });
    }

    private static OpenedAudioFile FromVorbis(VorbisReader reader)
    {
        return new OpenedAudioFile(new VorbisSampleProvider(reader), reader.TotalTime,
            time => reader.TimePosition = time, reader.Dispose);
    }

    /// <summary>NVorbis' interleaved float output as a sample provider.</summary>
    private sealed class VorbisSampleProvider : ISampleProvider
    {
        private readonly VorbisReader _reader;

        public VorbisSampleProvider(VorbisReader reader)
        {
            _reader = reader;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(reader.SampleRate, reader.Channels);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count)
        {
            // NVorbis reads whole frames only.
            return _reader.ReadSamples(buffer, offset, count - (count % _reader.Channels));
        }
    }
}

/// <summary>
/// An opened audio file: its samples (one or two channels), length and seek. Disposing closes the file.
/// </summary>
public sealed class OpenedAudioFile : IDisposable
{
    private readonly Action<TimeSpan> _seek;
    private readonly Action _close;

    internal OpenedAudioFile(ISampleProvider source, TimeSpan totalTime, Action<TimeSpan> seek, Action close)
    {
        // Wider sources (5.1 from videos) keep their front pair, so callers get mono or stereo.
        Source = source.WaveFormat.Channels > 2 ? new MultiplexingSampleProvider([source], 2) : source;
        TotalTime = totalTime;
        _seek = seek;
        _close = close;
    }

    public ISampleProvider Source { get; }

    public TimeSpan TotalTime { get; }

    /// <summary>Moves the read position; Source continues from there.</summary>
    public void Seek(TimeSpan position) => _seek(position);

    public void Dispose() => _close();
}
