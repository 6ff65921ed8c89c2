using NAudio.Wave;
using Oblezo.Audio;
using Oblezo.Core.Models;

namespace Oblezo.Tests;

public sealed class AudioEngineTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "oblezo-tests", Guid.NewGuid().ToString("N"));
    private readonly AudioEngine _engine = new();
    private readonly List<Guid> _ended = [];

    public AudioEngineTests()
    {
        Directory.CreateDirectory(_folder);
        _engine.VoicePlaybackEnded += (_, id) => { lock (_ended) _ended.Add(id); };
    }

    public void Dispose()
    {
        _engine.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>Writes a 16-bit WAV of <paramref name="seconds"/> holding signal(t).</summary>
    internal static string Wav(string path, double seconds, Func<double, float> signal, int rate = 44100, int channels = 1)
    {
        using var writer = new WaveFileWriter(path, new WaveFormat(rate, 16, channels));
        for (var i = 0; i < (int)(seconds * rate); i++)
        {
            for (var c = 0; c < channels; c++) writer.WriteSample(signal((double)i / rate));
        }
        return path;
    }

    private static float Tone(double t) => 0.2f * (float)Math.Sin(2 * Math.PI * 440 * t);

    private SoundClip Clip(double seconds, PlaybackMode mode = PlaybackMode.Play) => new()
    {
        FilePath = Wav(Path.Combine(_folder, Guid.NewGuid() + ".wav"), seconds, Tone),
        PlaybackMode = mode
    };

    private bool Ended(Guid id) { lock (_ended) return _ended.Contains(id); }

    private bool WaitEnded(Guid id, int timeoutMs)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!Ended(id) && DateTime.UtcNow < until) Thread.Sleep(5);
        return Ended(id);
    }

    [Fact]
    public void WithoutDeviceSoundsPlayInRealTimeAndEnd()
    {
        // A 0.3 s sound is tracked while it plays and ends by itself, not before its length.
        var started = DateTime.UtcNow;
        var voice = _engine.PlaySound(Clip(0.3));
        Assert.False(Ended(voice));
        Assert.True(WaitEnded(voice, 3000));
        Assert.InRange((DateTime.UtcNow - started).TotalSeconds, 0.2, 2.5);
        // Nothing reaches a virtual cable when there is none.
        Assert.False(_engine.IsBroadcastingSound);

        // A loop outlives its length until it is stopped; a fade-out takes its time, a plain stop does not.
        var loop = _engine.PlaySound(Clip(0.1, PlaybackMode.Loop));
        var other = _engine.PlaySound(Clip(5));
        Thread.Sleep(300);
        Assert.False(Ended(loop));
        var stopAt = DateTime.UtcNow;
        _engine.StopVoice(loop, StopBehavior.FadeOut);
        _engine.StopVoice(other, StopBehavior.StopImmediately);
        Assert.True(WaitEnded(other, 1000));
        Assert.False(Ended(loop));
        Assert.True(WaitEnded(loop, 3000));
        Assert.InRange((DateTime.UtcNow - stopAt).TotalSeconds, 0.3, 2.5);

        // A loop of an empty sound has nothing to repeat: it ends instead of holding the audio thread.
        var empty = _engine.PlaySound(new SoundClip { FilePath = Wav(Path.Combine(_folder, "vide.wav"), 0, Tone), PlaybackMode = PlaybackMode.Loop });
        Assert.True(WaitEnded(empty, 1000));
    }

    [Fact]
    public void MissingOrBrokenFilesThrowAndStopAllEndsEverything()
    {
        Assert.Throws<FileNotFoundException>(() => _engine.PlaySound(new SoundClip { FilePath = Path.Combine(_folder, "absent.wav") }));
        var broken = Path.Combine(_folder, "broken.wav");
        File.WriteAllText(broken, "ceci n'est pas un fichier audio");
        var error = Record.Exception(() => _engine.PlaySound(new SoundClip { FilePath = broken }));
        Assert.True(error is NotSupportedException or InvalidOperationException or IOException, error?.GetType().Name);

        // The other sounds still play, and "stop all" ends every one of them.
        var a = _engine.PlaySound(Clip(5));
        var b = _engine.PlaySound(Clip(5, PlaybackMode.Loop));
        _engine.StopAll();
        Assert.True(WaitEnded(a, 1000) && WaitEnded(b, 1000));
    }

    [Fact]
    public void DecodedSoundsAreKeptUntilForgotten()
    {
        var clip = Clip(0.1);
        _engine.PlaySound(clip);
        // The decoded copy is reused even though the file has changed since...
        File.WriteAllText(clip.FilePath, "abîmé");
        _engine.PlaySound(clip);
        // ...until the sound is forgotten: then the file is read again.
        _engine.ForgetSound(clip.FilePath);
        Assert.ThrowsAny<Exception>(() => _engine.PlaySound(clip));
    }
}
