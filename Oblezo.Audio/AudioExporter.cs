using NAudio.MediaFoundation;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Oblezo.Audio;

/// <summary>
/// Re-encodes an audio file into one of the studio's formats. WAV and OGG are written here on every
/// system; MP3, M4A, WMA and FLAC go through the Media Foundation encoders that Windows provides.
/// </summary>
public static class AudioExporter
{
    private const int CompressedBitRate = 192_000;

    public static string GetExtension(ExportFormat format) => format switch
    {
        ExportFormat.Mp3 => ".mp3",
        ExportFormat.Wav => ".wav",
        ExportFormat.Ogg => ".ogg",
        ExportFormat.Flac => ".flac",
        ExportFormat.Aac => ".m4a",
        ExportFormat.Wma => ".wma",
        _ => throw new ArgumentOutOfRangeException(nameof(format))
    };

    public static void Export(string sourcePath, string destPath, ExportFormat format)
    {
        // The studio mixes straight into the destination when WAV is chosen: it is already done.
        if (format == ExportFormat.Wav
            && string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(destPath), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        using var opened = AudioFileFactory.Open(sourcePath);
        switch (format)
        {
            case ExportFormat.Wav:
                WaveFileWriter.CreateWaveFile16(destPath, opened.Source);
                break;
            case ExportFormat.Ogg:
                OggVorbisWriter.Write(destPath, opened.Source);
                break;
            default:
                EncodeWithMediaFoundation(opened.Source, destPath, format);
                break;
        }
    }

    private static void EncodeWithMediaFoundation(ISampleProvider source, string destPath, ExportFormat format)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException(
                $"L'export {GetExtension(format)} passe par Media Foundation, disponible sous Windows seulement.");
        }

        // The Windows encoders take 16-bit PCM at the usual rates, one or two channels; wider
        // sources keep their front pair.
        if (source.WaveFormat.Channels > 2)
        {
            source = new MultiplexingSampleProvider([source], 2);
        }
        if (source.WaveFormat.SampleRate is not (44_100 or 48_000))
        {
            source = new WdlResamplingSampleProvider(source, 44_100);
        }
        var pcm = new SampleToWaveProvider16(source);

        MediaFoundationApi.Startup();
        var subtype = format switch
        {
            ExportFormat.Mp3 => AudioSubtypes.MFAudioFormat_MP3,
            ExportFormat.Aac => AudioSubtypes.MFAudioFormat_AAC,
            ExportFormat.Wma => AudioSubtypes.MFAudioFormat_WMAudioV8,
            _ => AudioSubtypes.MFAudioFormat_FLAC
        };
        // A null media type means this machine has no encoder for the format at this rate.
        var mediaType = MediaFoundationEncoder.SelectMediaType(subtype, pcm.WaveFormat, CompressedBitRate)
            ?? throw new InvalidOperationException($"Aucun encodeur {GetExtension(format)} n'est installé sur ce PC.");
        using var encoder = new MediaFoundationEncoder(mediaType);
        encoder.Encode(destPath, pcm);
    }
}
