/*
 * Wraps a SoundClip for binding. Each observable property starts from the model's value, and its
 * change hook writes any new value back into that same model object. Only the favorite toggle and
 * the save command call the persist callback. Volume changes go to the live-volume callback with
 * the clip's Id instead. RefreshFromModel pulls values back into the properties after the model is
 * changed elsewhere.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Oblezo.Core.Models;

namespace Oblezo.App.ViewModels;

public sealed partial class SoundClipViewModel(
    SoundClip model,
    Action<SoundClip> persist,
    Action<Guid, double> onLiveVolumeChanged) : ObservableObject
{
    private readonly Action<SoundClip> _persist = persist;
    private readonly Action<Guid, double> _onLiveVolumeChanged = onLiveVolumeChanged;

    [ObservableProperty]
    private string _name = model.Name;

    [ObservableProperty]
    private bool _isPlaying;

    [ObservableProperty]
    private double _progress;

    [ObservableProperty]
    private bool _isFavorite = model.IsFavorite;

    /// <summary>
    /// Holds the model's 0–1 volume as a percentage, so 0.35 shows as 35.
    /// </summary>
    [ObservableProperty]
    private double _volumePercent = model.Volume * 100d;

    [ObservableProperty]
    private PlaybackMode _playbackMode = model.PlaybackMode;

    [ObservableProperty]
    private StopBehavior _stopBehavior = model.StopBehavior;

    [ObservableProperty]
    private SoundRoute _route = model.Route;

    public const string NoHotkeyText = "Aucun raccourci";

    [ObservableProperty]
    private string _hotkeyText = model.Hotkey?.DisplayText ?? NoHotkeyText;

    [ObservableProperty]
    private string _category = model.Category;

    [ObservableProperty]
    private string _tagsText = string.Join(", ", model.Tags);

    [ObservableProperty]
    private string _errorText = string.Empty;

    public SoundClip Model { get; } = model;

    public Guid Id => Model.Id;

    /// <summary>
    /// Switches format at one hour: 75 minutes shows "1:15:00", while 95 seconds shows "1:35".
    /// </summary>
    public string DurationText => Model.Duration.TotalHours >= 1
        ? Model.Duration.ToString(@"h\:mm\:ss")
        : Model.Duration.ToString(@"m\:ss");

    public float[] WaveformPeaks => Model.WaveformPeaks;

    public bool HasHotkey => Model.Hotkey is not null;

    public void ShowSavedHotkey()
    {
        HotkeyText = Model.Hotkey?.DisplayText ?? NoHotkeyText;
        // HasHotkey is computed from the model, so it needs an explicit change notification
        // whenever the hotkey text is refreshed.
        OnPropertyChanged(nameof(HasHotkey));
    }

    [RelayCommand]
    private void SaveChanges() => _persist(Model);

    [RelayCommand]
    private void ToggleFavorite() => IsFavorite = !IsFavorite;

    /// <summary>
    /// Each assignment runs its change hook, which writes the same value back to the model, and a
    /// changed volume also reaches the live-volume callback. Route, category, tags and favorite are
    /// not re-read.
    /// </summary>
    public void RefreshFromModel()
    {
        Name = Model.Name;
        PlaybackMode = Model.PlaybackMode;
        StopBehavior = Model.StopBehavior;
        VolumePercent = Model.Volume * 100d;
        ShowSavedHotkey();
    }

    partial void OnNameChanged(string value) => Model.Name = value;

    partial void OnIsFavoriteChanged(bool value)
    {
        Model.IsFavorite = value;
        _persist(Model);
    }

    partial void OnVolumePercentChanged(double value)
    {
        // Clamps to 0–1, so 150 percent stores 1.0 while the bound property keeps 150.
        Model.Volume = Math.Clamp(value / 100d, 0d, 1d);
        _onLiveVolumeChanged(Id, Model.Volume);
    }

    partial void OnPlaybackModeChanged(PlaybackMode value) => Model.PlaybackMode = value;

    partial void OnStopBehaviorChanged(StopBehavior value) => Model.StopBehavior = value;

    partial void OnRouteChanged(SoundRoute value) => Model.Route = value;

    partial void OnCategoryChanged(string value) => Model.Category = value;

    /// <summary>
    /// "a, , b " yields ["a", "b"] because pieces that are empty after trimming are dropped.
    /// </summary>
    partial void OnTagsTextChanged(string value) => Model.Tags = value.Split(
        ',',
        StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
}
