using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Oblezo.Audio;

/// <summary>
/// Records what an output device plays (WASAPI loopback) into a WAV file, through the same
/// recorder as the microphone.
/// </summary>
public sealed class SystemAudioRecorder : IDisposable
{
    private readonly MicrophoneRecorder _recorder = new();

    public string? OutputPath => _recorder.OutputPath;

    // Without a device, loopback captures the system default playback endpoint.
    public void Start(string outputPath, MMDevice? device = null) =>
        _recorder.Start(outputPath, () => device is null ? new WasapiLoopbackCapture() : new WasapiLoopbackCapture(device));

    public void Stop() => _recorder.Stop();

    public void Dispose() => _recorder.Dispose();
}
