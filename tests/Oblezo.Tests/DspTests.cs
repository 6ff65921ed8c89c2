using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Oblezo.Audio;
using Oblezo.Core.Models;

namespace Oblezo.Tests;

public sealed class DspTests
{
    private static SignalGenerator Tone(double hz, double gain) =>
        new(44100, 2) { Gain = gain, Frequency = hz, Type = SignalGeneratorType.Sin };

    /// <summary>RMS of the second half of a second of output, once filters have settled.</summary>
    private static double Rms(ISampleProvider provider)
    {
        var block = new float[88200];
        provider.Read(block, 0, block.Length);
        return Math.Sqrt(block.Skip(44100).Average(s => (double)s * s));
    }

    /// <summary>Gain of a chain on a pure 0.1 tone, in dB.</summary>
    private static double ResponseDb(double hz, Func<ISampleProvider, ISampleProvider> build) =>
        20 * Math.Log10(Rms(build(Tone(hz, 0.1))) / (0.1 / Math.Sqrt(2)));

    [Fact]
    public void DuckingLowersSoundsWhileTalkingWithASmoothRamp()
    {
        // The self-test's check: a steady 0.5 signal, ducked to 40 % while the voice is above its threshold.
        var sound = new SignalGenerator(44100, 2) { Gain = 0.5, Frequency = 0, Type = SignalGeneratorType.Square };
        float talk = 0;
        var ducker = new DuckingSampleProvider(sound) { Enabled = true, DuckedGain = 0.4f, TalkLevel = () => talk };
        var block = new float[44100];
        float LastPeak()
        {
            ducker.Read(block, 0, block.Length);
            return block.Skip(block.Length - 200).Max(Math.Abs);
        }

        Assert.Equal(0.5f, LastPeak(), 0.01f);
        talk = 0.3f;
        Assert.Equal(0.2f, LastPeak(), 0.02f);
        // The fall is a ramp: no step between two samples bigger than a small fraction.
        var steps = Enumerable.Range(1, block.Length / 2 - 1).Max(i => Math.Abs(Math.Abs(block[2 * i]) - Math.Abs(block[2 * i - 2])));
        Assert.Equal(0f, steps, 0.01f);
        talk = 0;
        LastPeak(); LastPeak(); LastPeak();
        Assert.Equal(0.5f, LastPeak(), 0.02f);

        // Switched off, talking changes nothing; a quiet voice (background noise) never ducks.
        ducker.Enabled = false;
        talk = 0.3f;
        LastPeak();
        Assert.Equal(0.5f, LastPeak(), 0.02f);
        ducker.Enabled = true;
        talk = 0.01f;
        Assert.Equal(0.5f, LastPeak(), 0.02f);
    }

    [Fact]
    public void LevelMeterShowsThePeakOfTheLastBlock()
    {
        var tone = Tone(440, 0.25);
        var meter = new LevelMeterSampleProvider(tone);
        var block = new float[44100];
        meter.Read(block, 0, block.Length);
        Assert.Equal(0.25f, meter.Level, 0.01f);

        // A quieter block replaces the reading; it is not a held maximum.
        tone.Gain = 0.05;
        meter.Read(block, 0, block.Length);
        Assert.Equal(0.05f, meter.Level, 0.005f);
    }

    [Fact]
    public void EqualizerBandsShapeTheToneAsTheCurveSays()
    {
        ISampleProvider Eq(ISampleProvider tone, EqBandSettings band)
        {
            var eq = new ParametricEqSampleProvider(tone);
            eq.Set([band], true);
            return eq;
        }

        var bell = new EqBandSettings { Kind = EqBandKind.Bell, Hz = 1000, GainDb = 12, Q = 1.0 };
        var highPass = new EqBandSettings { Kind = EqBandKind.HighPass, Hz = 200, Q = 0.71 };
        var lowPass = new EqBandSettings { Kind = EqBandKind.LowPass, Hz = 3000, Q = 0.71 };
        var lowShelf = new EqBandSettings { Kind = EqBandKind.LowShelf, Hz = 200, GainDb = 6, Q = 0.71 };
        var highShelf = new EqBandSettings { Kind = EqBandKind.HighShelf, Hz = 4000, GainDb = -6, Q = 0.71 };

        // (band, frequency, expected dB); the cuts, two octaves away, must fall below -40 dB.
        (EqBandSettings Band, double Hz, double Db)[] cases =
        [
            (bell, 1000, 12), (bell, 100, 0),
            (highPass, 50, -40), (highPass, 2000, 0),
            (lowPass, 12000, -40), (lowPass, 300, 0),
            (lowShelf, 40, 6), (lowShelf, 5000, 0),
            (highShelf, 15000, -6), (highShelf, 200, 0),
        ];
        foreach (var (band, hz, db) in cases)
        {
            var measured = ResponseDb(hz, t => Eq(t, band));
            Assert.True(db == -40 ? measured < db : Math.Abs(measured - db) < 0.5, $"{band.Kind} at {hz} Hz: {measured:0.0} dB");
            // The drawn curve agrees with the measured filter.
            Assert.True(Math.Abs(EqResponse.GainDb([band], hz) - measured) < 1, $"{band.Kind} curve at {hz} Hz");
        }

        // The console switched off, or a band switched off, leaves the tone alone.
        Assert.Equal(0, ResponseDb(1000, t => { var eq = new ParametricEqSampleProvider(t); eq.Set([bell], false); return eq; }), 0.01);
        Assert.Equal(0, ResponseDb(1000, t => Eq(t, new EqBandSettings { Kind = EqBandKind.Bell, Hz = 1000, GainDb = 12, Enabled = false })), 0.01);
    }

    [Fact]
    public void CompressorReducesLimitsAndReportsItsReduction()
    {
        double LevelDb(CompressorSettings settings, out float reduction)
        {
            var comp = new CompressorSampleProvider(Tone(500, 0.5));
            comp.Set(settings);
            var level = 20 * Math.Log10(Rms(comp) * Math.Sqrt(2));
            reduction = comp.GainReductionDb;
            return level;
        }

        // -6 dB in, threshold -24, 4:1: 18 dB over comes out 4.5 dB over, 13.5 dB removed.
        var compressed = LevelDb(new CompressorSettings
            { ThresholdDb = -24, Ratio = 4, AttackMs = 1, ReleaseMs = 50, AutoGain = false, Limiter = false }, out var reduction);
        Assert.Equal(-19.5, compressed, 1.0);
        Assert.Equal(13.5, reduction, 2.0);

        var autoGain = LevelDb(new CompressorSettings
            { ThresholdDb = -24, Ratio = 4, AttackMs = 1, ReleaseMs = 50, AutoGain = true, Limiter = false }, out _);
        Assert.True(autoGain > compressed + 5, $"{autoGain:0.0} dB");

        // +20 dB of makeup still stays under a -3 dB ceiling.
        var limited = LevelDb(new CompressorSettings
            { ThresholdDb = 0, Ratio = 1, AutoGain = false, MakeupDb = 20, Limiter = true, LimiterDb = -3 }, out _);
        Assert.True(limited < -2.5, $"{limited:0.0} dB");

        var bypassed = LevelDb(new CompressorSettings { Enabled = false, ThresholdDb = -40, Ratio = 20 }, out reduction);
        Assert.Equal(-6.02, bypassed, 0.1);
        Assert.Equal(0, reduction);
    }

    [Fact]
    public void SpectrumShowsAPureToneAtItsFrequencyAndLevel()
    {
        var spectrum = new SpectrumTapSampleProvider(Tone(1000, 0.5));
        var block = new float[44100];
        spectrum.Read(block, 0, block.Length);
        var bins = new float[1024];
        spectrum.ReadSpectrum(bins);
        var peakBin = Array.IndexOf(bins, bins.Max());
        Assert.Equal(1000, peakBin * 44100.0 / SpectrumTapSampleProvider.FftSize, 30.0);
        Assert.Equal(-6, bins[peakBin], 2.0);
        // Far from the tone the spectrum is far down.
        Assert.True(bins[400] < -60, $"{bins[400]:0.0} dB");
    }

    [Fact]
    public void DenoiseRemovesSteadyHissButKeepsTheVoice()
    {
        // Steady hiss alone is pulled well down; a tone that starts over the same hiss (a voice
        // starting to speak) keeps its level.
        var hiss = new SignalGenerator(44100, 2) { Gain = 0.05, Type = SignalGeneratorType.White };
        var mix = new MixingSampleProvider([hiss]);
        var denoise = new DenoiseSampleProvider(mix);
        var hissOnly = 20 * Math.Log10(Rms(denoise) / (0.05 / Math.Sqrt(3)));
        Assert.True(hissOnly < -10, $"{hissOnly:0.0} dB");

        mix.AddMixerInput(Tone(300, 0.4));
        var kept = 20 * Math.Log10(Rms(denoise) / (0.4 / Math.Sqrt(2)));
        Assert.True(Math.Abs(kept) < 1.5, $"{kept:0.0} dB");
    }
}
