using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Oblezo.Core.Models;

namespace Oblezo.Audio;

/// <summary>
/// Everything the microphone goes through before anyone hears it: cleanup (denoise, gate), the
/// voice effect (pitch, the effect stage, timbre, device filter, room), the console (EQ,
/// compressor), then volume and level. Settings can change from any thread while the audio
/// thread reads; every stage at rest passes the voice through untouched and without delay.
/// </summary>
public sealed class VoiceChain : IDisposable
{
    private readonly DenoiseSampleProvider _denoise;
    private readonly NoiseGateSampleProvider _gate;
    private readonly GranularPitchShiftSampleProvider _pitch;
    private readonly EffectStage _effects;
    private readonly ParametricEqSampleProvider _timbre;
    private readonly VoiceFilterSampleProvider _filter;
    private readonly ReverbSampleProvider _reverb;
    private readonly ParametricEqSampleProvider _eq;
    private readonly VolumeSampleProvider _volume;
    private readonly LevelMeterSampleProvider _meter;

    public VoiceChain(ISampleProvider source)
    {
        _denoise = new DenoiseSampleProvider(source) { Mix = 0f };
        _gate = new NoiseGateSampleProvider(_denoise);
        _pitch = new GranularPitchShiftSampleProvider(_gate);
        _effects = new EffectStage(_pitch);
        _timbre = new ParametricEqSampleProvider(_effects);
        _filter = new VoiceFilterSampleProvider(_timbre);
        _reverb = new ReverbSampleProvider(_filter);
        VoiceSpectrum = new SpectrumTapSampleProvider(_reverb);
        _eq = new ParametricEqSampleProvider(VoiceSpectrum);
        Compressor = new CompressorSampleProvider(_eq);
        ConsoleSpectrum = new SpectrumTapSampleProvider(Compressor);
        _volume = new VolumeSampleProvider(ConsoleSpectrum);
        _meter = new LevelMeterSampleProvider(_volume);
    }

    /// <summary>The processed voice, in the source's format.</summary>
    public ISampleProvider Output => _meter;

    /// <summary>Peak of the last block sent out.</summary>
    public float Level => _meter.Level;

    /// <summary>The voice after its effect, before the console.</summary>
    public SpectrumTapSampleProvider VoiceSpectrum { get; }

    /// <summary>The voice after the console.</summary>
    public SpectrumTapSampleProvider ConsoleSpectrum { get; }

    public CompressorSampleProvider Compressor { get; }

    public void SetVolume(float volume) => _volume.Volume = volume;

    public void Apply(VoiceEffect effect)
    {
        // A voice that does nothing is exactly nothing, even when a control sits a hair off zero.
        var e = effect.IsNeutral ? new VoiceEffect() : effect.Copy();
        // +100 is an octave up, -100 an octave down.
        _pitch.PitchRatio = (float)Math.Pow(2, Math.Clamp(e.Pitch, -100, 100) / 100);
        _effects.Set(e);
        // Timbre tilts the spectrum: up to ±12 dB above 2 kHz and half as much, the other way,
        // under 300 Hz. Sub adds weight under the voice.
        var timbre = Math.Clamp(e.Timbre, -100, 100);
        var sub = Math.Clamp(e.Sub, 0, 100);
        _timbre.Set(
        [
            new EqBandSettings { Kind = EqBandKind.LowShelf, Hz = 300, GainDb = (-timbre * 0.06) + (sub * 0.04), Q = 0.71 },
            new EqBandSettings { Kind = EqBandKind.HighShelf, Hz = 2000, GainDb = timbre * 0.12, Q = 0.71 },
        ], timbre != 0 || sub > 0);
        _filter.Filter = e.Filter;
        _reverb.Mix = (float)(Math.Clamp(e.Space, 0, 100) / 100 * 0.7);
    }

    public void ApplyConsole(ConsoleSettings console)
    {
        _eq.Set(console.Bands, console.Enabled && console.EqEnabled);
        var compressor = console.Compressor.Copy();
        compressor.Enabled = console.Enabled && compressor.Enabled;
        Compressor.Set(compressor);
    }

    /// <param name="sensitivityPercent">0-100; the more sensitive, the quieter a sound that opens
    /// the gate: 60 puts the threshold near -36 dB.</param>
    public void SetCleanup(bool denoise, bool gate, double sensitivityPercent)
    {
        _denoise.Mix = denoise ? 1f : 0f;
        _gate.Threshold = (float)Math.Pow(10, (-12 - (0.4 * Math.Clamp(sensitivityPercent, 0, 100))) / 20);
        _gate.Enabled = gate;
    }

    public void Dispose() => _denoise.Dispose();

    /// <summary>
    /// The effects that work sample by sample: choir and sub layers, wobble and vibrato, robot
    /// ring modulation, metallic comb, whisper, drive, tremolo and echo.
    /// </summary>
    private sealed class EffectStage : ISampleProvider
    {
        private const int WhisperSize = 256;
        private const int WhisperHop = WhisperSize / 2;

        private readonly ISampleProvider _source;
        private readonly int _channels;
        private readonly int _rate;
        private readonly Layer[] _choir;
        private readonly Layer _sub;
        private readonly float[][] _mod;
        private readonly int _modLength;
        private readonly float[][] _comb;
        private readonly float[][] _robotComb;
        private readonly float[][] _echo;
        private readonly float[] _whisperIn = new float[WhisperSize];
        private readonly float[] _whisperOut = new float[WhisperSize];
        private readonly float[] _re = new float[WhisperSize];
        private readonly float[] _im = new float[WhisperSize];
        private readonly float[] _window = new float[WhisperSize];
        private readonly float[] _breath = new float[(WhisperSize / 2) + 1];
        private readonly Fft _fft = new(WhisperSize);
        private readonly Random _random = new(11);
        private readonly float _envelopeFall;
        private volatile Settings? _settings;
        private float[] _scratch = [];
        private int _modPos, _combPos, _echoPos, _whisperPos;
        private double _wobblePhase, _vibratoPhase, _robotPhase;
        private readonly float[] _subLow;
        private float _envelope;

        private sealed record Settings(
            float Makeup, float Choir, float Sub, float Wobble, float Vibrato, float VibratoHz, float Robot, float RobotHz, int RobotDelay,
            float Metal, int MetalDelay, float Whisper, float Drive, float Echo, int EchoDelay);

        public EffectStage(ISampleProvider source)
        {
            _source = source;
            _channels = source.WaveFormat.Channels;
            _rate = source.WaveFormat.SampleRate;
            // Two copies a little flat and sharp, late by a few tens of ms, as in a crowd.
            _choir = [new Layer(source.WaveFormat, 0.97f, 0.031), new Layer(source.WaveFormat, 1.035f, 0.053)];
            _sub = new Layer(source.WaveFormat, 0.5f, 0);
            _subLow = new float[_channels];
            // Room for the deepest wobble plus vibrato (about 14 ms), and for a comb at 20 Hz.
            _modLength = _rate / 40;
            _mod = NewLines(_modLength);
            _comb = NewLines((_rate / 20) + 1);
            _robotComb = NewLines((_rate / 20) + 1);
            _echo = NewLines(2 * _rate);
            _envelopeFall = MathF.Exp(-1f / (0.030f * _rate));
            for (var n = 0; n < WhisperSize; n++)
            {
                // Square-root Hann on both sides: the two overlapping frames add back to one.
                _window[n] = MathF.Sqrt(0.5f - (0.5f * MathF.Cos(2 * MathF.PI * n / WhisperSize)));
            }

            for (var k = 0; k < _breath.Length; k++)
            {
                // A whisper has no fundamental and more air: lows fade out under 600 Hz, the
                // 2-6 kHz breath is lifted.
                var hz = k * (float)_rate / WhisperSize;
                var weight = Math.Clamp((hz - 150f) / 450f, 0.03f, 1f);
                _breath[k] = weight * (hz is > 1800 and < 6000 ? 4f : 1.5f);
            }
        }

        private float[][] NewLines(int length) => [.. Enumerable.Range(0, _channels).Select(_ => new float[length])];

        public WaveFormat WaveFormat => _source.WaveFormat;

        public void Set(VoiceEffect e)
        {
            static float Amount(double value) => (float)(Math.Clamp(value, 0, 100) / 100);
            _settings = e.IsNeutral ? null : new Settings(
                // The two crossfaded grain heads of the pitch shifter lose about 2.4 dB on a voice.
                Math.Abs(e.Pitch) >= 0.5 ? 1.32f : 1f,
                Amount(e.Choir), Amount(e.Sub), Amount(e.Wobble), Amount(e.Vibrato),
                (float)Math.Clamp(e.VibratoHz, 1, 20), Amount(e.Robot), (float)Math.Clamp(e.RobotHz, 20, 2000),
                (int)(_rate / Math.Clamp(e.RobotHz, 20, 2000)),
                Amount(e.Metal), (int)(_rate / Math.Clamp(e.MetalHz, 20, 4000)), Amount(e.Whisper),
                Amount(e.Drive), Amount(e.Echo), (int)(_rate * Math.Clamp(e.EchoMs, 20, 1900) / 1000));
        }

        public int Read(float[] buffer, int offset, int count)
        {
            var read = _source.Read(buffer, offset, count);
            var s = _settings;
            if (s is null || read == 0)
            {
                return read;
            }

            if (_scratch.Length < read * 3)
            {
                _scratch = new float[read * 3];
            }

            // Layers are pitched copies of the block, read back before the sample loop.
            if (s.Choir > 0)
            {
                _choir[0].Run(buffer, offset, read, _scratch, 0);
                _choir[1].Run(buffer, offset, read, _scratch, read);
            }

            if (s.Sub > 0)
            {
                _sub.Run(buffer, offset, read, _scratch, 2 * read);
            }

            var wobbleDepth = s.Wobble * 0.06 * _rate / (2 * Math.PI * 8);
            var vibratoDepth = s.Vibrato * 0.035 * _rate / (2 * Math.PI * s.VibratoHz);
            var subLowpass = 1f - MathF.Exp(-2 * MathF.PI * 400 / _rate);
            var driveAmount = 1f + (s.Drive * 6f);
            // Saturation fills the waveform out, so it is trimmed back by up to 5 dB.
            var driveNormalize = 1f / MathF.Tanh(driveAmount) / (1 + (0.8f * s.Drive));
            var combFeedback = 0.6f + (0.3f * s.Metal);
            var combWet = MathF.Sqrt(1 - (combFeedback * combFeedback)) * 1.2f;
            var echoFeedback = 0.2f + (0.4f * s.Echo);
            var whisperDry = MathF.Sqrt(1 - s.Whisper);
            var whisperWet = MathF.Sqrt(s.Whisper);

            for (var frame = 0; frame < read / _channels; frame++)
            {
                var wobble = Math.Sin(_wobblePhase);
                var vibrato = Math.Sin(_vibratoPhase);
                var delay = 1 + (wobbleDepth * (1 + wobble)) + (vibratoDepth * (1 + vibrato));
                // A square carrier: sidebands all the way up, the buzz of a machine.
                var ring = _robotPhase < Math.PI ? 1f : -1f;
                // Tremolo follows the vibrato; the wobble also flutters the level.
                var gain = s.Makeup * (float)(1 - (s.Vibrato * 0.45 * (0.5 + (0.5 * vibrato))) - (s.Wobble * 0.35 * (0.5 + (0.5 * wobble))));
                var index = offset + (frame * _channels);

                var mono = 0f;
                for (var c = 0; c < _channels; c++)
                {
                    var x = buffer[index + c];
                    var n = (frame * _channels) + c;
                    if (s.Choir > 0)
                    {
                        x = (x + (s.Choir * (_scratch[n] + _scratch[read + n]))) / (1 + (s.Choir * 0.8f));
                    }

                    if (s.Sub > 0)
                    {
                        // The octave below, kept to its lows so it rumbles under the voice.
                        _subLow[c] += (_scratch[(2 * read) + n] - _subLow[c]) * subLowpass;
                        x += _subLow[c] * s.Sub * 0.6f;
                    }

                    if (s.Wobble > 0 || s.Vibrato > 0)
                    {
                        // A moving delay bends the pitch up and down.
                        var line = _mod[c];
                        line[_modPos] = x;
                        var at = _modPos - delay + _modLength;
                        var i0 = (int)at;
                        var frac = (float)(at - i0);
                        x = line[i0 % _modLength] + ((line[(i0 + 1) % _modLength] - line[i0 % _modLength]) * frac);
                    }

                    if (s.Robot > 0)
                    {
                        // Ring modulated, then rung through a comb tuned to RobotHz: the machine
                        // buzzes on one note.
                        var line = _robotComb[c];
                        var y = (x * ring) + (0.5f * line[(_combPos - s.RobotDelay + line.Length) % line.Length]);
                        line[_combPos] = y;
                        x += ((y * 0.95f) - x) * s.Robot;
                    }

                    if (s.Metal > 0)
                    {
                        // A comb ringing at MetalHz and its harmonics: the clang of a metal tube.
                        var line = _comb[c];
                        var back = line[(_combPos - s.MetalDelay + line.Length) % line.Length];
                        var y = x + (combFeedback * back);
                        line[_combPos] = y;
                        x += ((y * combWet) - x) * s.Metal;
                    }

                    buffer[index + c] = x;
                    mono += x;
                }

                if (s.Whisper > 0)
                {
                    // Equal-power crossfade: breath and voice do not correlate, so their powers add.
                    var breath = Whisper(mono / _channels) * whisperWet;
                    for (var c = 0; c < _channels; c++)
                    {
                        buffer[index + c] = (buffer[index + c] * whisperDry) + breath;
                    }
                }

                var level = 0f;
                for (var c = 0; c < _channels; c++)
                {
                    level = Math.Max(level, Math.Abs(buffer[index + c]));
                }

                _envelope = Math.Max(level, _envelope * _envelopeFall);
                var reference = Math.Max(_envelope, 1e-4f);
                for (var c = 0; c < _channels; c++)
                {
                    var x = buffer[index + c];
                    if (s.Drive > 0)
                    {
                        // Saturation against the current loudness, so the level stays put.
                        x = reference * MathF.Tanh(driveAmount * x / reference) * driveNormalize;
                    }

                    x *= gain;
                    if (s.Echo > 0)
                    {
                        var line = _echo[c];
                        var back = line[(_echoPos - s.EchoDelay + line.Length) % line.Length];
                        line[_echoPos] = x + (echoFeedback * back);
                        x += back * s.Echo * 0.8f;
                    }

                    buffer[index + c] = Math.Clamp(x, -1f, 1f);
                }

                _modPos = (_modPos + 1) % _modLength;
                _combPos = (_combPos + 1) % _comb[0].Length;
                _echoPos = (_echoPos + 1) % _echo[0].Length;
                _wobblePhase = (_wobblePhase + (2 * Math.PI * 8 / _rate)) % (2 * Math.PI);
                _vibratoPhase = (_vibratoPhase + (2 * Math.PI * s.VibratoHz / _rate)) % (2 * Math.PI);
                _robotPhase = (_robotPhase + (2 * Math.PI * s.RobotHz / _rate)) % (2 * Math.PI);
            }

            return read;
        }

        /// <summary>
        /// Short-time spectrum with its phases thrown away: the formants stay, the note goes, and
        /// only breath is left. One frame of latency, on the whispered part only.
        /// </summary>
        private float Whisper(float input)
        {
            _whisperIn[_whisperPos] = input;
            var output = _whisperOut[_whisperPos];
            _whisperOut[_whisperPos] = 0;
            _whisperPos = (_whisperPos + 1) % WhisperSize;
            if (_whisperPos % WhisperHop != 0)
            {
                return output;
            }

            for (var n = 0; n < WhisperSize; n++)
            {
                _re[n] = _whisperIn[(_whisperPos + n) % WhisperSize] * _window[n];
                _im[n] = 0;
            }

            _fft.Forward(_re, _im);
            _re[0] = _im[0] = _re[WhisperSize / 2] = _im[WhisperSize / 2] = 0;
            for (var k = 1; k < WhisperSize / 2; k++)
            {
                var magnitude = MathF.Sqrt((_re[k] * _re[k]) + (_im[k] * _im[k])) * _breath[k];
                var (sin, cos) = MathF.SinCos(2 * MathF.PI * _random.NextSingle());
                _re[k] = magnitude * cos;
                _im[k] = magnitude * sin;
                // Mirrored so the frame comes back real.
                _re[WhisperSize - k] = _re[k];
                _im[WhisperSize - k] = -_im[k];
            }

            _fft.Inverse(_re, _im);
            for (var n = 0; n < WhisperSize; n++)
            {
                _whisperOut[(_whisperPos + n) % WhisperSize] += _re[n] * _window[n];
            }

            return output;
        }
    }

    /// <summary>A pitched copy of the voice, fed block by block and read back late by a fixed delay.</summary>
    private sealed class Layer
    {
        private readonly Feed _feed;
        private readonly ISampleProvider _output;

        public Layer(WaveFormat format, float ratio, double delaySeconds)
        {
            _feed = new Feed(format);
            var pitched = new GranularPitchShiftSampleProvider(_feed) { PitchRatio = ratio };
            _output = delaySeconds > 0 ? new DelayedSampleProvider(pitched, TimeSpan.FromSeconds(delaySeconds)) : pitched;
        }

        public void Run(float[] input, int offset, int count, float[] output, int outputOffset)
        {
            _feed.Write(input, offset, count);
            var got = _output.Read(output, outputOffset, count);
            Array.Clear(output, outputOffset + got, count - got);
        }
    }

    /// <summary>A queue the layers read from; what a delay holds back waits here.</summary>
    private sealed class Feed(WaveFormat format) : ISampleProvider
    {
        private float[] _data = new float[16384];
        private int _length;

        public WaveFormat WaveFormat => format;

        public void Write(float[] buffer, int offset, int count)
        {
            if (_length + count > _data.Length)
            {
                Array.Resize(ref _data, Math.Max(_data.Length * 2, _length + count));
            }

            Array.Copy(buffer, offset, _data, _length, count);
            _length += count;
        }

        public int Read(float[] buffer, int offset, int count)
        {
            var n = Math.Min(count, _length);
            Array.Copy(_data, 0, buffer, offset, n);
            Array.Copy(_data, n, _data, 0, _length - n);
            _length -= n;
            return n;
        }
    }
}
