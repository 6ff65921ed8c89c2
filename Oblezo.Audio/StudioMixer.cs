using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Oblezo.Audio;

/// <summary>
/// One studio track as the mixdown needs it. Trims are percentages of the file's length;
/// StartOffsetSeconds is where the kept part starts in the mix.
/// </summary>
public sealed record MixTrackSpec(
    string FilePath,
    double TrimStartPercent,
    double TrimEndPercent,
    double VolumePercent,
    double FadeInSeconds,
    double FadeOutSeconds,
    double GainDb,
    double ReverbMix,
    double DenoiseMix,
    double StartOffsetSeconds);

/// <summary>
/// Renders the studio's tracks into one WAV file, each shaped like the studio preview
/// (StudioTrackViewModel.OpenForPlayback) and placed at its offset.
/// </summary>
public static class StudioMixer
{
    public static void Mixdown(IEnumerable<MixTrackSpec> specs, string wavPath, double masterPercent)
    {
        var format = CachedSound.CanonicalFormat;
        var opened = new List<OpenedAudioFile>();
        var disposables = new List<IDisposable>();
        try
        {
            var mixer = new MixingSampleProvider(format);
            foreach (var spec in specs)
            {
                var file = AudioFileFactory.Open(spec.FilePath);
                opened.Add(file);
                var total = file.TotalTime.TotalSeconds;
                var trimStart = TimeSpan.FromSeconds(total * spec.TrimStartPercent / 100d);
                var trimLength = TimeSpan.FromSeconds(total * spec.TrimEndPercent / 100d) - trimStart;
                // A track cut down to nothing adds nothing (a zero Take would mean "everything").
                if (trimLength <= TimeSpan.Zero) continue;

                file.Seek(trimStart);
                ISampleProvider source = new OffsetSampleProvider(file.Source) { Take = trimLength };
                if (spec.DenoiseMix > 0)
                {
                    var denoise = new DenoiseSampleProvider(source) { Mix = (float)(spec.DenoiseMix / 100d) };
                    disposables.Add(denoise);
                    source = denoise;
                }
                source = new VolumeSampleProvider(source)
                {
                    Volume = (float)(spec.VolumePercent / 100d * Math.Pow(10, spec.GainDb / 20d))
                };
                if (spec.ReverbMix > 0)
                {
                    source = new ReverbSampleProvider(source) { Mix = (float)(spec.ReverbMix / 100d) };
                }
                source = new FadeEnvelopeSampleProvider(source, trimLength, spec.FadeInSeconds, spec.FadeOutSeconds);

                mixer.AddMixerInput(new DelayedSampleProvider(ToCanonical(source, format),
                    TimeSpan.FromSeconds(spec.StartOffsetSeconds)));
            }

            // The studio master scales the whole file and nothing else.
            var master = new VolumeSampleProvider(mixer) { Volume = (float)(masterPercent / 100d) };
            WaveFileWriter.CreateWaveFile16(wavPath, master);
        }
        finally
        {
            foreach (var disposable in disposables) disposable.Dispose();
            foreach (var file in opened) file.Dispose();
        }
    }

    private static ISampleProvider ToCanonical(ISampleProvider source, WaveFormat format)
    {
        if (source.WaveFormat.Channels == 1)
        {
            source = new MonoToStereoSampleProvider(source);
        }
        else if (source.WaveFormat.Channels > 2)
        {
            // Wider sources keep their front pair.
            source = new MultiplexingSampleProvider([source], 2);
        }
        if (source.WaveFormat.SampleRate != format.SampleRate)
        {
            source = new WdlResamplingSampleProvider(source, format.SampleRate);
        }
        return source;
    }
}
