using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using RNNoise.NET;

namespace Oblezo.Audio;

/// <summary>
/// Mic noise removal powered by RNNoise.
///
/// RNNoise only runs at 48 kHz mono, so the wrapper chain is: downmix to mono -> resample to
/// 48 kHz -> buffer into the fixed 480-sample (10 ms) frame it wants -> denoise -> resample
/// back to the source's rate -> duplicate to stereo when the source was not mono.
/// </summary>
public sealed class DenoiseSampleProvider : ISampleProvider, IDisposable
{
    private readonly Mono48kProcessor _processor;

    private readonly ISampleProvider _output;
    private readonly ISampleProvider _source;

    /// <summary>Wet/dry mix 0-1; at 0 the source passes through untouched.</summary>
    public float Mix
    {
        get => _processor.Mix;
        set => _processor.Mix = value;
    }

    public WaveFormat WaveFormat { get; }

    public DenoiseSampleProvider(ISampleProvider source)
    {
        _source = source;
        WaveFormat = source.WaveFormat;

        // Downmix and resample on the way in, and undo both on the way out.
        ISampleProvider toMono = source.WaveFormat.Channels != 1
            ? new StereoToMonoSampleProvider(source)
            : source;
        ISampleProvider toFixed = source.WaveFormat.SampleRate != Mono48kProcessor.SampleRate
            ? new WdlResamplingSampleProvider(toMono, Mono48kProcessor.SampleRate)
            : toMono;

        _processor = new Mono48kProcessor(toFixed);

        ISampleProvider fromFixed = source.WaveFormat.SampleRate != Mono48kProcessor.SampleRate
            ? new WdlResamplingSampleProvider(_processor, source.WaveFormat.SampleRate)
            : _processor;
        _output = source.WaveFormat.Channels != 1
            ? new MonoToStereoSampleProvider(fromFixed)
            : fromFixed;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        // At zero mix the whole chain is bypassed, so the resamplers and frame buffer stop
        // advancing and keep their stale state.
        return Mix <= 0 ? _source.Read(buffer, offset, count) : _output.Read(buffer, offset, count);
    }

    public void Dispose() => _processor.Dispose();

    /// <summary>
    /// Denoises a mono 48 kHz stream in RNNoise's fixed 480-sample frames.
    /// </summary>
    private sealed class Mono48kProcessor : ISampleProvider, IDisposable
    {
        /// <summary>
        /// RNNoise only works at this rate, so every other rate is resampled to it.
        /// </summary>
        public const int SampleRate = 48_000;

        private const int FrameSize = 480;
        private const float Int16Scale = 32_768f;

        private readonly ISampleProvider _source;
        private bool _sourceExhausted;
        private readonly Denoiser _denoiser = new();
        private readonly float[] _frame = new float[FrameSize];
        private readonly float[] _wetFrame = new float[FrameSize];
        /// <summary>
        /// Starting at FrameSize forces a frame to be filled on the first read.
        /// </summary>
        private int _framePos = FrameSize;

        /// <summary>
        /// Wet/dry mix for each frame, 0 = dry only, 1 = wet only.
        /// </summary>
        public float Mix { get; set; } = 1f;

        public WaveFormat WaveFormat { get; }
            = WaveFormat.CreateIeeeFloatWaveFormat(Mono48kProcessor.SampleRate, 1);

        public Mono48kProcessor(ISampleProvider source)
        {
            _source = source;
        }

        public int Read(float[] buffer, int offset, int count)
        {
            var filled = 0;
            while (filled < count)
            {
                if (_framePos >= FrameSize)
                {
                    // Once the source has run dry no further frames are produced; a short last
                    // frame is padded with silence.
                    if (_sourceExhausted)
                    {
                        break;
                    }

                    // Several source reads are looped because a resampler can return less than
                    // asked.
                    var got = ReadFullFrame();
                    if (got == 0)
                    {
                        _sourceExhausted = true;
                        break;
                    }

                    for (var i = got; i < FrameSize; i++)
                    {
                        _frame[i] = 0f;
                    }

                    // RNNoise expects int16-scale floats, so scale up before and back down after.
                    Array.Copy(_frame, _wetFrame, FrameSize);
                    for (var i = 0; i < FrameSize; i++)
                    {
                        _wetFrame[i] *= Mono48kProcessor.Int16Scale;
                    }

                    _denoiser.Denoise(_wetFrame, false);

                    for (var i = 0; i < FrameSize; i++)
                    {
                        _wetFrame[i] /= Mono48kProcessor.Int16Scale;
                    }

                    // Blend the denoised frame with the dry one.
                    var mix = Math.Clamp(Mix, 0f, 1f);
                    for (var i = 0; i < FrameSize; i++)
                    {
                        _frame[i] = (_frame[i] * (1f - mix)) + (_wetFrame[i] * mix);
                    }

                    _framePos = 0;
                }

                var toCopy = Math.Min(count - filled, FrameSize - _framePos);
                Array.Copy(_frame, _framePos, buffer, offset + filled, toCopy);
                _framePos += toCopy;
                filled += toCopy;
            }

            // Returns less than count only once the source is exhausted.
            return filled;
        }

        private int ReadFullFrame()
        {
            var filled = 0;
            while (filled < FrameSize)
            {
                var read = _source.Read(_frame, filled, FrameSize - filled);
                if (read == 0)
                {
                    break;
                }

                filled += read;
            }

            return filled;
        }

        public void Dispose() => _denoiser.Dispose();
    }
}
