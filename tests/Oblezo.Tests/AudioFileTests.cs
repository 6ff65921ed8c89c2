/*
 * Checks that audio files open through AudioFileFactory and CachedSound with the expected formats,
 * lengths and levels. The cases are a WAV written on the fly, a bundled OGG of the same tone, a
 * 24-bit extensible WAV, a six-channel WAV reduced to its front pair and mixed by StudioMixer, and
 * files that cannot be decoded. Each test instance writes into its own temporary folder, which the
 * constructor creates and Dispose deletes with everything in it.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Oblezo.Audio;

namespace Oblezo.Tests;

public sealed class AudioFileTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets a fresh folder named by a new
    /// GUID and never sees another test's files.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "oblezo-tests", Guid.NewGuid().ToString("N"));

    public AudioFileTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void WavAndOggDecodeToTheCanonicalFormatAndSeek()
    {
        // Half a second of a 440 Hz sine at 0.5, mono 22.05 kHz: the OGG file in Data/ holds the same.
        var wav = Path.Combine(_folder, "tone.wav");
        // CreateWaveFile16 writes 16-bit samples, and Take stops the endless generator after 0.5
        // s, which is 11025 samples at 22050 Hz mono.
        WaveFileWriter.CreateWaveFile16(wav, new SignalGenerator(22050, 1)
            { Gain = 0.5, Frequency = 440, Type = SignalGeneratorType.Sin }.Take(TimeSpan.FromSeconds(0.5)));
        var ogg = Path.Combine(AppContext.BaseDirectory, "Data", "tone.ogg");

        foreach (var path in new[] { wav, ogg })
        {
            using (var opened = AudioFileFactory.Open(path))
            {
                Assert.Equal(0.5, opened.TotalTime.TotalSeconds, 0.02);
                // The opened source keeps the file's own rate and channel count, unlike
                // CachedSound below.
                Assert.Equal((22050, 1), (opened.Source.WaveFormat.SampleRate, opened.Source.WaveFormat.Channels));

                // From the middle, about half of the 11025 samples are left.
                opened.Seek(TimeSpan.FromSeconds(0.25));
                var rest = 0;
                var buffer = new float[4096];
                int read;
                while ((read = opened.Source.Read(buffer, 0, buffer.Length)) > 0) rest += read;
                // 0.25 s at 22050 Hz is 5512 samples, and the range leaves about 300 samples of
                // slack either side of that.
                Assert.InRange(rest, 5200, 5800);
            }

            // CachedSound resamples to 44.1 kHz stereo and keeps the tone's level and pitch.
            var sound = new CachedSound(path);
            Assert.Equal(0.5, sound.Duration.TotalSeconds, 0.02);
            // 0.5 s of 44.1 kHz stereo is 22050 frames, or 44100 interleaved floats.
            Assert.InRange(sound.Data.Length, 43000, 45200);
            Assert.InRange(sound.Data.Max(), 0.45f, 0.56f);
            var left = sound.Data.Where((_, i) => i % 2 == 0).ToArray();
            // Even indexes are left and odd indexes are right, so equal halves mean the mono tone
            // was copied to both channels.
            Assert.Equal(left, sound.Data.Where((_, i) => i % 2 == 1));
            var crossings = Enumerable.Range(1, left.Length - 1).Count(i => left[i - 1] < 0 && left[i] >= 0);
            // A 440 Hz tone has 220 upward zero crossings in 0.5 s, so this count checks that the
            // pitch came through resampling.
            Assert.InRange(crossings, 215, 225);
        }
    }

    [Fact]
    public void ExtensibleWavOf24BitsDecodes()
    {
        var path = Path.Combine(_folder, "24bits.wav");
        // WaveFormatExtensible gives a 24-bit stereo header, and WriteSamples converts the floats
        // to that width.
        using (var writer = new WaveFileWriter(path, new WaveFormatExtensible(48000, 24, 2)))
        {
            var tone = new SignalGenerator(48000, 2) { Gain = 0.5, Frequency = 440 }.Take(TimeSpan.FromSeconds(0.5));
            var buffer = new float[48000];
            // One Read of 48000 floats takes 24000 stereo frames, the whole 0.5 s tone, which is
            // exactly what the later Read expects to get back.
            writer.WriteSamples(buffer, 0, tone.Read(buffer, 0, buffer.Length));
        }

        using var opened = AudioFileFactory.Open(path);
        var samples = new float[48000];
        Assert.Equal(48000, opened.Source.Read(samples, 0, samples.Length));
        Assert.InRange(samples.Max(), 0.49f, 0.51f);
    }

    [Fact]
    public void SixChannelWavKeepsItsFrontPairWhenImportedAndMixed()
    {
        // 48 kHz 5.1: a 0.5 tone in front left, 0.25 in front right, 0.9 in the four others.
        var path = Path.Combine(_folder, "5.1.wav");
        float[] gains = [0.5f, 0.25f, 0.9f, 0.9f, 0.9f, 0.9f];
        using (var writer = new WaveFileWriter(path, new WaveFormat(48000, 16, 6)))
        {
            var samples = new float[24000 * 6];
            for (var i = 0; i < samples.Length; i++)
                samples[i] = gains[i % 6] * MathF.Sin(2 * MathF.PI * 440 * (i / 6) / 48000f);
            writer.WriteSamples(samples, 0, samples.Length);
        }

        using (var opened = AudioFileFactory.Open(path))
        {
            // The six channels come out as two.
            Assert.Equal(2, opened.Source.WaveFormat.Channels);
            var front = new float[48000];
            Assert.Equal(48000, opened.Source.Read(front, 0, front.Length));
            Assert.InRange(front.Where((_, i) => i % 2 == 0).Max(), 0.49f, 0.51f);
            // Odd indexes are front right at 0.25; a peak near 0.9 would mean the other four
            // channels leaked into it.
            Assert.InRange(front.Where((_, i) => i % 2 == 1).Max(), 0.24f, 0.26f);
        }

        var sound = new CachedSound(path);
        Assert.InRange(sound.Data.Where((_, i) => i % 2 == 1).Max(), 0.23f, 0.27f);

        // The studio's mixdown, denoise included.
        var mix = Path.Combine(_folder, "mix.wav");
        // The source is mixed from its start, untrimmed and at full volume, so the mix should last
        // as long as the source.
        StudioMixer.Mixdown([new MixTrackSpec(path, 0, 100, 100, 0, 0, 0, 0, 50, 0)], mix, 100);
        using var mixed = AudioFileFactory.Open(mix);
        Assert.Equal(0.5, mixed.TotalTime.TotalSeconds, 0.02);
    }

    [Fact]
    public void UndecodableFilesThrowWhatTheImportCatches()
    {
        var garbage = new byte[2000];
        // A fixed seed gives the same 2000 bytes on every run.
        new Random(3).NextBytes(garbage);
        foreach (var name in new[] { "faux.wav", "faux.ogg", "faux.mp3", "vide.wav" })
        {
            var path = Path.Combine(_folder, name);
            File.WriteAllBytes(path, name.StartsWith("vide") ? [] : garbage);
            var ex = Record.Exception(() => AudioFileFactory.Open(path));
            // The message names the file and the exception type, so a file that opens without
            // throwing (null) fails with a readable cause.
            Assert.True(ex is NotSupportedException or InvalidOperationException or IOException
                or System.Runtime.InteropServices.COMException, $"{name}: {ex?.GetType()}");
        }

        // A missing file is the only case held to one exact exception type.
        Assert.Throws<FileNotFoundException>(() => AudioFileFactory.Open(Path.Combine(_folder, "absent.wav")));
    }
}
