using Oblezo.Audio;

namespace Oblezo.Tests;

public sealed class StudioTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "oblezo-tests", Guid.NewGuid().ToString("N"));

    public StudioTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private string Path_(string name) => Path.Combine(_folder, name);

    private static float Tone(double t) => 0.2f * (float)Math.Sin(2 * Math.PI * 440 * t);

    private static MixTrackSpec Track(string path, double start = 0, double trimStart = 0, double trimEnd = 100,
        double volume = 100, double fadeIn = 0, double fadeOut = 0, double gainDb = 0)
        => new(path, trimStart, trimEnd, volume, fadeIn, fadeOut, gainDb, 0, 0, start);

    /// <summary>Reads a mixdown back as 44.1 kHz stereo floats.</summary>
    private static float[] Read(string path)
    {
        using var opened = AudioFileFactory.Open(path);
        Assert.Equal((44100, 2), (opened.Source.WaveFormat.SampleRate, opened.Source.WaveFormat.Channels));
        var samples = new List<float>();
        var buffer = new float[8192];
        int read;
        while ((read = opened.Source.Read(buffer, 0, buffer.Length)) > 0) samples.AddRange(buffer.Take(read));
        return [.. samples];
    }

    /// <summary>Peak between two times of an interleaved stereo 44.1 kHz mix.</summary>
    private static float Peak(float[] mix, double from, double to)
        => mix.Skip((int)(from * 88200)).Take((int)((to - from) * 88200)).Select(Math.Abs).DefaultIfEmpty().Max();

    [Fact]
    public void MixdownPlacesTracksAtTheirOffsets()
    {
        // A mono 44.1 kHz track at 0 s and a stereo 48 kHz one at 2 s: "X-X", 3 s long.
        var voice = AudioEngineTests.Wav(Path_("voix.wav"), 1, Tone);
        var music = AudioEngineTests.Wav(Path_("musique.wav"), 1, Tone, rate: 48000, channels: 2);
        StudioMixer.Mixdown([Track(voice), Track(music, start: 2)], Path_("mix.wav"), 100);
        var mix = Read(Path_("mix.wav"));
        Assert.Equal(3, mix.Length / 88200d, 0.01);
        Assert.InRange(Peak(mix, 0, 1), 0.19f, 0.21f);
        Assert.True(Peak(mix, 1.01, 1.99) < 0.01f);
        Assert.InRange(Peak(mix, 2, 3), 0.19f, 0.21f);

        // Played together, they add up.
        StudioMixer.Mixdown([Track(voice), Track(voice)], Path_("both.wav"), 100);
        Assert.InRange(Peak(Read(Path_("both.wav")), 0, 1), 0.38f, 0.42f);
    }

    [Fact]
    public void MixdownKeepsTheTrimmedPartWithItsFadesAndLevels()
    {
        // First half at 0.2, second half at 0.4; the trim keeps 25 %–75 % of it.
        var steps = AudioEngineTests.Wav(Path_("steps.wav"), 1, t => (t < 0.5 ? 0.2f : 0.4f) * (float)Math.Sin(2 * Math.PI * 440 * t));
        StudioMixer.Mixdown([Track(steps, trimStart: 25, trimEnd: 75)], Path_("trim.wav"), 100);
        var trimmed = Read(Path_("trim.wav"));
        Assert.Equal(0.5, trimmed.Length / 88200d, 0.01);
        Assert.InRange(Peak(trimmed, 0, 0.24), 0.19f, 0.21f);
        Assert.InRange(Peak(trimmed, 0.26, 0.5), 0.39f, 0.41f);

        // Fades: quiet at the very start and end, full in the middle.
        var tone = AudioEngineTests.Wav(Path_("tone.wav"), 1, Tone);
        StudioMixer.Mixdown([Track(tone, fadeIn: 0.5, fadeOut: 0.5)], Path_("fades.wav"), 100);
        var faded = Read(Path_("fades.wav"));
        Assert.True(Peak(faded, 0, 0.05) < 0.025f && Peak(faded, 0.95, 1) < 0.025f);
        Assert.InRange(Peak(faded, 0.45, 0.55), 0.18f, 0.21f);

        // Volume 50 % at +6 dB is unity; the master then scales the whole file: 50 % halves it, 0 % is silence.
        float Master(double percent)
        {
            StudioMixer.Mixdown([Track(tone, volume: 50, gainDb: 20 * Math.Log10(2))], Path_("master.wav"), percent);
            return Peak(Read(Path_("master.wav")), 0, 1);
        }
        Assert.InRange(Master(100), 0.19f, 0.21f);
        Assert.InRange(Master(50), 0.09f, 0.11f);
        Assert.Equal(0f, Master(0));
    }

    [Fact]
    public void WaveformPeaksFollowTheSound()
    {
        // Silent first half, 0.5 second half, in ten slices.
        var path = AudioEngineTests.Wav(Path_("half.wav"), 1, t => t < 0.5 ? 0 : 0.5f * (float)Math.Sin(2 * Math.PI * 440 * t));
        using var opened = AudioFileFactory.Open(path);
        var peaks = WaveformAnalyzer.ComputePeaks(opened.Source, opened.TotalTime, 10);
        Assert.Equal(10, peaks.Length);
        Assert.All(peaks.Take(5), p => Assert.True(p < 0.001f));
        Assert.All(peaks.Skip(5), p => Assert.InRange(p, 0.48f, 0.51f));
    }

    [Fact]
    public void ExportToWavReadsBack()
    {
        var source = AudioEngineTests.Wav(Path_("source.wav"), 0.5, Tone, rate: 22050);
        var dest = Path_("copie" + AudioExporter.GetExtension(ExportFormat.Wav));
        AudioExporter.Export(source, dest, ExportFormat.Wav);
        using (var opened = AudioFileFactory.Open(dest))
        {
            Assert.Equal(0.5, opened.TotalTime.TotalSeconds, 0.01);
            var peaks = WaveformAnalyzer.ComputePeaks(opened.Source, opened.TotalTime, 4);
            Assert.All(peaks, p => Assert.InRange(p, 0.19f, 0.21f));
        }

        // A mix written straight to its WAV destination is left as it is.
        AudioExporter.Export(dest, dest, ExportFormat.Wav);
        Assert.True(new FileInfo(dest).Length > 0);
        // The studio compares these extensions with a track's format.
        Assert.Equal(".m4a", AudioExporter.GetExtension(ExportFormat.Aac));
        if (!OperatingSystem.IsWindows())
        {
            Assert.Throws<PlatformNotSupportedException>(() => AudioExporter.Export(source, Path_("x.mp3"), ExportFormat.Mp3));
        }
    }
}
