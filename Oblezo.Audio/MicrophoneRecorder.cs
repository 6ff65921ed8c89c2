using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Oblezo.Audio;

public sealed class MicrophoneRecorder : IDisposable
{
    private WasapiCapture? _capture;
    private WaveFileWriter? _writer;
    private readonly ManualResetEventSlim _stoppedSignal = new(false);

    public bool IsRecording { get; private set; }
    public string? OutputPath { get; private set; }

    // Without a device, WasapiCapture uses the system default capture endpoint.
    public void Start(string outputPath, MMDevice? device = null) =>
        Start(outputPath, () => device is null ? new WasapiCapture() : new WasapiCapture(device));

    /// <summary>Records from the capture that <paramref name="createCapture"/> makes (a loopback for SystemAudioRecorder).</summary>
    internal void Start(string outputPath, Func<WasapiCapture> createCapture)
    {
        // A second Start while recording is ignored, keeping the first file and capture.
        if (IsRecording) return;
        _stoppedSignal.Reset();
        OutputPath = outputPath;
        // NAudio raises RecordingStopped through the creating thread's context, which Stop blocks
        // (the UI thread): made without one, the capture closes the file on its own thread.
        var context = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        try
        {
            _capture = createCapture();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(context);
        }
        _writer = new WaveFileWriter(outputPath, _capture.WaveFormat);
        _capture.DataAvailable += OnDataAvailable;
        _capture.RecordingStopped += OnRecordingStopped;
        _capture.StartRecording();
        IsRecording = true;
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        _writer?.Write(e.Buffer, 0, e.BytesRecorded);
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        // The writer is finalized on RecordingStopped so the WAV header is written after the last
        // data callback.
        _writer?.Dispose();
        _writer = null;
        _stoppedSignal.Set();
    }

    public void Stop()
    {
        if (!IsRecording) return;
        _capture?.StopRecording();
        IsRecording = false;
        // Block until the file handle is actually closed so callers can read OutputPath right after Stop().
        _stoppedSignal.Wait(TimeSpan.FromSeconds(3));
    }

    public void Dispose()
    {
        // Stops first so the file is closed before the capture object is disposed.
        Stop();
        _capture?.Dispose();
        _stoppedSignal.Dispose();
    }
}
