using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Oblezo.Audio;

/// <summary>
/// Records what an output device plays (WASAPI loopback) into a WAV file, the way
/// MicrophoneRecorder records a microphone.
/// </summary>
public sealed class SystemAudioRecorder : IDisposable
{
    private WasapiLoopbackCapture? _capture;
    private WaveFileWriter? _writer;
    private bool _isRecording;
    private readonly ManualResetEventSlim _stoppedSignal = new(false);

    public string? OutputPath { get; private set; }

    public void Start(string outputPath, MMDevice? device = null)
    {
        // A second Start while recording is ignored, keeping the first file and capture.
        if (_isRecording) return;
        _stoppedSignal.Reset();
        OutputPath = outputPath;
        // NAudio raises RecordingStopped through the creating thread's context, which Stop blocks
        // (the UI thread): made without one, the capture closes the file on its own thread.
        var context = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        try
        {
            // Without a device, loopback captures the system default playback endpoint.
            _capture = device is null ? new WasapiLoopbackCapture() : new WasapiLoopbackCapture(device);
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(context);
        }
        _writer = new WaveFileWriter(outputPath, _capture.WaveFormat);
        _capture.DataAvailable += OnDataAvailable;
        _capture.RecordingStopped += OnRecordingStopped;
        _capture.StartRecording();
        _isRecording = true;
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        _writer?.Write(e.Buffer, 0, e.BytesRecorded);
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        // The WAV header is completed once the last data callback has run.
        _writer?.Dispose();
        _writer = null;
        _stoppedSignal.Set();
    }

    public void Stop()
    {
        if (!_isRecording) return;
        _capture?.StopRecording();
        _isRecording = false;
        // Waits for the file to be closed so the caller can open OutputPath right away.
        _stoppedSignal.Wait(TimeSpan.FromSeconds(3));
    }

    public void Dispose()
    {
        Stop();
        _capture?.Dispose();
        _stoppedSignal.Dispose();
    }
}
