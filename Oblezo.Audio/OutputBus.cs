/*
 * Builds one device's playback graph: `Mixer` → `Ducker` → `MasterVolumeNode` → `LiveMixer` →
 * `Meter` → `Tap` → a shared-mode, event-driven WASAPI output with 100 ms latency. Inputs added to
 * `Mixer` pass through ducking and master volume. Inputs added directly to `LiveMixer` bypass both
 * but are still metered and tapped. Playback starts in the constructor.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Oblezo.Core.Models;

namespace Oblezo.Audio;

public sealed class OutputBus : IDisposable
{
    private readonly WasapiOut _output;

    public OutputBusKind Kind { get; }
    public string DeviceId { get; }
    public MixingSampleProvider Mixer { get; }
    public MixingSampleProvider LiveMixer { get; }
    public VolumeSampleProvider MasterVolumeNode { get; }
    public DuckingSampleProvider Ducker { get; }
    public LevelMeterSampleProvider Meter { get; }
    public TapSampleProvider Tap { get; }

    public OutputBus(OutputBusKind kind, MMDevice device)
    {
        Kind = kind;
        DeviceId = device.ID;

        // ReadFully keeps output running even when no clip is active — required for continuous playback.
        Mixer = new MixingSampleProvider(CachedSound.CanonicalFormat) { ReadFully = true };
        Ducker = new DuckingSampleProvider(Mixer);
        MasterVolumeNode = new VolumeSampleProvider(Ducker) { Volume = 1.0f };

        // This second mixer also reads fully, so the device keeps receiving silence when it has no
        // inputs.
        LiveMixer = new MixingSampleProvider(CachedSound.CanonicalFormat) { ReadFully = true };
        LiveMixer.AddMixerInput(MasterVolumeNode);
        Meter = new LevelMeterSampleProvider(LiveMixer);
        Tap = new TapSampleProvider(Meter);

        _output = new WasapiOut(device, AudioClientShareMode.Shared, useEventSync: true, latency: 100);
        _output.Init(Tap);
        _output.Play();
    }

    public void SetVolume(float volume)
    {
        // Out-of-range values are clamped, so 1.3 becomes 1 and −0.2 becomes 0.
        MasterVolumeNode.Volume = Math.Clamp(volume, 0f, 1f);
    }

    public void Dispose()
    {
        _output.Stop();
        _output.Dispose();
    }
}
