using NAudio.Wave;

namespace Oblezo.Audio;

/// <summary>
/// Reduces a sound to a row of peaks for drawing its waveform.
/// </summary>
public static class WaveformAnalyzer
{
    /// <summary>
    /// Reads the source to its end and returns, for each of <paramref name="count"/> equal slices
    /// of the duration, the loudest absolute sample across channels (0 to 1 for unclipped audio).
    /// Audio past the stated duration counts toward the last slice.
    /// </summary>
    public static float[] ComputePeaks(ISampleProvider source, TimeSpan duration, int count = 400)
    {
        var peaks = new float[count];
        if (count <= 0) return peaks;

        var channels = Math.Max(1, source.WaveFormat.Channels);
        var totalFrames = (long)(Math.Max(0, duration.TotalSeconds) * source.WaveFormat.SampleRate);
        // At least one frame per slice, so a zero duration puts everything in the first slices
        // instead of dividing by zero.
        var framesPerPeak = Math.Max(1, (totalFrames + count - 1) / count);

        var buffer = new float[source.WaveFormat.SampleRate * channels];
        long frame = 0;
        int read;
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
        {
            for (var i = 0; i < read; i++)
            {
                var slice = (int)Math.Min(count - 1, (frame + i / channels) / framesPerPeak);
                var value = Math.Abs(buffer[i]);
                if (value > peaks[slice]) peaks[slice] = value;
            }
            frame += read / channels;
        }
        return peaks;
    }
}
