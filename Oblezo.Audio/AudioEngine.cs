using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Oblezo.Core.Models;

namespace Oblezo.Audio;

/// <summary>
/// Plays the soundboard: one OutputBus per configured device (speakers, virtual cable), sounds
/// routed to them by SoundRoute, the microphone passthrough into the cable, voice monitoring and
/// "listen to the broadcast" on the speakers. Sounds that reach no device are pulled in real time
/// by a background pump, so they are tracked, stopped and ended the same with no device at all.
/// </summary>
public sealed class AudioEngine : IDisposable
{
    private const double StopFadeSeconds = 0.5;
    private const int PumpIntervalMs = 10;

    private readonly object _sync = new();
    private readonly Dictionary<OutputBusKind, OutputBus> _buses = [];
    private readonly Dictionary<OutputBusKind, double> _busShares = new()
    {
        [OutputBusKind.Speakers] = 1,
        [OutputBusKind.VirtualCable] = 1
    };
    private readonly Dictionary<string, CachedSound> _sounds = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<Guid, Voice> _voices = [];
    // Voices that reach no device are mixed here and read by the pump at the pace of a device.
    private readonly MixingSampleProvider _silentMixer = new(CachedSound.CanonicalFormat) { ReadFully = true };
    private volatile bool _disposed;

    private double _masterVolume = 1;
    private bool _duckingEnabled;
    private float _duckedGain = 1;
    private float _micPassthroughVolume = 1;
    private float _voiceMonitorVolume = 1;
    private VoiceEffect _effectForOthers = new();
    private VoiceEffect _effectForMe = new();
    private (bool Denoise, bool Gate, double Sensitivity)? _cleanup;
    private ConsoleSettings? _console;

    // Read by the audio threads (ducking), so they are only ever swapped whole.
    private volatile MicPassthroughSource? _passthrough;
    private volatile MicPassthroughSource? _monitorSource;
    private string? _passthroughDeviceId;
    private WasapiOut? _monitorOutput;
    private BufferedWaveProvider? _listenBuffer;
    private WasapiOut? _listenOutput;

    /// <summary>Raised on a background thread when a sound ends by itself or is stopped.</summary>
    public event EventHandler<Guid>? VoicePlaybackEnded;

    public AudioEngine()
    {
        new Thread(Pump) { IsBackground = true, Name = "Oblezo audio pump" }.Start();
    }

    /// <summary>Peak of the last block sent to the virtual cable; 0 without a cable.</summary>
    public float BroadcastLevel
    {
        get
        {
            lock (_sync)
            {
                return _buses.TryGetValue(OutputBusKind.VirtualCable, out var cable) ? cable.Meter.Level : 0f;
            }
        }
    }

    /// <summary>Level of the live voice (passthrough first, else monitoring); 0 when the mic is off.</summary>
    public float VoiceLevel => (_passthrough ?? _monitorSource)?.Level ?? 0f;

    /// <summary>The voice chain that is running now, for the meters and spectra; null when none.</summary>
    public VoiceChain? LiveVoiceChain => (_passthrough ?? _monitorSource)?.Chain;

    /// <summary>True while a sound still plays into the virtual cable.</summary>
    public bool IsBroadcastingSound
    {
        get
        {
            lock (_sync)
            {
                return _voices.Values.Any(v => v.Parts.Any(p => p.Bus == OutputBusKind.VirtualCable && !p.Provider.Finished));
            }
        }
    }

    /// <summary>
    /// Starts a sound on the buses its route reaches and returns the id of this voice. Throws when
    /// the file is missing or cannot be decoded.
    /// </summary>
    public Guid PlaySound(SoundClip clip)
    {
        if (!File.Exists(clip.FilePath))
        {
            throw new FileNotFoundException("Fichier introuvable", clip.FilePath);
        }

        CachedSound? sound;
        lock (_sync)
        {
            _sounds.TryGetValue(clip.FilePath, out sound);
        }
        if (sound is null)
        {
            // Decoded outside the lock: a long file must not hold up the pump and the meters.
            sound = new CachedSound(clip.FilePath);
            lock (_sync)
            {
                _sounds[clip.FilePath] = sound;
            }
        }

        var id = Guid.NewGuid();
        var voice = new Voice(clip.Id);
        var loop = clip.PlaybackMode == PlaybackMode.Loop;
        lock (_sync)
        {
            foreach (var kind in Targets(clip.Route))
            {
                if (!_buses.TryGetValue(kind, out var bus)) continue;
                // Each bus pulls on its own thread, so each gets its own reader.
                var provider = new VoiceSampleProvider(sound.CreateReader(loop), (float)clip.Volume);
                voice.Parts.Add(new VoicePart(kind, provider));
                bus.Mixer.AddMixerInput(provider);
            }
            if (voice.Parts.Count == 0)
            {
                var provider = new VoiceSampleProvider(sound.CreateReader(loop), (float)clip.Volume);
                voice.Parts.Add(new VoicePart(null, provider));
                _silentMixer.AddMixerInput(provider);
            }
            _voices[id] = voice;
        }
        return id;
    }

    /// <summary>Stops one voice, at once or after a short fade; its end is raised once it is silent.</summary>
    public void StopVoice(Guid voiceId, StopBehavior behavior)
    {
        lock (_sync)
        {
            if (!_voices.TryGetValue(voiceId, out var voice)) return;
            foreach (var part in voice.Parts)
            {
                if (behavior == StopBehavior.FadeOut)
                {
                    part.Provider.FadeOut(StopFadeSeconds);
                }
                else
                {
                    StopPart(part);
                }
            }
        }
    }

    public void StopAll()
    {
        lock (_sync)
        {
            foreach (var part in _voices.Values.SelectMany(v => v.Parts))
            {
                StopPart(part);
            }
        }
    }

    /// <summary>Drops the decoded copy of a file, so the next play reads the file again.</summary>
    public void ForgetSound(string filePath)
    {
        lock (_sync)
        {
            _sounds.Remove(filePath);
        }
    }

    /// <summary>Changes the volume of every playing voice of a clip.</summary>
    public void SetLiveVolume(Guid clipId, double volume)
    {
        lock (_sync)
        {
            foreach (var part in _voices.Values.Where(v => v.ClipId == clipId).SelectMany(v => v.Parts))
            {
                part.Provider.Volume = (float)volume;
            }
        }
    }

    public void SetMasterVolume(double volume)
    {
        lock (_sync)
        {
            _masterVolume = volume;
            foreach (var bus in _buses.Values) ApplyBusVolume(bus);
        }
    }

    /// <summary>Each bus plays at master volume times its own share.</summary>
    public void SetBusShare(OutputBusKind kind, double share)
    {
        lock (_sync)
        {
            _busShares[kind] = share;
            if (_buses.TryGetValue(kind, out var bus)) ApplyBusVolume(bus);
        }
    }

    public void SetMicPassthroughVolume(double volume)
    {
        lock (_sync)
        {
            _micPassthroughVolume = (float)volume;
            _passthrough?.SetVolume(_micPassthroughVolume);
        }
    }

    /// <summary>While the voice speaks, sounds drop by <paramref name="percent"/> percent.</summary>
    public void SetDucking(bool enabled, double percent)
    {
        lock (_sync)
        {
            _duckingEnabled = enabled;
            _duckedGain = (float)Math.Clamp(1 - percent / 100, 0, 1);
            foreach (var bus in _buses.Values) ApplyDucking(bus);
        }
    }

    /// <summary>Opens the bus on this device (null closes it); sounds playing on a replaced bus stop.</summary>
    public void SetBusDevice(OutputBusKind kind, MMDevice? device)
    {
        lock (_sync)
        {
            if (_buses.TryGetValue(kind, out var old))
            {
                if (device is not null && old.DeviceId == device.ID) return;
                _buses.Remove(kind);
                foreach (var part in _voices.Values.SelectMany(v => v.Parts).Where(p => p.Bus == kind))
                {
                    StopPart(part);
                }
                old.Dispose();
            }
            if (device is null) return;

            var bus = new OutputBus(kind, device);
            _buses[kind] = bus;
            ApplyBusVolume(bus);
            ApplyDucking(bus);
            if (kind == OutputBusKind.VirtualCable)
            {
                if (_passthrough is not null) bus.LiveMixer.AddMixerInput(_passthrough.Output);
                bus.Tap.Target = _listenBuffer;
            }
        }
    }

    /// <summary>"Listen to the broadcast": copies the cable bus, through its Tap, to the speakers.</summary>
    public void SetBroadcastMonitoring(bool enabled, MMDevice? speakers)
    {
        lock (_sync)
        {
            if (_buses.TryGetValue(OutputBusKind.VirtualCable, out var cable)) cable.Tap.Target = null;
            _listenOutput?.Stop();
            _listenOutput?.Dispose();
            _listenOutput = null;
            _listenBuffer = null;
            if (!enabled || speakers is null) return;

            // Oldest audio is dropped if the speakers fall behind, so the copy never drifts late.
            _listenBuffer = new BufferedWaveProvider(CachedSound.CanonicalFormat)
            {
                DiscardOnBufferOverflow = true,
                BufferDuration = TimeSpan.FromSeconds(1)
            };
            _listenOutput = new WasapiOut(speakers, AudioClientShareMode.Shared, useEventSync: true, latency: 100);
            _listenOutput.Init(_listenBuffer);
            _listenOutput.Play();
            if (cable is not null) cable.Tap.Target = _listenBuffer;
        }
    }

    /// <summary>Runs the microphone through the voice chain (effect for others) into the cable; null stops it.</summary>
    public void SetMicPassthrough(MMDevice? microphone)
    {
        lock (_sync)
        {
            if (microphone is not null && _passthrough is not null && _passthroughDeviceId == microphone.ID) return;
            if (_passthrough is { } current)
            {
                _passthrough = null;
                _passthroughDeviceId = null;
                if (_buses.TryGetValue(OutputBusKind.VirtualCable, out var oldCable))
                {
                    oldCable.LiveMixer.RemoveMixerInput(current.Output);
                }
                current.Dispose();
            }
            if (microphone is null) return;

            var source = new MicPassthroughSource(microphone);
            Configure(source, _effectForOthers);
            source.SetVolume(_micPassthroughVolume);
            _passthroughDeviceId = microphone.ID;
            _passthrough = source;
            if (_buses.TryGetValue(OutputBusKind.VirtualCable, out var cable))
            {
                cable.LiveMixer.AddMixerInput(source.Output);
            }
        }
    }

    public void SetVoiceMonitorVolume(float volume)
    {
        lock (_sync)
        {
            _voiceMonitorVolume = volume;
            _monitorSource?.SetVolume(volume);
        }
    }

    /// <summary>Plays my own voice, with the effect for me, on the speakers; off releases both devices.</summary>
    public void SetVoiceMonitoring(bool enabled, MMDevice? microphone, MMDevice? speakers)
    {
        lock (_sync)
        {
            StopMonitoring();
            if (!enabled || microphone is null || speakers is null) return;

            var source = new MicPassthroughSource(microphone);
            Configure(source, _effectForMe);
            source.SetVolume(_voiceMonitorVolume);
            // A shorter latency than the buses: one hears oneself speak.
            var output = new WasapiOut(speakers, AudioClientShareMode.Shared, useEventSync: true, latency: 50);
            output.Init(source.Output);
            output.Play();
            _monitorSource = source;
            _monitorOutput = output;
        }
    }

    public void SetVoiceEffect(VoiceEffect forOthers, VoiceEffect forMe)
    {
        lock (_sync)
        {
            _effectForOthers = forOthers;
            _effectForMe = forMe;
            _passthrough?.SetVoiceEffect(forOthers);
            _monitorSource?.SetVoiceEffect(forMe);
        }
    }

    /// <summary>Mic cleanup for every live chain and the next ones.</summary>
    public void SetVoiceCleanup(bool denoise, bool gate, double sensitivityPercent)
    {
        lock (_sync)
        {
            _cleanup = (denoise, gate, sensitivityPercent);
            _passthrough?.SetCleanup(denoise, gate, sensitivityPercent);
            _monitorSource?.SetCleanup(denoise, gate, sensitivityPercent);
        }
    }

    /// <summary>EQ and compressor for every live chain and the next ones.</summary>
    public void SetConsole(ConsoleSettings console)
    {
        lock (_sync)
        {
            _console = console;
            _passthrough?.SetConsole(console);
            _monitorSource?.SetConsole(console);
        }
    }

    public void Dispose()
    {
        // The pump is not waited for: it may be handing an end to the UI thread that is disposing.
        _disposed = true;
        lock (_sync)
        {
            SetBroadcastMonitoring(false, null);
            StopMonitoring();
            SetMicPassthrough(null);
            foreach (var bus in _buses.Values) bus.Dispose();
            _buses.Clear();
            _voices.Clear();
        }
    }

    private static IEnumerable<OutputBusKind> Targets(SoundRoute route) => route switch
    {
        SoundRoute.OnlyMe => [OutputBusKind.Speakers],
        SoundRoute.OnlyOthers => [OutputBusKind.VirtualCable],
        _ => [OutputBusKind.Speakers, OutputBusKind.VirtualCable]
    };

    private void ApplyBusVolume(OutputBus bus)
    {
        bus.SetVolume((float)(_masterVolume * _busShares[bus.Kind]));
    }

    private void ApplyDucking(OutputBus bus)
    {
        bus.Ducker.Enabled = _duckingEnabled;
        bus.Ducker.DuckedGain = _duckedGain;
        bus.Ducker.TalkLevel = () => VoiceLevel;
    }

    private void Configure(MicPassthroughSource source, VoiceEffect effect)
    {
        source.SetVoiceEffect(effect);
        if (_cleanup is { } cleanup) source.SetCleanup(cleanup.Denoise, cleanup.Gate, cleanup.Sensitivity);
        if (_console is not null) source.SetConsole(_console);
    }

    private void StopMonitoring()
    {
        _monitorOutput?.Stop();
        _monitorOutput?.Dispose();
        _monitorOutput = null;
        _monitorSource?.Dispose();
        _monitorSource = null;
    }

    private void StopPart(VoicePart part)
    {
        part.Provider.Stop();
        var mixer = part.Bus is { } kind
            ? (_buses.TryGetValue(kind, out var bus) ? bus.Mixer : null)
            : _silentMixer;
        mixer?.RemoveMixerInput(part.Provider);
    }

    /// <summary>
    /// Pulls the voices that reach no device in real time, and raises the ends of finished voices
    /// off the audio threads (the handlers may wait for the UI thread).
    /// </summary>
    private void Pump()
    {
        var format = CachedSound.CanonicalFormat;
        var buffer = new float[format.SampleRate / 10 * format.Channels];
        var clock = Stopwatch.StartNew();
        long framesPulled = 0;
        while (!_disposed)
        {
            Thread.Sleep(PumpIntervalMs);
            var due = (long)(clock.Elapsed.TotalSeconds * format.SampleRate) - framesPulled;
            while (due > 0)
            {
                var frames = (int)Math.Min(due, buffer.Length / format.Channels);
                _silentMixer.Read(buffer, 0, frames * format.Channels);
                framesPulled += frames;
                due -= frames;
            }

            List<Guid>? ended = null;
            lock (_sync)
            {
                foreach (var (id, voice) in _voices)
                {
                    if (voice.Parts.All(p => p.Provider.Finished)) (ended ??= []).Add(id);
                }
                if (ended is not null)
                {
                    foreach (var id in ended) _voices.Remove(id);
                }
            }
            if (ended is null || _disposed) continue;
            foreach (var id in ended)
            {
                VoicePlaybackEnded?.Invoke(this, id);
            }
        }
    }

    private sealed class Voice(Guid clipId)
    {
        public Guid ClipId { get; } = clipId;
        public List<VoicePart> Parts { get; } = [];
    }

    /// <summary>A voice's stream on one bus; Bus is null for the pump that stands in for no device.</summary>
    private sealed record VoicePart(OutputBusKind? Bus, VoiceSampleProvider Provider);

    /// <summary>
    /// One playing sound on one bus: its live volume, its stop fade, and whether it has ended.
    /// </summary>
    private sealed class VoiceSampleProvider(ISampleProvider source, float volume) : ISampleProvider
    {
        private volatile float _volume = volume;
        private volatile bool _stopped;
        private volatile bool _finished;
        private volatile int _fadeFrames;
        private int _fadeDone;

        public WaveFormat WaveFormat => source.WaveFormat;

        public float Volume
        {
            set => _volume = value;
        }

        /// <summary>Set once the sound has played out, been stopped or faded away.</summary>
        public bool Finished => _finished;

        public void Stop()
        {
            _stopped = true;
            _finished = true;
        }

        public void FadeOut(double seconds)
        {
            // A fade already under way keeps its pace.
            if (_fadeFrames == 0) _fadeFrames = Math.Max(1, (int)(seconds * WaveFormat.SampleRate));
        }

        public int Read(float[] buffer, int offset, int count)
        {
            // Returning less than asked makes the mixer drop this input.
            if (_stopped)
            {
                _finished = true;
                return 0;
            }

            var read = source.Read(buffer, offset, count);
            var volume = _volume;
            var fadeFrames = _fadeFrames;
            var channels = WaveFormat.Channels;
            if (fadeFrames == 0)
            {
                if (volume != 1f)
                {
                    for (var i = 0; i < read; i++) buffer[offset + i] *= volume;
                }
            }
            else
            {
                for (var i = 0; i < read; i += channels)
                {
                    var remaining = fadeFrames - _fadeDone;
                    if (remaining <= 0)
                    {
                        // The fade has reached silence: the sound ends here.
                        read = i;
                        _stopped = true;
                        break;
                    }
                    var gain = volume * remaining / fadeFrames;
                    for (var c = 0; c < channels && i + c < read; c++) buffer[offset + i + c] *= gain;
                    _fadeDone++;
                }
            }

            if (read < count) _finished = true;
            return read;
        }
    }
}
