/*
 * Encodes a sample source to an Ogg Vorbis file with the OggVorbisEncoder library. It first writes
 * the three Vorbis header packets on their own pages. It then reads blocks of up to 1024 frames,
 * splits them into per-channel arrays, feeds them to the encoder, and moves each finished packet
 * into Ogg pages written straight to the file. Encoding stops when the source returns 0, so an
 * endless source never finishes.
 */
using NAudio.Wave;
using OggVorbisEncoder;

namespace Oblezo.Audio;

/// <summary>
/// Encode a 32-bit float PCM source to a VBR OGG/Vorbis file.
/// </summary>
public static class OggVorbisWriter
{
    public static void Write(string destPath, ISampleProvider source, float quality = 0.5f)
    {
        var format = source.WaveFormat;
        var channels = format.Channels;
        var info = VorbisInfo.InitVariableBitRate(channels, format.SampleRate, quality);
        var comments = new Comments();

        // The Ogg stream serial number is taken from `Environment.TickCount`.
        var oggStream = new OggStream(Environment.TickCount);
        oggStream.PacketIn(HeaderPacketBuilder.BuildInfoPacket(info));
        oggStream.PacketIn(HeaderPacketBuilder.BuildCommentsPacket(comments));
        oggStream.PacketIn(HeaderPacketBuilder.BuildBooksPacket(info));

        using (var output = File.Create(destPath))
        {
            // The forced flush closes the header page so that audio packets begin on a new page,
            // as the Vorbis stream layout requires.
            FlushPages(oggStream, output, force: true);
            var processingState = ProcessingState.Create(info);
            var interleaved = new float[1024 * channels];
            var channelBuffers = new float[channels][];
            for (var c = 0; c < channels; c++)
            {
                channelBuffers[c] = new float[1024];
            }
            int read;
            while ((read = ReadFrames(source, interleaved, 1024, channels)) > 0)
            {
                for (var c = 0; c < channels; c++)
                {
                    for (var i = 0; i < read; i++)
                    {
                        // For stereo, [L0, R0, L1, R1] splits into L0, L1 for channel 0 and R0, R1
                        // for channel 1.
                        channelBuffers[c][i] = interleaved[(i * channels) + c];
                    }
                }
                // Only the first `read` entries of each channel buffer are passed on, so stale
                // values left over from a longer earlier block are never encoded.
                processingState.WriteData(channelBuffers, read);
                DrainPackets(processingState, oggStream, output);
            }
            // Marks the end of the stream, drains the last packets, and forces out the final
            // partial page.
            processingState.WriteEndOfStream();
            DrainPackets(processingState, oggStream, output);
            FlushPages(oggStream, output, force: true);
        }
    }

    private static int ReadFrames(ISampleProvider source, float[] interleaved, int frameCount, int channels)
    {
        var samples = source.Read(interleaved, 0, frameCount * channels);
        // Integer division drops a trailing partial frame.
        return samples / channels;
    }

    private static void DrainPackets(ProcessingState processingState, OggStream oggStream, Stream output)
    {
        while (processingState.PacketOut(out var packet))
        {
            oggStream.PacketIn(packet);
            // The unforced flush writes only pages that are full.
            FlushPages(oggStream, output, force: false);
        }
    }

    private static void FlushPages(OggStream oggStream, Stream output, bool force)
    {
        while (oggStream.PageOut(out var page, force))
        {
            output.Write(page.Header, 0, page.Header.Length);
            output.Write(page.Body, 0, page.Body.Length);
        }
    }
}
