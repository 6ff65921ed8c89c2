/*
 * Captures a WASAPI device into a buffer, converts it to the canonical mix channel count and
 * sample rate, and feeds the result through a `VoiceChain`. The chain's output and level are
 * exposed, and the setters forward effect, console, cleanup and volume changes to it. Captured
 * bytes reach the chain only when something pulls from `Output`.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Oblezo.Audio;

public sealed class MicPassthroughSource : IDisposable
{
    private readonly WasapiCapture _capture;
    private readonly BufferedWaveProvider _buffer;
    private readonly VoiceChain _chain;

    public float Level => _chain.Level;

    public ISampleProvider Output => _chain.Output;

    public MicPassthroughSource(MMDevice device)
    {
        _capture = new WasapiCapture(device);
        // Keeps up to 2 s of audio. When nothing pulls `Output`, samples that do not fit are
        // dropped instead of raising an error.
        _buffer = new BufferedWaveProvider(_capture.WaveFormat)
        {
            DiscardOnBufferOverflow = true,
            BufferDuration = TimeSpan.FromSeconds(2)
        };
        _capture.DataAvailable += (_, e) => _buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);

        ISampleProvider source = _buffer.ToSampleProvider();
        // Normalize mic channel count + sample rate to the canonical mix format so the chain and mixer agree.
        var canonical = CachedSound.CanonicalFormat;
        // Only mono and stereo conversions are handled here; any other channel count passes
        // through unchanged.
        if (source.WaveFormat.Channels == 1 && canonical.Channels == 2)
        {
            source = new MonoToStereoSampleProvider(source);
        }
        else if (source.WaveFormat.Channels == 2 && canonical.Channels == 1)
        {
            source = new StereoToMonoSampleProvider(source);
        }
        if (source.WaveFormat.SampleRate != canonical.SampleRate)
        {
            // Resampling runs after the channel conversion, so the resampler sees the final
            // channel count.
            source = new WdlResamplingSampleProvider(source, canonical.SampleRate);
        }

        _chain = new VoiceChain(source);
        // Capture starts last, after the handler and chain exist.
        _capture.StartRecording();
    }

    public void SetVolume(float volume)
    {
        _chain.SetVolume(volume);
    }

    public void SetVoiceEffect(Oblezo.Core.Models.VoiceEffect effect)
    {
        _chain.Apply(effect);
    }

    public void SetConsole(Oblezo.Core.Models.ConsoleSettings console)
    {
        _chain.ApplyConsole(console);
    }

    public VoiceChain Chain => _chain;

    public void SetCleanup(bool denoise, bool gate, double sensitivityPercent)
    {
        _chain.SetCleanup(denoise, gate, sensitivityPercent);
    }

    public void Dispose()
    {
        // Capture is stopped before the chain is disposed, so no more data arrives while the chain
        // is torn down.
        _capture.StopRecording();
        _capture.Dispose();
        _chain.Dispose();
    }
}
