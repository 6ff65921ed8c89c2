/*
 * Runs synthetic signals through the voice-processing chain and its parts and checks what comes
 * out: sine tones, white hiss and a generated vowel-like stereo voice go in, and the tests read
 * level, spectrum and samples back. Measure, ReadAll and Fingerprint read the chain's Output.
 * Distance turns two fingerprints into one number, which the preset test uses to require that the
 * presets differ audibly. BuiltInVoices gets those presets by parsing the initializer table out of
 * the view model's source file. The collection definition at the end keeps these tests from
 * running alongside other collections, so the timing check is not slowed down.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Oblezo.Audio;
using Oblezo.Core.Models;

namespace Oblezo.Tests;

/// <summary>
/// The self-test's voice checks (SoundboardSelfTest.cs), run on the library alone; apart from the
/// other tests, so the real-time check is timed on a quiet machine.
/// </summary>
[Collection(nameof(VoiceChainTests))]
public sealed class VoiceChainTests
{
    /// <summary>
    /// Format of BufferSource; SyntheticVoice writes interleaved left/right floats at 44100 Hz to
    /// match it.
    /// </summary>
    private static readonly WaveFormat Stereo = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);

    /// <summary>The self-test's Measure: RMS of one 44100-sample read, past the first half.</summary>
    private static float Measure(ISampleProvider provider)
    {
        var block = new float[44100];
        provider.Read(block, 0, block.Length);
        // Averages only the second half of the block, so the first samples of the read are not
        // counted.
        return (float)Math.Sqrt(block.Skip(22050).Average(v => (double)v * v));
    }

    /// <summary>
    /// A 0.3-gain sine has an RMS of 0.3/√2 ≈ 0.212, which the unfiltered check below expects
    /// within 0.01.
    /// </summary>
    private static SignalGenerator Tone(double hz, int channels = 1) => new(44100, channels) { Gain = 0.3, Frequency = hz };

    [Fact]
    public void WalkieTalkieCutsTheLowsAndTheGateCutsHiss()
    {
        var low = Measure(new VoiceFilterSampleProvider(Tone(100)) { Filter = VoiceFilter.Radio });
        var high = Measure(new VoiceFilterSampleProvider(Tone(1200)) { Filter = VoiceFilter.Radio });
        // Radio must bring 100 Hz below a quarter of the 1200 Hz level, while 1200 Hz itself still
        // passes above 0.1.
        Assert.True(low < high * 0.25f && high > 0.1f, $"100 Hz {low} · 1200 Hz {high}");
        Assert.Equal(0.3f / MathF.Sqrt(2), Measure(new VoiceFilterSampleProvider(Tone(100))), 0.01f);

        var hiss = new SignalGenerator(44100, 1) { Gain = 0.004, Type = SignalGeneratorType.White };
        // Hiss at gain 0.004 lies under the 0.015 threshold and must fall below 0.0005; a 0.3
        // tone, far above it, keeps over 0.2.
        Assert.True(Measure(new NoiseGateSampleProvider(hiss) { Enabled = true, Threshold = 0.015f }) < 0.0005f);
        Assert.True(Measure(new NoiseGateSampleProvider(Tone(300)) { Enabled = true, Threshold = 0.015f }) > 0.2f);
    }

    [Fact]
    public void FullChainRunsWithEffectsConsoleAndCleanup()
    {
        using var chain = new VoiceChain(Tone(440, 2));
        var plain = Measure(chain.Output);
        // Apply changes the effect on the running chain, so the next Measure hears the new
        // settings.
        chain.Apply(new VoiceEffect { Pitch = -40, Wobble = 30, Metal = 20, Space = 50, Filter = VoiceFilter.Telephone });
        var shifted = Measure(chain.Output);
        chain.SetCleanup(true, true, 60);
        var cleaned = Measure(chain.Output);
        // After cleanup only a finite level is required, not a particular loudness.
        Assert.True(plain > 0.15f && shifted > 0.01f && float.IsFinite(cleaned), $"{plain} → {shifted} → {cleaned}");

        // Read as bytes the way the sound card reads it, console and cleanup on.
        using var live = new VoiceChain(new BufferSource(SyntheticVoice(1)));
        live.Apply(new VoiceEffect { Pitch = -70, Sub = 75, Drive = 40, Whisper = 40, Choir = 40, Echo = 40, Space = 40 });
        var console = new ConsoleSettings { Enabled = true };
        console.Bands[0].Enabled = true;
        console.Bands[3].GainDb = 4;
        live.ApplyConsole(console);
        live.SetCleanup(true, true, 60);
        var bytes = new SampleToWaveProvider(live.Output);
        // 14112 bytes are 3528 floats, or 1764 stereo frames: 40 ms at 44100 Hz.
        var buffer = new byte[14112];
        // Drains the whole second of voice; BufferSource returns 0 at its end, which ends the
        // loop.
        while (bytes.Read(buffer, 0, buffer.Length) > 0) { }
        Assert.True(live.Compressor.ReadInputPeak() > 0);
    }

    [Fact]
    public void NormalPassesUntouchedWithoutDelay()
    {
        var data = SyntheticVoice(1);
        using var chain = new VoiceChain(new BufferSource(data));
        chain.Apply(new VoiceEffect { Pitch = 80, Echo = 50, Space = 50 });
        // A plain named effect applied after a heavy one must undo it completely.
        chain.Apply(new VoiceEffect { Name = "Normale" });
        var output = ReadAll(chain.Output, data.Length);
        // Array equality also compares lengths, so any added delay, tail or lost sample fails.
        Assert.Equal(data, output);
    }

    [Fact]
    public void PitchHundredIsAnOctaveUp()
    {
        using var chain = new VoiceChain(new SignalGenerator(44100, 2) { Gain = 0.3, Frequency = 440 });
        chain.Apply(new VoiceEffect { Pitch = 100 });
        Measure(chain.Output);
        var bins = new float[1024];
        chain.VoiceSpectrum.ReadSpectrum(bins);
        // Each bin spans 44100/2048 ≈ 21.5 Hz; 440 Hz up an octave is 880 Hz, about bin 41, inside
        // 855–905 Hz.
        Assert.InRange(Array.IndexOf(bins, bins.Max()) * 44100.0 / 2048, 855, 905);
    }

    /// <summary>Every control, each device filter and each rate changes the sound.</summary>
    [Fact]
    public void EveryControlActs()
    {
        var voice = SyntheticVoice(1);
        // Each hearing builds a new chain over the same buffer, so no state carries between
        // effects.
        float[] Hear(VoiceEffect effect)
        {
            using var chain = new VoiceChain(new BufferSource(voice));
            chain.Apply(effect);
            return ReadAll(chain.Output, voice.Length);
        }

        // RMS of the sample-by-sample difference divided by the input's RMS; 0.1 means a change of
        // at least a tenth of the voice level.
        double Difference(VoiceEffect a, VoiceEffect b) =>
            Math.Sqrt(Hear(a).Zip(Hear(b), (x, y) => (double)(x - y) * (x - y)).Average() / voice.Average(v => (double)v * v));

        var plain = new VoiceEffect();
        foreach (var control in new[] { "Pitch", "Timbre", "Wobble", "Robot", "Whisper", "Sub", "Metal", "Vibrato", "Drive", "Choir", "Echo", "Space" })
        {
            var effect = new VoiceEffect();
            // Sets the control by its property name to 40; a misspelled name gives null and
            // throws.
            typeof(VoiceEffect).GetProperty(control)!.SetValue(effect, 40.0);
            Assert.True(Difference(plain, effect) > 0.1, control);
        }

        foreach (var filter in new[] { VoiceFilter.Radio, VoiceFilter.Telephone, VoiceFilter.Megaphone, VoiceFilter.GasMask, VoiceFilter.Underwater })
        {
            Assert.True(Difference(plain, new VoiceEffect { Filter = filter }) > 0.1, $"{filter}");
        }

        // Each rate setting is checked with its effect already on at 60, since it only matters
        // then.
        Assert.True(Difference(new VoiceEffect { Robot = 60 }, new VoiceEffect { Robot = 60, RobotHz = 200 }) > 0.1);
        Assert.True(Difference(new VoiceEffect { Metal = 60 }, new VoiceEffect { Metal = 60, MetalHz = 300 }) > 0.1);
        Assert.True(Difference(new VoiceEffect { Vibrato = 60 }, new VoiceEffect { Vibrato = 60, VibratoHz = 11 }) > 0.1);
        Assert.True(Difference(new VoiceEffect { Echo = 60 }, new VoiceEffect { Echo = 60, EchoMs = 120 }) > 0.1);
    }

    /// <summary>
    /// The 24 built-in voices, read from VoiceWorkshopViewModel's table: each as loud as the plain
    /// voice (±7 dB), unclipped, audibly away from it and from each other; all effects at once
    /// well inside real time.
    /// </summary>
    [Fact]
    public void BuiltInVoicesAreDistinctUnclippedAndFast()
    {
        var voices = BuiltInVoices();
        Assert.Equal(24, voices.Count);
        var heard = voices.Select(v => (v.Name, Print: Fingerprint(v))).ToList();
        var normal = heard[0].Print;
        // Level ratio in dB: half the plain RMS is −6.02 dB, still inside ±7; a peak over 1.0001
        // counts as clipping, a distance of 2.5 or less as too close to the plain voice.
        var failures = heard.Skip(1).Select(v => (v.Name, Db: 20 * Math.Log10(v.Print.Rms / normal.Rms), v.Print.Peak, D: Distance(v.Print, normal)))
            .Where(v => Math.Abs(v.Db) >= 7 || v.Peak > 1.0001 || v.D <= 2.5);
        Assert.Empty(failures);

        // Every unordered pair once: 24 voices give 276 distances, and the smallest must exceed
        // 1.5.
        var closest = heard.SelectMany((a, i) => heard.Skip(i + 1).Select(b => (a.Name, b.Name, d: Distance(a.Print, b.Print))))
            .MinBy(p => p.d);
        Assert.True(closest.d > 1.5, $"{closest}");

        var speed = Stopwatch.StartNew();
        Fingerprint(new VoiceEffect
        {
            Pitch = -70, Timbre = -25, Sub = 75, Drive = 40, Robot = 50,
            Whisper = 40, Metal = 30, Vibrato = 30, Choir = 40, Echo = 40, Space = 40
        });
        // Fingerprint processes 4 s of voice, so under 1.2 s, synthesis and FFT included, is more
        // than three times real time.
        Assert.True(speed.Elapsed.TotalSeconds < 1.2, $"{speed.Elapsed.TotalSeconds:0.00} s");
    }

    internal static List<VoiceEffect> BuiltInVoices()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Climbs from the test output folder until a folder holding Oblezo.App is found.
        while (!Directory.Exists(Path.Combine(dir.FullName, "Oblezo.App")))
        {
            dir = dir.Parent!;
        }

        var source = File.ReadAllText(Path.Combine(dir.FullName, "Oblezo.App/ViewModels/VoiceWorkshopViewModel.cs"));
        // Cuts the text from "BuiltIns =" to the first "];" after it, the end of the table.
        var table = source[source.IndexOf("BuiltIns =")..];
        // One match per initializer; [^}]* means an initializer must not contain a closing brace.
        return [.. Regex.Matches(table[..table.IndexOf("];")], @"new VoiceEffect \{([^}]*)\}").Select(m =>
        {
            var effect = new VoiceEffect();
            foreach (var pair in m.Groups[1].Value.Split(','))
            {
                // Splitting on ',' and '=' requires values without commas or equals signs; Name =
                // "X" yields key Name and value "X" with its quotes.
                var (key, value) = (pair.Split('=')[0].Trim(), pair.Split('=')[1].Trim());
                var property = typeof(VoiceEffect).GetProperty(key)!;
                property.SetValue(effect, key switch
                {
                    "Name" => value.Trim('"'),
                    "Filter" => Enum.Parse<VoiceFilter>(value[12..]),
                    _ => (object)double.Parse(value, System.Globalization.CultureInfo.InvariantCulture),
                });
            }

            return effect;
        })];
    }

    /// <summary>The self-test's synthetic voice: 130 Hz pulses through three formants, a syllable every 0.6 s.</summary>
    private static float[] SyntheticVoice(int seconds)
    {
        var data = new float[44100 * seconds * 2];
        double[] formants = [700, 1200, 2600];
        var state = new (double y1, double y2)[3];
        double phase = 0;
        for (var n = 0; n < 44100 * seconds; n++)
        {
            // Phase accumulator: at 130/44100 per sample it wraps about every 339 samples, firing
            // a unit pulse 130 times a second.
            phase += 130.0 / 44100;
            double pulse = phase >= 1 ? (phase -= 1, 1.0).Item2 : 0;
            double wave = 0;
            for (var i = 0; i < 3; i++)
            {
                // Pole radius for a 90 Hz bandwidth, making each stage a two-pole resonator at its
                // formant.
                var r = Math.Exp(-Math.PI * 90 / 44100);
                // y[n] = x[n] + 2r·cos(ω)·y[n−1] − r²·y[n−2], with ω the formant frequency in
                // radians per sample.
                var y = pulse + (2 * r * Math.Cos(2 * Math.PI * formants[i] / 44100) * state[i].y1) - (r * r * state[i].y2);
                state[i] = (y, state[i].y1);
                // The three formants are weighted 1, 1/2 and 1/3.
                wave += y / (i + 1);
            }

            // Place in a 600 ms cycle: a half-sine envelope over the first 300 ms, silence for the
            // rest, all scaled by 0.03.
            var ms = n * 1000.0 / 44100 % 600;
            data[n * 2] = data[(n * 2) + 1] = (float)(wave * (ms < 300 ? Math.Sin(Math.PI * ms / 300) : 0) * 0.03);
        }

        return data;
    }

    private static float[] ReadAll(ISampleProvider provider, int length)
    {
        var output = new float[length];
        var written = 0;
        int read;
        // Reads in chunks of at most 4410 floats and stops when the length is reached or the
        // provider returns 0.
        while (written < length && (read = provider.Read(output, written, Math.Min(4410, length - written))) > 0)
        {
            written += read;
        }

        // Trimmed to what was read, so a short output shows up as a length mismatch.
        return output[..written];
    }

    internal sealed record Print(double Rms, double Peak, double[] Bands, double GapShare);

    /// <summary>The self-test's fingerprint: level, peak, energy in 10 log bands, and energy between syllables.</summary>
    internal static Print Fingerprint(VoiceEffect effect)
    {
        var data = SyntheticVoice(4);
        using var chain = new VoiceChain(new BufferSource(data));
        chain.Apply(effect);
        var output = ReadAll(chain.Output, data.Length);
        var mono = Enumerable.Range(0, output.Length / 2).Select(i => (output[i * 2] + output[(i * 2) + 1]) / 2f).ToArray();

        var spectrum = new double[10];
        var fft = new NAudio.Dsp.Complex[2048];
        // Skips the first second; 2048-sample Hann windows advance by 1024, half overlapping.
        for (var start = 44100; start + 2048 <= mono.Length; start += 1024)
        {
            for (var x = 0; x < 2048; x++)
            {
                fft[x].X = mono[start + x] * (float)NAudio.Dsp.FastFourierTransform.HannWindow(x, 2048);
                fft[x].Y = 0;
            }

            // Forward FFT; 2^11 = 2048 points.
            NAudio.Dsp.FastFourierTransform.FFT(true, 11, fft);
            for (var b = 1; b < 1024; b++)
            {
                // Clamping to 60–11999 Hz keeps the band index within 0–9: 1000 Hz gives
                // log(16.67)/log(200)·10 ≈ 5.3, band 5.
                var freq = Math.Clamp(b * 44100.0 / 2048, 60, 11999);
                spectrum[(int)(Math.Log(freq / 60) / Math.Log(200) * 10)] += (fft[b].X * fft[b].X) + (fft[b].Y * fft[b].Y);
            }
        }

        // Starting at 1e-12 keeps the gap share defined when the output is silent.
        double gap = 1e-12, speech = 1e-12, peak = 0;
        for (var i = 44100; i < mono.Length; i++)
        {
            // 0–300 ms is syllable and 400–600 ms is gap; 300–400 ms counts as neither.
            var ms = i * 1000.0 / 44100 % 600;
            if (ms < 300) speech += mono[i] * (double)mono[i];
            else if (ms > 400) gap += mono[i] * (double)mono[i];
            // Peak comes from the left channel of the raw output, not the mono mix.
            peak = Math.Max(peak, Math.Abs(output[i * 2]));
        }

        var total = spectrum.Sum() + 1e-20;
        return new Print(Math.Sqrt(mono.Skip(44100).Average(v => (double)v * v)), peak,
            [.. spectrum.Select(b => 10 * Math.Log10((b / total) + 1e-5))], gap / (gap + speech));
    }

    /// <summary>
    /// Sum of three terms: the RMS difference of the band dB values, 25 × the gap-share difference
    /// and a quarter of the level difference in dB (4 dB louder adds 1).
    /// </summary>
    internal static double Distance(Print a, Print b) =>
        Math.Sqrt(a.Bands.Zip(b.Bands, (x, y) => (x - y) * (x - y)).Average())
        + (Math.Abs(a.GapShare - b.GapShare) * 25)
        + (Math.Abs(20 * Math.Log10((a.Rms + 1e-6) / (b.Rms + 1e-6))) * 0.25);

    /// <summary>
    /// Plays a fixed interleaved buffer once, then returns 0 on every read.
    /// </summary>
    private sealed class BufferSource(float[] data) : ISampleProvider
    {
        private int _position;

        public WaveFormat WaveFormat => Stereo;

        public int Read(float[] buffer, int offset, int count)
        {
            var n = Math.Min(count, data.Length - _position);
            Array.Copy(data, _position, buffer, offset, n);
            _position += n;
            return n;
        }
    }
}

[CollectionDefinition(nameof(VoiceChainTests), DisableParallelization = true)]
public sealed class VoiceChainTestsCollection;
