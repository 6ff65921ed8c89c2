using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Oblezo.Audio;
using Oblezo.Core.Models;

namespace Oblezo.App.ViewModels;

public sealed partial class StudioViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Subtracted from the available width before the project is fitted into it, so fit-to-width
    /// leaves this many pixels unused at the right.
    /// </summary>
    private const double TimelineEdgeMargin = 24;
    /// <summary>
    /// Range enforced by SetZoomMultiplier; 1 fits the whole project to the width, 0.25 uses a
    /// quarter of it and 12 stretches it twelvefold.
    /// </summary>
    private const double MinZoomMultiplier = 0.25;
    private const double MaxZoomMultiplier = 12;

    private readonly DeviceDiscoveryService _deviceDiscovery;
    /// <summary>
    /// Receives the clip built by CreateSound once mixing, export and peak analysis have succeeded.
    /// </summary>
    private readonly Action<SoundClip> _onSoundCreated;
    private readonly SystemAudioRecorder _recorder = new();
    private readonly MicrophoneRecorder _micRecorder = new();
    /// <summary>
    /// All three timers are DispatcherTimers created in the constructor, so their ticks run on the
    /// dispatcher of the thread that built this view model.
    /// </summary>
    private readonly DispatcherTimer _recordingTimer;
    private readonly DispatcherTimer _micRecordingTimer;
    private readonly DispatcherTimer _previewTimer;
    private DateTime _recordingStartedAtUtc;
    private DateTime _micRecordingStartedAtUtc;
    /// <summary>
    /// Every file opened for the current preview; kept only so StopPreview can dispose them all.
    /// </summary>
    private readonly List<(OpenedAudioFile File, ISampleProvider Source)> _previewSources = [];
    /// <summary>
    /// One meter per playing track, read and reset on each preview tick to drive that track's
    /// PeakLevel.
    /// </summary>
    private readonly Dictionary<StudioTrackViewModel, PeakMeterSampleProvider> _activeMeters = [];
    private PeakMeterSampleProvider? _masterMeter;
    /// <summary>
    /// Null whenever no preview is running; OnMasterVolumePercentChanged writes to it so master
    /// volume changes are heard immediately.
    /// </summary>
    private VolumeSampleProvider? _masterVolumeNode;
    /// <summary>
    /// Per-track gain nodes returned by OpenForPlayback; the keys are also exactly the tracks
    /// subscribed to OnPlayingTrackPropertyChanged.
    /// </summary>
    private readonly Dictionary<StudioTrackViewModel, VolumeSampleProvider> _liveVolumeNodes = [];
    /// <summary>
    /// The live output; its PlaybackStopped handler compares the sender against this field to
    /// ignore outputs that were already replaced.
    /// </summary>
    private WasapiOut? _previewOutput;

    [ObservableProperty]
    private double _masterPeakLevel;

    /// <summary>
    /// Playback clock: elapsed = _pausedElapsed + (now − _previewStartedAtUtc). Play 3 s then pause
    /// gives _pausedElapsed = 3 s; after resuming, 2 more seconds give 5 s.
    /// </summary>
    private DateTime _previewStartedAtUtc;
    /// <summary>
    /// End of the last audible track measured from the playback origin; the preview stops when
    /// elapsed reaches it.
    /// </summary>
    private TimeSpan _previewTargetDuration;
    private TimeSpan _pausedElapsed = TimeSpan.Zero;
    private TimeSpan _previewElapsed = TimeSpan.Zero;
    /// <summary>
    /// Timeline position of the leftmost audible start; with an origin of 4 s and 2.5 s elapsed,
    /// PlayheadTime is 6.5 s.
    /// </summary>
    private double _previewOriginSeconds;

    /// <summary>
    /// Placeholder width used until the view reports its real width through
    /// SetAvailableTimelineWidth.
    /// </summary>
    private double _availableTimelineWidth = 900;
    private double _zoomMultiplier = 1;
    /// <summary>
    /// When set, PixelsPerSecond returns it unchanged; it is captured while a track is being moved,
    /// so a move that changes ProjectDuration does not rescale the timeline during the move.
    /// </summary>
    private double? _frozenPixelsPerSecond;

    [ObservableProperty]
    private bool _isRecording;

    [ObservableProperty]
    private string _recordingElapsedText = "00:00";

    [ObservableProperty]
    private bool _isRecordingMic;

    [ObservableProperty]
    private string _micRecordingElapsedText = "00:00";

    [ObservableProperty]
    private StudioTrackViewModel? _selectedTrack;

    [ObservableProperty]
    private string _outputName = string.Empty;

    [ObservableProperty]
    private ExportFormat _selectedExportFormat;

    [ObservableProperty]
    private ExportFormat _convertTargetFormat = ExportFormat.Mp3;

    [ObservableProperty]
    private bool _isConverting;

    [ObservableProperty]
    private double _masterVolumePercent = 100;

    [ObservableProperty]
    private bool _isPreviewPlaying;

    [ObservableProperty]
    private bool _isPreviewPaused;

    [ObservableProperty]
    private double _previewProgress;

    public ObservableCollection<StudioTrackViewModel> Tracks { get; } = new();

    public static IReadOnlyList<FormatPillOption> FormatPillOptions { get; } =
    [
        new("MP3", ExportFormat.Mp3),
        new("WAV", ExportFormat.Wav),
        new("OGG", ExportFormat.Ogg),
        new("FLAC", ExportFormat.Flac),
        new("M4A", ExportFormat.Aac),
        new("WMA", ExportFormat.Wma)
    ];

    /// <summary>
    /// Timers are created here but not started; the two recording timers refresh their label every
    /// 200 ms, the preview timer ticks every 80 ms.
    /// </summary>
    public StudioViewModel(Action<SoundClip> onSoundCreated, DeviceDiscoveryService deviceDiscovery)
    {
        _onSoundCreated = onSoundCreated;
        _deviceDiscovery = deviceDiscovery;

        _recordingTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _recordingTimer.Tick += (_, _) =>
            RecordingElapsedText = (DateTime.UtcNow - _recordingStartedAtUtc).ToString(@"mm\:ss");

        _micRecordingTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _micRecordingTimer.Tick += (_, _) =>
            MicRecordingElapsedText = (DateTime.UtcNow - _micRecordingStartedAtUtc).ToString(@"mm\:ss");

        _previewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
        _previewTimer.Tick += (_, _) => TickPreview();
    }

    /// <summary>
    /// Only affects a running preview; StartPreview reads MasterVolumePercent again when it builds
    /// the chain. Negative values become 0, and 150 becomes a linear gain of 1.5.
    /// </summary>
    partial void OnMasterVolumePercentChanged(double value)
    {
        if (_masterVolumeNode is not null)
            _masterVolumeNode.Volume = (float)(Math.Max(0, value) / 100.0);
    }

    /// <summary>
    /// These three properties are computed from SelectedTrack and have no change notification of
    /// their own.
    /// </summary>
    partial void OnSelectedTrackChanged(StudioTrackViewModel? value)
    {
        OnPropertyChanged(nameof(HasSelectedTrack));
        OnPropertyChanged(nameof(IsConvertTargetSameAsSource));
        OnPropertyChanged(nameof(CanConvert));
    }

    public bool HasSelectedTrack => SelectedTrack is not null;

    public bool HasTracks => Tracks.Count > 0;

    /// <summary>Extension du mixage selon le format choisi.</summary>
    public string OutputExtension => AudioExporter.GetExtension(SelectedExportFormat);

    partial void OnSelectedExportFormatChanged(ExportFormat value) => OnPropertyChanged(nameof(OutputExtension));

    [RelayCommand]
    private void SelectExportFormat(ExportFormat format) => SelectedExportFormat = format;

    /// <summary>Format de destination choisi pour la conversion — la piste sélectionnée se convertit
    /// dans ce format quel que soit son format d'origine.</summary>
    [RelayCommand]
    private void SelectConvertFormat(ExportFormat format) => ConvertTargetFormat = format;

    /// <summary>
    /// Compares the target extension without its dot against the track's current format label,
    /// ignoring case, so ".flac" matches a label of "FLAC".
    /// </summary>
    public bool IsConvertTargetSameAsSource =>
        SelectedTrack is not null &&
        string.Equals(
            AudioExporter.GetExtension(ConvertTargetFormat).TrimStart('.'),
            SelectedTrack.CurrentFormatLabel,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Conversion needs a loaded, unlocked selected track, no conversion already running, and a
    /// target format different from the current one.
    /// </summary>
    public bool CanConvert => SelectedTrack is { IsLoading: false, IsLocked: false } && !IsConverting && !IsConvertTargetSameAsSource;

    partial void OnConvertTargetFormatChanged(ExportFormat value)
    {
        OnPropertyChanged(nameof(IsConvertTargetSameAsSource));
        OnPropertyChanged(nameof(CanConvert));
    }

    partial void OnIsConvertingChanged(bool value) => OnPropertyChanged(nameof(CanConvert));

    [RelayCommand]
    private async Task ConvertSelectedTrack()
    {
        // The track is captured before any await, so changing the selection during conversion does
        // not redirect the result to another track.
        var track = SelectedTrack;
        if (!CanConvert || track is null) return;

        var format = ConvertTargetFormat;
        var extension = AudioExporter.GetExtension(format);
        var formatLabel = extension.TrimStart('.').ToUpperInvariant();
        // Full path form lets the later comparison catch a save target that names the same file
        // through a different spelling of the path.
        var originalPath = Path.GetFullPath(track.FilePath);

        var dialog = new SaveFileDialog
        {
            Title = "Enregistrer la piste convertie",
            Filter = $"Fichier {formatLabel} (*{extension})|*{extension}",
            FileName = Path.GetFileNameWithoutExtension(track.FilePath) + extension,
            InitialDirectory = Path.GetDirectoryName(originalPath)
        };
        if (dialog.ShowDialog() != true) return;
        // Export reads track.FilePath while writing newPath, so the source file cannot also be the
        // destination.
        if (string.Equals(Path.GetFullPath(dialog.FileName), originalPath, StringComparison.OrdinalIgnoreCase))
        {
            ShowError("Emplacement invalide", "Le fichier converti doit être enregistré sous un nom ou un emplacement différent du fichier d'origine.");
            return;
        }

        // Preview is stopped first so the files it opened are disposed before the track's file is
        // replaced.
        StopPreview();
        IsConverting = true;
        var newPath = dialog.FileName;
        try
        {
            // Export and peak analysis run on the thread pool; the converted file is reopened to
            // get its real duration and 400 waveform peaks.
            var (totalTime, peaks) = await Task.Run(() =>
            {
                AudioExporter.Export(track.FilePath, newPath, format);
                using var newFile = AudioFileFactory.Open(newPath);
                return (newFile.TotalTime, WaveformAnalyzer.ComputePeaks(newFile.Source, newFile.TotalTime, 400));
            });

            // After the await, the track switches to the new file, and the timeline is refreshed
            // because the converted duration can differ.
            track.ReplaceFile(newPath, totalTime, peaks);
            RaiseTimelineChanged();
            OnPropertyChanged(nameof(IsConvertTargetSameAsSource));
            OnPropertyChanged(nameof(CanConvert));
        }
        catch (Exception)
        {
            ShowError("Conversion impossible", "Oblezo n'a pas pu convertir cette piste dans le format demandé. Cet ordinateur ne dispose peut-être pas de l'encodeur nécessaire.");
        }
        finally
        {
            IsConverting = false;
        }
    }

    // ---- Durée / position (DAW) --------------------------------------------

    public bool HasActivePreview => IsPreviewPlaying || IsPreviewPaused;

    public string PreviewElapsedText
    {
        get
        {
            // The format widens at one hour: 75 s shows "1:15", 3725 s shows "1:02:05".
            var t = _previewElapsed;
            return t.ToString(t.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss");
        }
    }

    /// <summary>Position du playhead sur la timeline — l'origine de la lecture (début du mix audible)
    /// plus le temps écoulé.</summary>
    public TimeSpan PlayheadTime => TimeSpan.FromSeconds(_previewOriginSeconds) + _previewElapsed;

    /// <summary>Reçoit la largeur réellement disponible de la fenêtre depuis la vue (le VM n'a pas
    /// accès à l'API visuelle WPF). Recalcule PixelsPerSecond.</summary>
    public void SetAvailableTimelineWidth(double width)
    {
        // Non-positive widths and changes under one pixel are ignored, which avoids re-notifying
        // the timeline on every tiny layout pass.
        if (width <= 0 || Math.Abs(width - _availableTimelineWidth) < 1) return;
        _availableTimelineWidth = width;
        OnPropertyChanged(nameof(PixelsPerSecond));
        OnPropertyChanged(nameof(TimelineTicks));
        OnPropertyChanged(nameof(TimelineWidth));
    }

    [RelayCommand]
    private void ZoomIn() => SetZoomMultiplier(_zoomMultiplier * 1.4);

    [RelayCommand]
    private void ZoomOut() => SetZoomMultiplier(_zoomMultiplier / 1.4);

    [RelayCommand]
    private void ZoomToFit() => SetZoomMultiplier(1);

    private void SetZoomMultiplier(double value)
    {
        _zoomMultiplier = Math.Clamp(value, MinZoomMultiplier, MaxZoomMultiplier);
        OnPropertyChanged(nameof(PixelsPerSecond));
        OnPropertyChanged(nameof(TimelineTicks));
        OnPropertyChanged(nameof(TimelineWidth));
    }

    /// <summary>
    /// Fit-to-width scale: (width − margin) / duration × zoom, clamped to 1–1200. With a width of
    /// 900 (876 after the margin) and a 60 s project, that is 14.6 px/s at zoom 1 and 29.2 px/s at
    /// zoom 2; an empty project uses 40.
    /// </summary>
    public double PixelsPerSecond =>
        _frozenPixelsPerSecond is double frozen ? frozen
         : ProjectDuration.TotalSeconds > 0
            ? Math.Clamp(Math.Max(1, _availableTimelineWidth - TimelineEdgeMargin) / ProjectDuration.TotalSeconds * _zoomMultiplier, 1, 1200)
            : 40;

    /// <summary>Durée totale du projet = fin de la piste qui finit le plus tard, et non plus la somme
    /// — les pistes peuvent maintenant se superposer.</summary>
    public TimeSpan ProjectDuration => Tracks.Count == 0 ? TimeSpan.Zero : Tracks.Max(t => t.StartOffset + t.Duration);

    /// <summary>Durée totale du mix réellement exporté — étendue des pistes audibles (ni mutées,
    /// ni écartées par une piste en solo), désormais POSITIONNÉES par leur offset : durée =
    /// (fin du mix) − (début du mix), pas une simple somme des durées utiles.</summary>
    public string MixDurationText
    {
        get
        {
            var tracks = GetAudibleTracks();
            // Span from the earliest audible start to the latest audible end: tracks audible from
            // 2–10 s and 5–20 s give 18 s, shown as "0:18".
            var total = tracks.Count == 0
                ? TimeSpan.Zero
                : TimeSpan.FromSeconds(tracks.Max(t => t.AudibleEndSeconds) - tracks.Min(t => t.AudibleStartSeconds));
            return total.ToString(total.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss");
        }
    }

    /// <summary>
    /// At least 200 px wide; otherwise duration × scale, which at zoom 1 is roughly the available
    /// width minus the margin.
    /// </summary>
    public double TimelineWidth => Math.Max(200, ProjectDuration.TotalSeconds * PixelsPerSecond);

    public IReadOnlyList<TimelineTick> TimelineTicks
    {
        get
        {
            var duration = ProjectDuration;
            if (duration <= TimeSpan.Zero) return Array.Empty<TimelineTick>();

            // Tick spacing follows the scale; at 14.6 px/s a tick is drawn every 30 s, and below
            // 10 px/s every minute.
            var secondsPerTick = PixelsPerSecond switch
            {
                <= 10 => 60,
                <= 25 => 30,
                <= 60 => 10,
                <= 150 => 5,
                _ => 1
            };

            var ticks = new List<TimelineTick>();
            // The 0.001 s tolerance keeps a tick that falls exactly on the project end despite
            // floating-point accumulation.
            for (double s = 0; s <= duration.TotalSeconds + 0.001; s += secondsPerTick)
            {
                var t = TimeSpan.FromSeconds(s);
                ticks.Add(new TimelineTick(
                    Label: t.ToString(t.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss"),
                    X: s * PixelsPerSecond));
            }

            return ticks;
        }
    }

    // ---- Enregistrement / ouverture ----------------------------------------

    public string? MicrophoneDeviceId { get; set; }
    public string? SystemCaptureDeviceId { get; set; }

    /// <summary>
    /// Errors are shown as a modal danger dialog owned by the application's main window.
    /// </summary>
    private static void ShowError(string title, string message) =>
        Views.InfoDialogWindow.Show(System.Windows.Application.Current.MainWindow, title, message, Views.DialogKind.Danger);

    private void RaiseTimelineChanged()
    {
        // UN seul endroit qui sait que "changer une piste impacte la timeline" — les événements
        // de la classe (Add/Remove) et ceux d'une piste individuelle (offset/durée changés)
        // convergent tous ici, plutôt que chaque mutation ad hoc répète sa propre liste
        // d'OnPropertyChanged.
        OnPropertyChanged(nameof(HasTracks));
        OnPropertyChanged(nameof(ProjectDuration));
        OnPropertyChanged(nameof(MixDurationText));
        // PixelsPerSecond depends on ProjectDuration unless it is frozen, so it has to be
        // re-notified alongside it.
        OnPropertyChanged(nameof(PixelsPerSecond));
        OnPropertyChanged(nameof(TimelineWidth));
        OnPropertyChanged(nameof(TimelineTicks));
    }

    [RelayCommand]
    private void ToggleRecording()
    {
        // Stop runs before OutputPath is read, and a track is added only when the recorder reports
        // a file.
        if (IsRecording)
        {
            _recorder.Stop();
            _recordingTimer.Stop();
            IsRecording = false;

            if (_recorder.OutputPath is not null)
                AddTrack(_recorder.OutputPath, $"Enregistrement {DateTime.Now:dd-MM HH:mm}");
        }
        else
        {
            // A fresh GUID per recording keeps consecutive captures from overwriting each other;
            // the temp file then stays on disk as the new track's source.
            var outPath = Path.Combine(Path.GetTempPath(), $"oblezo_rec_{Guid.NewGuid()}.wav");
            try
            {
                // If Start throws, the method returns before the timer or IsRecording change, so
                // the UI stays in its idle state.
                _recorder.Start(outPath, _deviceDiscovery.TryGetDevice(SystemCaptureDeviceId));
            }
            catch (Exception)
            {
                ShowError("Enregistrement impossible", "Oblezo n'a pas pu démarrer l'enregistrement de l'audio système. Vérifie qu'un périphérique de sortie est bien disponible.");
                return;
            }

            _recordingStartedAtUtc = DateTime.UtcNow;
            RecordingElapsedText = "00:00";
            _recordingTimer.Start();
            IsRecording = true;
        }
    }

    /// <summary>Enregistre le micro du studio dans une NOUVELLE piste — le
    /// même schéma que <see cref="ToggleRecording"/> (audio système) : chaque enregistrement devient sa
    /// propre piste, empilable dans le mix/la timeline plutôt que remplacé.</summary>
    [RelayCommand]
    private void ToggleMicRecording()
    {
        // Same stop/start sequence as system recording, using the microphone recorder, its own
        // timer and its own temp-file prefix.
        if (IsRecordingMic)
        {
            _micRecorder.Stop();
            _micRecordingTimer.Stop();
            IsRecordingMic = false;

            if (_micRecorder.OutputPath is not null)
                AddTrack(_micRecorder.OutputPath, $"Micro {DateTime.Now:dd-MM HH:mm}");
        }
        else
        {
            var outPath = Path.Combine(Path.GetTempPath(), $"oblezo_mic_{Guid.NewGuid()}.wav");
            try
            {
                _micRecorder.Start(outPath, _deviceDiscovery.TryGetDevice(MicrophoneDeviceId));
            }
            catch (Exception)
            {
                ShowError("Enregistrement impossible", "Oblezo n'a pas pu démarrer l'enregistrement du micro. Vérifie qu'un microphone est bien branché et autorisé dans les réglages de confidentialité de Windows.");
                return;
            }

            _micRecordingStartedAtUtc = DateTime.UtcNow;
            MicRecordingElapsedText = "00:00";
            _micRecordingTimer.Start();
            IsRecordingMic = true;
        }
    }

    [RelayCommand]
    private void OpenFile()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Audio et vidéo (*.mp3;*.wav;*.ogg;*.flac;*.m4a;*.mp4;*.mov;*.avi;*.mkv;*.wmv;*.webm)|*.mp3;*.wav;*.ogg;*.flac;*.m4a;*.mp4;*.mov;*.avi;*.mkv;*.wmv;*.webm|Tous les fichiers|*.*",
            Title = "Ajouter une piste au Studio"
        };

        // ShowDialog returns a nullable bool; only an explicit true adds a track.
        if (dialog.ShowDialog() == true)
            AddTrack(dialog.FileName, Path.GetFileNameWithoutExtension(dialog.FileName));
    }

    /// <summary>Ajoute un son existant de la liste comme piste de mixage — même mécanisme que
    /// l'enregistrement ou l'ouverture d'un fichier, sans rien recalculer/redéfinir.</summary>
    public void LoadExistingClip(string filePath, string suggestedName) => AddTrack(filePath, suggestedName);

    /// <summary>
    /// Same extension list as the OpenFile filter, exposed for callers that accept files from
    /// outside the dialog.
    /// </summary>
    public static readonly string[] SupportedTrackExtensions =
        [".mp3", ".wav", ".ogg", ".flac", ".m4a", ".mp4", ".mov", ".avi", ".mkv", ".wmv", ".webm"];

    /// <summary>Fichiers venant de l'extérieur — convertis en vraies pistes par le même point
    /// d'entrée que les autres (<see cref="AddTrack"/>).</summary>
    public void AddTracksFromFiles(IEnumerable<string> filePaths)
    {
        // No extension filtering happens here; unreadable files are removed later by
        // LoadTrackAsync.
        foreach (var path in filePaths)
            AddTrack(path, Path.GetFileNameWithoutExtension(path));
    }

    /// <summary>
    /// Single entry point for new tracks. The preview is stopped because its mixer only contains
    /// the tracks that existed when it started; Tracks.Count is passed as the new track's index.
    /// </summary>
    private void AddTrack(string path, string suggestedName)
    {
        StopPreview();

        var track = new StudioTrackViewModel(path, suggestedName, Tracks.Count);
        // Subscribed before the track is added, so property changes raised during loading already
        // reach the timeline.
        track.PropertyChanged += OnTrackPropertyChanged;
        Tracks.Add(track);
        SelectedTrack = track;

        // The first track added to an empty name supplies the default output name; later tracks
        // never overwrite it.
        if (string.IsNullOrWhiteSpace(OutputName))
            OutputName = suggestedName;

        RaiseTimelineChanged();
        // Loading is not awaited, so the UI shows the track right away while it loads.
        _ = LoadTrackAsync(track);
    }

    private void OnTrackPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(StudioTrackViewModel.StartOffsetSeconds):
                // Une lecture en cours est arrêtée après une modification de position.
                if (HasActivePreview) StopPreview();
                RaiseTimelineChanged();
                break;
            case nameof(StudioTrackViewModel.Duration):
                RaiseTimelineChanged();
                break;
            case nameof(StudioTrackViewModel.IsBeingMoved):
                // Cleared first so PixelsPerSecond is computed fresh, then captured again only
                // when a move starts; when the move ends it stays null and the scale refits to the
                // new duration.
                _frozenPixelsPerSecond = null;
                if (sender is StudioTrackViewModel moved && moved.IsBeingMoved)
                    _frozenPixelsPerSecond = PixelsPerSecond;
                RaiseTimelineChanged();
                break;
            // These affect which tracks are audible, not the timeline geometry, so only the mix
            // duration is re-notified.
            case nameof(StudioTrackViewModel.AudibleStartSeconds):
            case nameof(StudioTrackViewModel.AudibleEndSeconds):
            case nameof(StudioTrackViewModel.IsMuted):
            case nameof(StudioTrackViewModel.IsSolo):
                OnPropertyChanged(nameof(MixDurationText));
                break;
        }
    }

    private async Task LoadTrackAsync(StudioTrackViewModel track)
    {
        var loaded = await track.LoadAsync();
        if (!loaded)
        {
            // A track that fails to load is removed and the selection falls back to the first
            // remaining track, if there is one.
            Tracks.Remove(track);
            if (SelectedTrack == track)
                SelectedTrack = Tracks.FirstOrDefault();
            ShowError("Fichier illisible", $"« {track.Name} » n'a pas pu être ouvert. Le fichier est peut-être corrompu ou dans un format non pris en charge.");
        }
        // Raised in both cases, because a successful load changes the track's duration.
        RaiseTimelineChanged();
    }

    [RelayCommand]
    private void SelectTrack(StudioTrackViewModel track) => SelectedTrack = track;

    [RelayCommand]
    private void RemoveTrack(StudioTrackViewModel track)
    {
        StopPreview();
        // Unsubscribed before removal so the removed track can no longer trigger timeline updates.
        track.PropertyChanged -= OnTrackPropertyChanged;
        Tracks.Remove(track);
        if (SelectedTrack == track)
            SelectedTrack = Tracks.FirstOrDefault();
        RaiseTimelineChanged();
    }

    // ---- Lecture simultanée des pistes ---------------------------------------

    [RelayCommand]
    private void TogglePreview()
    {
        // Three-state toggle: playing pauses, paused resumes, and stopped starts a new preview
        // from the origin.
        if (IsPreviewPlaying)
            PausePreview();
        else if (IsPreviewPaused)
            ResumePreview();
        else
            StartPreview();
    }

    [RelayCommand]
    private void RestartPreview()
    {
        StopPreview();
        StartPreview();
    }

    private void StartPreview()
    {
        // With nothing audible no preview starts and every flag stays as it was.
        var audible = GetAudibleTracks();
        if (audible.Count == 0) return;

        // ReadFully keeps the mixer returning full buffers (silence) after its inputs run out, so
        // the end of playback is decided by TickPreview against the target duration.
        var mixer = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(44100, 2)) { ReadFully = true };
        var maxEnd = TimeSpan.Zero;

        // L'origine de la lecture = le début réel du mix à rejouer : la piste la plus à
        // gauche, pas forcément le début (0) de la timeline.
        _previewOriginSeconds = audible.Min(t => t.AudibleStartSeconds);

        foreach (var track in audible)
        {
            // Each track opens its own playback chain; the file is kept for disposal and the
            // volume node for live gain changes.
            var (file, source, volumeNode) = track.OpenForPlayback();
            _previewSources.Add((file, source));
            _liveVolumeNodes[track] = volumeNode;
            track.PropertyChanged += OnPlayingTrackPropertyChanged;

            // Conversion is applied only when the source's sample rate or channel count differs
            // from the mixer's 44.1 kHz stereo.
            var sameLayout = source.WaveFormat.SampleRate == mixer.WaveFormat.SampleRate
                          && source.WaveFormat.Channels == mixer.WaveFormat.Channels;
            var normalized = sameLayout ? source : ToStereo44100(source);

            // Delay relative to the origin: with an origin of 2 s, a track starting at 5 s gets 3
            // s of leading silence, while a track at the origin gets no delay wrapper.
            var positionOffset = TimeSpan.FromSeconds(track.AudibleStartSeconds - _previewOriginSeconds);
            var positioned = positionOffset > TimeSpan.Zero
                ? new DelayedSampleProvider(normalized, positionOffset)
                : normalized;

            // The meter wraps the delayed source, so it reads silence until the track's position
            // is reached.
            var meter = new PeakMeterSampleProvider(positioned);
            _activeMeters[track] = meter;
            mixer.AddMixerInput(meter);

            // End in preview time, for example a 3 s delay plus 7 s of trimmed audio gives 10 s.
            var trackEnd = positionOffset + track.TrimmedDuration;
            if (trackEnd > maxEnd) maxEnd = trackEnd;
        }

        _previewTargetDuration = maxEnd;
        _pausedElapsed = TimeSpan.Zero;
        _previewElapsed = TimeSpan.Zero;
        OnPropertyChanged(nameof(PlayheadTime));
        _previewStartedAtUtc = DateTime.UtcNow;

        // Master chain: mixer → master volume → master meter → wave provider → WASAPI output.
        _masterVolumeNode = new VolumeSampleProvider(mixer)
        {
            Volume = (float)(Math.Max(0, MasterVolumePercent) / 100.0)
        };
        var masterMeter = new PeakMeterSampleProvider(_masterVolumeNode);
        _masterMeter = masterMeter;

        // Shared-mode output with 100 ms latency.
        _previewOutput = new WasapiOut(AudioClientShareMode.Shared, 100);
        _previewOutput.PlaybackStopped += (sender, _) =>
        {
            // StopPreview nulls the field before the stopped event can be handled, so stopping by
            // hand does not call it a second time.
            if (ReferenceEquals(sender, _previewOutput))
                StopPreview();
        };
        _previewOutput.Init(masterMeter.ToWaveProvider());
        _previewOutput.Play();

        IsPreviewPlaying = true;
        IsPreviewPaused = false;
        OnPropertyChanged(nameof(HasActivePreview));
        _previewTimer.Start();
    }

    private void OnPlayingTrackPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not StudioTrackViewModel track) return;
        // Only volume and gain changes are applied live; every other edit waits for the next
        // preview.
        if (e.PropertyName is not (nameof(StudioTrackViewModel.VolumePercent) or nameof(StudioTrackViewModel.GainDb)))
            return;

        if (_liveVolumeNodes.TryGetValue(track, out var node))
            node.Volume = track.LinearGain;
    }

    private void PausePreview()
    {
        // Adds the segment played since the last start or resume to the accumulated time.
        _pausedElapsed += DateTime.UtcNow - _previewStartedAtUtc;
        _previewOutput?.Pause();
        _previewTimer.Stop();
        IsPreviewPlaying = false;
        IsPreviewPaused = true;
        OnPropertyChanged(nameof(HasActivePreview));
    }

    private void ResumePreview()
    {
        // Only the segment start is reset; the time played before the pause stays in
        // _pausedElapsed.
        _previewStartedAtUtc = DateTime.UtcNow;
        _previewOutput?.Play();
        _previewTimer.Start();
        IsPreviewPlaying = true;
        IsPreviewPaused = false;
        OnPropertyChanged(nameof(HasActivePreview));
    }

    /// <summary>WASAPI partagé exige un format stéréo déclaré avant Init — on aligne toute source
    /// (mono ou multicanal d'origine vidéo) sur 44,1 kHz / 2 canaux pour le mixer de prévisualisation.</summary>
    private static ISampleProvider ToStereo44100(ISampleProvider source)
    {
        ISampleProvider result = source;

        // Mono input is duplicated to both channels; channels are fixed before resampling, so the
        // resampler always receives one or two channels.
        if (result.WaveFormat.Channels == 1)
            result = new MonoToStereoSampleProvider(result);
        else if (result.WaveFormat.Channels > 2)
        {
            // Wider sources keep their front pair.
            result = new MultiplexingSampleProvider([result], 2);
        }

        if (result.WaveFormat.SampleRate != 44100)
            result = new WdlResamplingSampleProvider(result, 44100);

        return result;
    }

    private List<StudioTrackViewModel> GetAudibleTracks()
    {
        // Tracks still loading or with no trimmed duration are skipped. If any loaded track is
        // soloed, only soloed, unmuted tracks remain: with A solo, B plain and C solo but muted,
        // only A plays.
        var loaded = Tracks.Where(t => !t.IsLoading && t.TrimmedDuration > TimeSpan.Zero).ToList();
        var anySolo = loaded.Any(t => t.IsSolo);
        return loaded.Where(t => !t.IsMuted && (!anySolo || t.IsSolo)).ToList();
    }

    /// <summary>Le niveau (PeakLevel) des pistes et la barre de progression sont des propriétés
    /// indépendantes, pas de simples échos d'un seul getter — mises à jour ici (Tick), avec un
    /// simple lissage exponentiel côté VueMètres (la valeur en direct reste rapide ; le lissage
    /// ralentit la descente seulement). Piloté par le timer de playhead du VM, pas par le rendu.</summary>
    private void TickPreview()
    {
        var elapsed = _pausedElapsed + (DateTime.UtcNow - _previewStartedAtUtc);

        _previewElapsed = elapsed;
        // Ratio of elapsed to target time, for example 5 s of 10 s gives 0.5; it can pass 1 on the
        // final tick just before the stop.
        PreviewProgress = _previewTargetDuration.TotalSeconds > 0
            ? elapsed.TotalSeconds / _previewTargetDuration.TotalSeconds
            : 0;
        OnPropertyChanged(nameof(PreviewElapsedText));
        OnPropertyChanged(nameof(PlayheadTime));

        foreach (var (track, meter) in _activeMeters)
        {
            var live = meter.ReadAndResetPeak();
            // A reading drops to at most 0.6 of its previous value per 80 ms tick unless the live
            // peak is higher: from 1.0 in silence it goes 0.6, 0.36, 0.216.
            track.PeakLevel = Math.Max(live, track.PeakLevel * 0.6);
        }

        if (_masterMeter is not null)
        {
            var live = _masterMeter.ReadAndResetPeak();
            MasterPeakLevel = Math.Max(live, MasterPeakLevel * 0.6);
        }

        // Clock-based end, since the mixer itself never signals that it has finished.
        if (elapsed >= _previewTargetDuration)
            StopPreview();
    }

    [RelayCommand]
    private void StopPreview()
    {
        // Also called when nothing is playing; null-conditional calls and empty collections then
        // leave only the flags to reset. The timer stops first so no tick reads meters while they
        // are being cleared, and the output is disposed before the files it reads from.
        _previewTimer.Stop();
        _previewOutput?.Stop();
        _previewOutput?.Dispose();
        _previewOutput = null;

        foreach (var (file, _) in _previewSources)
            file.Dispose();
        _previewSources.Clear();

        // Levels are zeroed so the track meters do not freeze at their last value.
        foreach (var track in _activeMeters.Keys)
            track.PeakLevel = 0;
        _activeMeters.Clear();
        // Detaches the live-gain handler from every track that was playing.
        foreach (var track in _liveVolumeNodes.Keys)
            track.PropertyChanged -= OnPlayingTrackPropertyChanged;
        _liveVolumeNodes.Clear();
        _masterMeter = null;
        _masterVolumeNode = null;
        MasterPeakLevel = 0;

        IsPreviewPlaying = false;
        IsPreviewPaused = false;
        PreviewProgress = 0;
        _pausedElapsed = TimeSpan.Zero;
        _previewElapsed = TimeSpan.Zero;
        OnPropertyChanged(nameof(HasActivePreview));
        OnPropertyChanged(nameof(PreviewElapsedText));
    }

    // ---- Mixage direct (sans passer par le lecteur / le rendu d'effets) ------

    [ObservableProperty]
    private bool _isCreatingSound;

    /// <summary>Mixe les pistes audibles et crée le son immédiatement, sans passer par le
    /// lecteur ; une copie est enregistrée en plus là où l'utilisateur l'a demandé.</summary>
    [RelayCommand]
    private async Task CreateSound()
    {
        // Needs at least one track and a non-blank output name; with nothing audible after the
        // preview stops, it also returns without creating anything.
        if (Tracks.Count == 0 || string.IsNullOrWhiteSpace(OutputName)) return;
        StopPreview();

        var audible = GetAudibleTracks();
        if (audible.Count == 0) return;

        var outputName = OutputName.Trim();
        var format = SelectedExportFormat;
        var extension = AudioExporter.GetExtension(format);

        var userFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
        var saveDialog = new SaveFileDialog
        {
            Title = "Enregistrer le mixage",
            Filter = $"Fichier {format} (*{extension})|*{extension}",
            FileName = outputName + extension,
            InitialDirectory = userFolder
        };
        // Cancelling the save dialog still creates the sound; it only means no extra copy is
        // written.
        var userCopyPath = saveDialog.ShowDialog() == true ? saveDialog.FileName : null;

        IsCreatingSound = true;
        try
        {
            var soundsFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Oblezo", "Sounds");
            Directory.CreateDirectory(soundsFolder);
            // The stored clip gets a GUID file name, so mixes with the same output name never
            // collide.
            var destPath = Path.Combine(soundsFolder, $"{Guid.NewGuid()}{extension}");

            // Le mixage est d'abord écrit en WAV, puis exporté dans le format choisi si ce n'est
            // pas déjà du WAV (le mixage intermédiaire, lui, n'a pas à être conservé).
            var tempWavPath = format == ExportFormat.Wav ? destPath : Path.Combine(Path.GetTempPath(), $"oblezo_mix_{Guid.NewGuid()}.wav");

            // Specs and master volume are read on the UI thread before Task.Run, so the background
            // mix does not touch view-model state.
            var specs = BuildMixSpecs();
            var masterVolume = MasterVolumePercent;

            SoundClip newClip;
            try
            {
                newClip = await Task.Run(() =>
                {
                    StudioMixer.Mixdown(specs, tempWavPath, masterVolume);
                    AudioExporter.Export(tempWavPath, destPath, format);
                    if (tempWavPath != destPath)
                        File.Delete(tempWavPath);

                    if (userCopyPath is not null)
                        File.Copy(destPath, userCopyPath, overwrite: true);

                    using var file = AudioFileFactory.Open(destPath);
                    return new SoundClip
                    {
                        Name = outputName,
                        FilePath = destPath,
                        Category = "Studio",
                        Duration = file.TotalTime,
                        WaveformPeaks = WaveformAnalyzer.ComputePeaks(file.Source, file.TotalTime, 200)
                    };
                });
            }
            catch (Exception)
            {
                // Partial files are removed on failure; only IOException from the deletes is
                // ignored.
                try { File.Delete(tempWavPath); } catch (IOException) { }
                try { File.Delete(destPath); } catch (IOException) { }
                ShowError("Création impossible", "Oblezo n'a pas pu créer ce son. Cet ordinateur ne dispose peut-être pas de l'encodeur nécessaire pour le format choisi — essaie WAV.");
                return;
            }

            // Back on the calling context after the await, the clip is handed over and the studio
            // is cleared for the next mix.
            _onSoundCreated(newClip);
            Reset();
        }
        finally
        {
            IsCreatingSound = false;
        }
    }

    internal List<MixTrackSpec> BuildMixSpecs()
    {
        var audible = GetAudibleTracks();
        // Offsets are measured from the earliest audible start, the same origin the preview uses,
        // so the mix begins at the first audible sound: with an origin of 2 s, a track at 5 s is
        // placed at 3 s.
        var origin = audible.Count == 0 ? 0 : audible.Min(t => t.AudibleStartSeconds);
        return audible.Select(t => new MixTrackSpec(
            t.FilePath,
            t.TrimStartPercent,
            t.TrimEndPercent,
            t.VolumePercent,
            t.FadeInSeconds,
            t.FadeOutSeconds, t.GainDb,
            t.ReverbMix,
            t.DenoiseMix,
            t.AudibleStartSeconds - origin)).ToList();
    }

    [RelayCommand]
    private void Reset()
    {
        // The preview is stopped and every track unsubscribed before the collection is cleared, so
        // no leftover handlers stay attached.
        StopPreview();
        foreach (var track in Tracks)
            track.PropertyChanged -= OnTrackPropertyChanged;
        Tracks.Clear();
        SelectedTrack = null;
        OutputName = string.Empty;
        RaiseTimelineChanged();
    }

    public void Dispose()
    {
        // Recorders are disposed and the preview chain is torn down; the timers are stopped so no
        // tick runs after disposal.
        _recorder.Dispose();
        _micRecorder.Dispose();
        StopPreview();
        _recordingTimer.Stop();
        _micRecordingTimer.Stop();
        _previewTimer.Stop();
    }
}
