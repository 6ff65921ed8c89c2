/*
 * Represents one audio clip on a timeline, holding its file, its placement, its trim window, its
 * mix settings and its mute, solo, lock and visibility flags. Its change handlers keep the two
 * trim percentages in order, clamp the start offset, and re-raise the computed timing properties
 * bound to the view. LoadAsync reads the duration and waveform peaks off the UI thread.
 * OpenForPlayback turns the current settings into a sample-provider chain, and ReplaceFile swaps
 * the file and resets the trim window.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NAudio.Wave;
using Oblezo.Audio;
using System;
using Oblezo.App.Converters;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media;

namespace Oblezo.App.ViewModels;

public sealed partial class StudioTrackViewModel : ObservableObject
{
    /// <summary>
    /// The constructor picks an entry by index modulo the length, so an index of 7 gets the second
    /// brush.
    /// </summary>
    private static readonly Brush[] Palette =
    [
        new SolidColorBrush(Color.FromRgb(78, 140, 245)),
        new SolidColorBrush(Color.FromRgb(179, 123, 246)),
        new SolidColorBrush(Color.FromRgb(63, 199, 166)),
        new SolidColorBrush(Color.FromRgb(245, 166, 43)),
        new SolidColorBrush(Color.FromRgb(240, 91, 156)),
        new SolidColorBrush(Color.FromRgb(227, 208, 60))
    ];

    public Guid Id { get; } = Guid.NewGuid();
    public string FilePath { get; private set; }

    [ObservableProperty] private string _name;
    public string CurrentFormatLabel => Path.GetExtension(FilePath).TrimStart('.').ToUpperInvariant();
    [ObservableProperty] private float[] _waveformPeaks = [];
    [ObservableProperty] private TimeSpan _duration;
    [ObservableProperty] private double _startOffsetSeconds;
    [ObservableProperty] private bool _isBeingMoved;
    /// <summary>
    /// This is three hours, and TryParseSeconds rejects any typed start above it.
    /// </summary>
    private const double MaxStartSeconds = 3 * 3600;

    [ObservableProperty] private bool _isMuted;
    [ObservableProperty] private bool _isSolo;
    [ObservableProperty] private bool _isLocked;
    [ObservableProperty] private bool _isVisible = true;
    [ObservableProperty] private double _volumePercent = 100;
    [ObservableProperty] private double _fadeInSeconds;
    [ObservableProperty] private double _fadeOutSeconds;
    [ObservableProperty] private double _gainDb;
    [ObservableProperty] private double _reverbMix;
    [ObservableProperty] private double _denoiseMix;
    [ObservableProperty] private double _peakLevel;
    [ObservableProperty] private bool _isLoading = true;
    [ObservableProperty] private double _trimStartPercent;
    [ObservableProperty] private double _trimEndPercent = 100;

    public Brush TrackColor { get; }

    /// <summary>
    /// Trim text, trim seconds and audible positions all scale with Duration, so each of them is
    /// re-raised here.
    /// </summary>
    partial void OnDurationChanged(TimeSpan value)
    {
        OnPropertyChanged(nameof(TrimStartText));
        OnPropertyChanged(nameof(TrimEndText));
        OnPropertyChanged(nameof(DurationSeconds));
        RaiseAudibleStartChanged();
    }

    partial void OnStartOffsetSecondsChanged(double value)
    {
        OnPropertyChanged(nameof(StartOffset));
        RaiseAudibleStartChanged();
    }

    partial void OnTrimStartPercentChanged(double value)
    {
        // Pushing the end up keeps start at or below end. The nested end handler then finds value
        // equal to start and does not push back.
        if (value > TrimEndPercent)
        {
            TrimEndPercent = value;
        }

        OnPropertyChanged(nameof(TrimStartText));

        // The offset may go negative to hide the trimmed head before zero, but the audible start
        // never does. For example, a 60 s clip trimmed at 25% drops 15 s, so the offset stops at
        // -15.
        if (StartOffsetSeconds < -TrimStartSeconds)
        {
            StartOffsetSeconds = -TrimStartSeconds;
        }

        RaiseAudibleStartChanged();
    }

    partial void OnTrimEndPercentChanged(double value)
    {
        // This mirrors the start handler. Lowering start also runs its clamp and raises the
        // audible start values.
        if (value < TrimStartPercent)
        {
            TrimStartPercent = value;
        }

        OnPropertyChanged(nameof(TrimEndText));
        // Audible start does not depend on trim end, so only the end value is raised here.
        OnPropertyChanged(nameof(AudibleEndSeconds));
    }

    public StudioTrackViewModel(string filePath, string name, int colorIndex)
    {
        FilePath = filePath;
        _name = name;
        TrackColor = Palette[colorIndex % Palette.Length];
    }

    public double DurationSeconds => Duration.TotalSeconds;
    public TimeSpan StartOffset => TimeSpan.FromSeconds(StartOffsetSeconds);
    private double TrimStartSeconds => Duration.TotalSeconds * TrimStartPercent / 100d;
    public double AudibleStartSeconds => StartOffsetSeconds + TrimStartSeconds;
    public double AudibleEndSeconds => AudibleStartSeconds + TrimmedDuration.TotalSeconds;

    public string AudibleStartText
    {
        get => TimelinePosition.Format(AudibleStartSeconds);
        set
        {
            if (TryParseSeconds(value, out double seconds))
            {
                // Typed text moves the clip, not the trim: the offset is solved so that offset
                // plus trimmed head equals the entered time.
                StartOffsetSeconds = seconds - TrimStartSeconds;
            }
            // This is raised even when parsing fails, so the bound box redisplays the current
            // value.
            OnPropertyChanged(nameof(AudibleStartText));
        }
    }

    private static bool TryParseSeconds(string text, out double seconds)
    {
        seconds = 0;
        // Input may end in "s" and use a comma as the decimal mark. For example, "1:30,5" becomes
        // "1:30.5", which yields 30.5 + 60 = 90.5 seconds.
        string[] parts = text.Trim().TrimEnd('s', ' ').Replace(',', '.').Split(':');
        // More than one colon fails, and so does a sign, because the number styles exclude it.
        if (parts.Length > 2 || !double.TryParse(parts[^1], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double part))
        {
            return false;
        }

        seconds = part;
        if (parts.Length == 2)
        {
            // When minutes are given, the seconds part must be below 60.
            if (part >= 60 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int minutes))
            {
                return false;
            }
            seconds += minutes * 60d;
        }
        return seconds <= MaxStartSeconds;
    }

    private void RaiseAudibleStartChanged()
    {
        OnPropertyChanged(nameof(AudibleStartSeconds));
        OnPropertyChanged(nameof(AudibleEndSeconds));
        OnPropertyChanged(nameof(AudibleStartText));
    }

    public string TrimStartText => FormatTime(TrimStartPercent);
    public string TrimEndText => FormatTime(TrimEndPercent);

    private string FormatTime(double percent)
    {
        TimeSpan value = TimeSpan.FromSeconds(Duration.TotalSeconds * percent / 100d);
        // Hours appear only at one hour or more, so 3725 s shows as "1:02:05" and 125 s as "2:05".
        return value.ToString(value.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss");
    }

    public async Task<bool> LoadAsync()
    {
        try
        {
            (TimeSpan total, float[] peaks) = await Task.Run(() =>
            {
                using OpenedAudioFile file = OpenWithRetry(FilePath);
                return (file.TotalTime, WaveformAnalyzer.ComputePeaks(file.Source, file.TotalTime));
            });

            Duration = total;
            WaveformPeaks = peaks;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            IsLoading = false;
        }
    }

    private static OpenedAudioFile OpenWithRetry(string path)
    {
        // Five attempts swallow IOException with a 250 ms pause between them. Other exceptions
        // escape at once.
        for (int i = 1; i < 6; i++)
        {
            try
            {
                return AudioFileFactory.Open(path);
            }
            catch (IOException)
            {
                System.Threading.Thread.Sleep(250);
            }
        }
        // An IOException from this last attempt is not caught here, so LoadAsync returns false.
        return AudioFileFactory.Open(path);
    }

    public void ReplaceFile(string newFilePath, TimeSpan duration, float[] peaks)
    {
        FilePath = newFilePath;
        Duration = duration;
        WaveformPeaks = peaks;
        // Setting start to 0 and then end to 100 never triggers either handler's reordering.
        TrimStartPercent = 0;
        TrimEndPercent = 100;
        // FilePath's setter does not notify, so the change is raised by hand.
        OnPropertyChanged(nameof(FilePath));
        OnPropertyChanged(nameof(CurrentFormatLabel));
    }

    /// <summary>
    /// The volume percent is scaled by the decibel gain. For example, 50% at +6 dB gives 0.5 ×
    /// 1.995, about 1.0.
    /// </summary>
    public float LinearGain => (float)(VolumePercent / 100d * Math.Pow(10, GainDb / 20d));

    /// <summary>
    /// The caller owns and disposes the returned file. The volume stage is returned separately so
    /// gain can change during playback.
    /// </summary>
    public (OpenedAudioFile File, ISampleProvider Playback, NAudio.Wave.SampleProviders.VolumeSampleProvider Volume) OpenForPlayback()
    {
        OpenedAudioFile file = AudioFileFactory.Open(FilePath);
        TimeSpan trimStart = TimeSpan.FromSeconds(Duration.TotalSeconds * TrimStartPercent / 100d);
        TimeSpan trimLength = TrimmedDuration;
        // Seeking first makes Take count from the trim start.
        file.Seek(trimStart);

        ISampleProvider source = new NAudio.Wave.SampleProviders.OffsetSampleProvider(file.Source)
        {
            Take = trimLength
        };

        if (DenoiseMix > 0)
        {
            source = new DenoiseSampleProvider(source) { Mix = (float)(DenoiseMix / 100d) };
        }

        var volume = new NAudio.Wave.SampleProviders.VolumeSampleProvider(source) { Volume = LinearGain };
        source = volume;
        if (ReverbMix > 0)
        {
            source = new ReverbSampleProvider(source) { Mix = (float)(ReverbMix / 100d) };
        }

        // The fades are timed against the trimmed length, so the fade-out ends where Take stops.
        source = new FadeEnvelopeSampleProvider(source, trimLength, FadeInSeconds, FadeOutSeconds);
        return (file, source, volume);
    }

    /// <summary>
    /// For example, a 200 s clip trimmed from 10% to 75% gives 150 − 20 = 130 s.
    /// </summary>
    public TimeSpan TrimmedDuration => TimeSpan.FromSeconds(Duration.TotalSeconds * TrimEndPercent / 100d)
                                     - TimeSpan.FromSeconds(Duration.TotalSeconds * TrimStartPercent / 100d);

    [RelayCommand] private void ToggleMute() => IsMuted = !IsMuted;
    [RelayCommand] private void ToggleSolo() => IsSolo = !IsSolo;
    [RelayCommand] private void ToggleLock() => IsLocked = !IsLocked;
    [RelayCommand] private void ToggleVisible() => IsVisible = !IsVisible;
}
