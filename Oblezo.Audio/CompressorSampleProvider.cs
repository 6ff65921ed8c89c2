using NAudio.Wave;
using Oblezo.Core.Models;

namespace Oblezo.Audio;

/// <summary>
/// Feed-forward compressor with a soft knee and an optional safety limiter. One envelope drives
/// every channel, so a stereo image stays put instead of drifting when one side is louder.
/// </summary>
public sealed class CompressorSampleProvider : ISampleProvider
{
    private ISampleProvider _source;

    private readonly int _channels;
    private readonly int _sampleRate;
    private volatile CompressorSettings _settings;
    private double _reductionDb;
    private double _limiterGain;

    private float _inputPeak;
    private float _outputPeak;
    private float _shownReduction;

    public CompressorSampleProvider(ISampleProvider source)
    {
        _source = source;
        _channels = _source.WaveFormat.Channels;
        _sampleRate = _source.WaveFormat.SampleRate;
        _settings = new CompressorSettings { Enabled = false };
        _limiterGain = 1;
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    /// <summary>
    /// Settings are copied so later edits by the caller can't change them mid-block.
    /// </summary>
    public void Set(CompressorSettings settings) => _settings = settings.Copy();

    /// <summary>How far the envelope is pulled down right now, in dB, for the meter.</summary>
    public float GainReductionDb => Volatile.Read(ref _shownReduction);

    /// <returns>The highest linear peak seen since the last call.</returns>
    public float ReadInputPeak() => Interlocked.Exchange(ref _inputPeak, 0);

    public float ReadOutputPeak() => Interlocked.Exchange(ref _outputPeak, 0);

    /// <summary>Static so the settings layer can show the value the engine will apply.</summary>
    public static double AutoMakeupDb(double thresholdDb, double ratio)
        => -thresholdDb * (1 - (1 / Math.Max(1, ratio))) * 0.5;

    public int Read(float[] buffer, int offset, int count)
    {
        var read = _source.Read(buffer, offset, count);
        var settings = _settings;
        if (!settings.Enabled)
        {
            Volatile.Write(ref _shownReduction, 0);
            return read;
        }

        var inputGain = Math.Pow(10, settings.InputDb / 20);
        // One-pole coefficient per sample; the time floors keep the exponent finite when the time
        // is zero.
        var attack = Math.Exp(-1 / (Math.Max(0.1, settings.AttackMs) * 0.001 * _sampleRate));
        var release = Math.Exp(-1 / (Math.Max(1, settings.ReleaseMs) * 0.001 * _sampleRate));

        var threshold = settings.ThresholdDb;
        // Slope is the share of overshoot removed: ratio 4 removes 0.75 dB per dB over the
        // threshold.
        var slope = 1 - (1 / Math.Max(1, settings.Ratio));
        var makeup = Math.Pow(10, (settings.AutoGain ? AutoMakeupDb(threshold, settings.Ratio) : settings.MakeupDb) / 20);

        // Mix keeps a share of the dry signal, so pumping on a held note can be turned down
        // without giving up the compression outright.
        var mix = Math.Clamp(settings.Mix, 0, 100) / 100;

        var ceiling = Math.Pow(10, settings.LimiterDb / 20);

        // 80 ms to recover. The limiter follows the output level and its own attack is instant.
        var limiterRecovery = Math.Exp(-1 / (0.08 * _sampleRate));

        float inputPeak = 0;
        float outputPeak = 0;
        // Trailing samples that don't fill a frame pass through unprocessed.
        var frames = read / _channels;

        for (var frame = 0; frame < frames; frame++)
        {
            // One detector for the whole frame, so every channel gets the same gain.
            var level = 0.0;
            for (var channel = 0; channel < _channels; channel++)
            {
                level = Math.Max(level, Math.Abs(buffer[offset + (frame * _channels) + channel] * inputGain));
            }

            inputPeak = Math.Max(inputPeak, (float)level);

            // The 1e-6 floor (−120 dB) keeps Log10 away from zero on silence.
            var levelDb = (20 * Math.Log10(Math.Max(level, 1e-6))) - threshold;

            // Soft knee: a 6 dB band centred on the threshold, over which the slope
            // ramps in instead of switching, so there is no audible kink at the threshold.
            double target;
            if (levelDb <= -3)
            {
                target = 0;
            }
            else if (levelDb >= 3)
            {
                target = levelDb * slope;
            }
            else
            {
                // The quadratic meets both sides: at +3 dB it gives slope·36/12 = 3·slope, equal
                // to the straight line.
                target = slope * (levelDb + 3) * (levelDb + 3) / 12;
            }

            // Attack while reduction rises, release while it falls.
            var coefficient = target > _reductionDb ? attack : release;
            _reductionDb = target + ((_reductionDb - target) * coefficient);

            var gain = Math.Pow(10, -_reductionDb / 20) * makeup;

            var limiter = 1.0;
            if (settings.Limiter)
            {
                // The limiter measures the output this frame will have, so it catches peaks added
                // by makeup gain.
                var stepPeak = 0.0;
                for (var channel = 0; channel < _channels; channel++)
                {
                    var mixed = buffer[offset + (frame * _channels) + channel] * inputGain;
                    var processed = mixed * ((mix * gain) + 1 - mix);
                    stepPeak = Math.Max(stepPeak, Math.Abs(processed));
                }

                var wanted = stepPeak > ceiling ? ceiling / stepPeak : 1.0;
                // Gain drops at once to the needed value and only recovery is smoothed.
                _limiterGain = wanted < _limiterGain
                    ? wanted
                    : wanted + ((_limiterGain - wanted) * limiterRecovery);
                limiter = _limiterGain;
            }

            for (var channel = 0; channel < _channels; channel++)
            {
                var index = offset + (frame * _channels) + channel;
                var mixed = buffer[index] * inputGain;
                var processed = ((mixed * gain * mix) + (mixed * (1 - mix))) * limiter;
                buffer[index] = (float)processed;
                outputPeak = Math.Max(outputPeak, (float)Math.Abs(processed));
            }
        }

        // Meters are published once per block, not per sample.
        Volatile.Write(ref _shownReduction, (float)_reductionDb);
        KeepHighest(ref _inputPeak, inputPeak);
        KeepHighest(ref _outputPeak, outputPeak);
        return read;
    }

    private static void KeepHighest(ref float field, float value)
    {
        float seen;
        // Lock-free max: retried if the meter thread reset or changed the value in between.
        do
        {
            seen = Volatile.Read(ref field);
            if (value <= seen)
            {
                return;
            }
        }
        while (Interlocked.CompareExchange(ref field, value, seen) != seen);
    }
}
