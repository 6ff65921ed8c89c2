/*
 * Keeps the working voice-console settings, both equaliser bands and compressor, behind bindable
 * properties. Every edit funnels into OnSomethingChanged, which clears the active preset unless a
 * preset is being applied. It then bumps EqRevision, pushes the premium-gated settings to the
 * engine and restarts a 400 ms save timer. ApplyPreset writes a whole preset while _applyingPreset
 * is raised, so the preset's name survives. Tick polls the engine's live voice chain for smoothed
 * meter and spectrum values.
 */
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Oblezo.Audio;
using Oblezo.App.Services;
using Oblezo.Core.Models;
using Oblezo.Persistence;

namespace Oblezo.App.ViewModels;

/// <summary>
/// The voice console: a premium channel strip (EQ + compressor) with quick presets and live meters.
/// </summary>
public sealed partial class ConsoleViewModel : ObservableObject
{
    // The flat, no-processing preset. When anything is tweaked, the active preset collapses to the
    // unnamed hand-tuned state.
    public const string NeutralPreset = "Neutre";
    private const string HandMadePreset = "";

    private readonly AudioEngine _engine;
    private readonly LibraryRepository _repository;
    private readonly DispatcherTimer _saveTimer;
    /// <summary>
    /// Working settings behind every bound property; edits land here first, reaching the engine
    /// through Push and disk through Save.
    /// </summary>
    private readonly ConsoleSettings _settings;

    [ObservableProperty]
    private EqBandViewModel _selectedBand;

    /// <summary>Bumps whenever the curve moves, so the canvas redraws the response line.</summary>
    [ObservableProperty]
    private int _eqRevision;

    /// <summary>
    /// Raised only inside ApplyPreset so OnSomethingChanged keeps the preset name instead of
    /// collapsing it.
    /// </summary>
    private bool _applyingPreset;

    [ObservableProperty]
    private double _gainReductionDb;

    [ObservableProperty]
    private double _inputLevel;

    [ObservableProperty]
    private double _outputLevel;

    [ObservableProperty]
    private float[]? _spectrum;

    [ObservableProperty]
    private bool _isVoiceLive;

    public DeviceSettingsViewModel Device { get; }
    public IReadOnlyList<EqBandViewModel> Bands { get; }
    public IReadOnlyList<ChipViewModel> PresetChips { get; }

    /// <summary>
    /// Silences OnSomethingChanged until the constructor has built the bands; cleared just before
    /// the first Push.
    /// </summary>
    private bool _loading = true;

    /// <summary>
    /// The console preset that's active ("" when hand-tuned) — persisted across restarts.
    /// </summary>
    [ObservableProperty]
    private string _activePreset = NeutralPreset;

    public ConsoleViewModel(AudioEngine engine, LibraryRepository repository, DeviceSettingsViewModel device)
    {
        _engine = engine;
        _repository = repository;
        Device = device;

        var settings = repository.LoadSettings();
        _settings = settings.VoiceConsole.Copy();
        if (_settings.Bands.Count != ConsoleSettings.DefaultBands().Count)
        {
            // The band layout changed: fall back to the default bands.
            _settings.Bands = ConsoleSettings.DefaultBands();
        }

        Bands = _settings.Bands.Select((band, i) =>
        {
            // Colours cycle by index modulo the eight entries, so a ninth band (i = 8) would reuse
            // the first colour.
            var vm = new EqBandViewModel(band, BandColors[i % BandColors.Length]);
            vm.Changed += OnSomethingChanged;
            return vm;
        }).ToList();

        // Starts with the fourth band selected, which needs at least four bands.
        _selectedBand = Bands[3];
        PresetChips = Presets.Select(p => new ChipViewModel(p.Name, p)).ToList();
        // Restores the stored preset name; if it matches no chip label, RefreshPresetChips leaves
        // every chip unselected.
        ActivePreset = settings.ConsolePreset;
        RefreshPresetChips();

        // Debounce: SaveSoon restarts this timer on every change, so a burst of slider moves ends
        // in one save 400 ms after the last one.
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _saveTimer.Tick += (_, _) =>
        {
            // Stopping first makes each Start fire the save only once.
            _saveTimer.Stop();
            Save();
        };

        _loading = false;
        // Sends the loaded settings to the engine once loading is done.
        Push();

        // EffectiveSettings depends on the premium flag, so a licence change re-pushes without
        // touching the saved settings.
        LicenseManager.Current.PremiumChanged += (_, _) => Push();
    }

    /// <summary>
    /// IsEnabled pushes and saves directly, skipping OnSomethingChanged, so toggling the console
    /// keeps the active preset and doesn't bump EqRevision; EqEnabled goes through
    /// OnSomethingChanged and does clear it.
    /// </summary>
    public bool IsEnabled { get => _settings.Enabled; set { if (_settings.Enabled != value) { _settings.Enabled = value; OnPropertyChanged(); Push(); SaveSoon(); } } }
    public bool EqEnabled { get => _settings.EqEnabled; set { if (_settings.EqEnabled != value) { _settings.EqEnabled = value; OnPropertyChanged(); OnSomethingChanged(); } } }

    [RelayCommand]
    private void ResetEq()
    {
        // Defaults are matched by index; the constructor guarantees Bands has the same count as
        // DefaultBands.
        var defaults = ConsoleSettings.DefaultBands();
        for (var i = 0; i < Bands.Count; i++)
        {
            CopyBand(defaults[i], Bands[i]);
        }

        // One change notification after all bands are reset, rather than one per band.
        OnSomethingChanged();
    }

    private static void CopyBand(EqBandSettings from, EqBandViewModel to)
    {
        // Writes straight into the band settings, then Refresh lets the band view model update its
        // own bindings.
        to.Settings.Enabled = from.Enabled;
        to.Settings.Hz = from.Hz;
        to.Settings.GainDb = from.GainDb;
        to.Settings.Q = from.Q;
        to.Refresh();
    }

    // ---- Compressor -----------------------------------------------------------
    private CompressorSettings Comp => _settings.Compressor;

    public bool CompEnabled { get => Comp.Enabled; set => SetComp(() => Comp.Enabled = value); }
    public double InputDb { get => Comp.InputDb; set => SetComp(() => Comp.InputDb = value); }
    public double ThresholdDb { get => Comp.ThresholdDb; set => SetComp(() => Comp.ThresholdDb = value); }
    public double Ratio { get => Comp.Ratio; set => SetComp(() => Comp.Ratio = value); }
    public double AttackMs { get => Comp.AttackMs; set => SetComp(() => Comp.AttackMs = value); }
    public double ReleaseMs { get => Comp.ReleaseMs; set => SetComp(() => Comp.ReleaseMs = value); }
    public double MakeupDb { get => Comp.MakeupDb; set => SetComp(() => Comp.MakeupDb = value); }
    public bool AutoGain { get => Comp.AutoGain; set => SetComp(() => Comp.AutoGain = value); }
    public double Mix { get => Comp.Mix; set => SetComp(() => Comp.Mix = value); }
    public bool Limiter { get => Comp.Limiter; set => SetComp(() => Comp.Limiter = value); }
    public double LimiterDb { get => Comp.LimiterDb; set => SetComp(() => Comp.LimiterDb = value); }

    /// <summary>
    /// CallerMemberName supplies the calling property, e.g. setting Ratio raises PropertyChanged
    /// for "Ratio". There is no equality check, so writing the same value still clears the preset,
    /// pushes and saves.
    /// </summary>
    private void SetComp(Action apply, [CallerMemberName] string? property = null)
    {
        apply();
        OnPropertyChanged(property);
        OnSomethingChanged();
    }

    // ---- Presets ----------------------------------------------------------------
    private sealed record Preset(string Name, double? HighPassHz, double[] Gains, double Threshold, double Ratio, double Attack, double Release, bool Compress = true);

    /// <summary>
    /// Quick presets. There's deliberately no "Custom" chip: touching any control just clears
    /// the active preset.
    /// </summary>
    private static readonly Preset[] Presets =
    [
        // The neutral preset — a flat curve, no compressor.
        new(NeutralPreset, null, new double[] { 0, 0, 0, 0, 0, 0 }, -24, 3, 15, 180, Compress: false),
        new("Voix claire", 90, new double[] { 0, -2, 0, 3, 1.5, 2 }, -22, 3, 12, 160),
        new("Radio FM", 70, new double[] { 3, -2, -2.5, 3, 2, 3 }, -28, 5, 6, 120),
        new("Podcast", 80, new double[] { 1, -2, 0, 2, 1, 0.5 }, -20, 2.5, 20, 240),
        new("Stream", 100, new double[] { 1.5, -1.5, 0, 4, 2, 1 }, -26, 6, 5, 110),
        new("Chaude", 60, new double[] { 4, 1, -1, -1, -2, -3 }, -24, 3, 25, 260),
    ];

    // Band colours in screen order.
    private static readonly System.Windows.Media.Color[] BandColors =
    [
        System.Windows.Media.Color.FromRgb(242, 140, 40),
        System.Windows.Media.Color.FromRgb(245, 197, 66),
        System.Windows.Media.Color.FromRgb(125, 216, 92),
        System.Windows.Media.Color.FromRgb(63, 199, 166),
        System.Windows.Media.Color.FromRgb(56, 189, 248),
        System.Windows.Media.Color.FromRgb(129, 140, 248),
        System.Windows.Media.Color.FromRgb(192, 132, 252),
        System.Windows.Media.Color.FromRgb(244, 114, 182),
    ];

    /// <summary>
    /// Applies a preset chip: switches the console on, sets the high-pass band (off when the preset
    /// has none), the six gains onto bands 1 to 6 and the compressor, then marks the chip. The
    /// writes go under _applyingPreset, so they keep the preset's name instead of clearing it.
    /// </summary>
    [RelayCommand]
    private void ApplyPreset(ChipViewModel chip)
    {
        // Chips whose Value isn't a Preset are ignored.
        if (chip.Value is not Preset preset) return;

        _applyingPreset = true;
        try
        {
            ActivePreset = preset.Name;
            // If this actually flips IsEnabled, it pushes once early; the final OnSomethingChanged
            // pushes the complete preset.
            IsEnabled = true;

            var highPass = Bands[0];
            // A preset without a high-pass turns band 0 off but leaves its frequency as it was.
            highPass.Settings.Enabled = preset.HighPassHz is not null;
            if (preset.HighPassHz is { } hz) highPass.Settings.Hz = hz;
            highPass.Refresh();
            // Gains map onto bands 1 to 6; each preset has six gains, so seven bands are needed.
            for (var i = 0; i < preset.Gains.Length; i++)
            {
                Bands[i + 1].Settings.GainDb = preset.Gains[i];
                Bands[i + 1].Refresh();
            }

            // Only these five compressor fields come from the preset; input, makeup, mix, auto
            // gain and limiter keep their current values. Writing Comp directly bypasses SetComp,
            // so the notifications are raised by hand below.
            Comp.Enabled = preset.Compress;
            Comp.ThresholdDb = preset.Threshold;
            Comp.Ratio = preset.Ratio;
            Comp.AttackMs = preset.Attack;
            Comp.ReleaseMs = preset.Release;
            OnPropertyChanged(nameof(CompEnabled));
            OnPropertyChanged(nameof(ThresholdDb));
            OnPropertyChanged(nameof(Ratio));
            OnPropertyChanged(nameof(AttackMs));
            OnPropertyChanged(nameof(ReleaseMs));

            // Selects the chip whose label equals the preset name.
            RefreshPresetChips();
            // One push, one redraw and one save for the whole preset.
            OnSomethingChanged();
        }
        finally
        {
            // Reset in finally so a failing write cannot leave later edits keeping a stale preset
            // name.
            _applyingPreset = false;
        }
    }

    /// <summary>
    /// Reflects the active preset onto the chips.
    /// </summary>
    private void RefreshPresetChips()
    {
        foreach (var chip in PresetChips)
        {
            chip.IsSelected = chip.Label == ActivePreset;
        }
    }

    private void OnSomethingChanged()
    {
        if (_loading)
        {
            return;
        }

        // The second test avoids refreshing the chips again when the state is already hand-tuned.
        if (!_applyingPreset && ActivePreset != HandMadePreset)
        {
            // Any change that isn't applying a preset collapses it to the unnamed hand-tuned state.
            ActivePreset = HandMadePreset;
            RefreshPresetChips();
        }

        // The canvas watches this counter to redraw the response curve.
        EqRevision++;
        Push();
        SaveSoon();
    }

    internal ConsoleSettings EffectiveSettings
    {
        get
        {
            // The copy is what gets forced off; _settings.Enabled keeps the user's choice, so it
            // is saved and takes effect again once premium returns.
            var settings = _settings.Copy();
            settings.Enabled = _settings.Enabled && LicenseManager.Current.IsPremium;
            return settings;
        }
    }

    private void Push() => _engine.SetConsole(EffectiveSettings);

    private void SaveSoon()
    {
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    private void Save()
    {
        // Reloads the whole settings file and replaces only the console fields, so settings saved
        // elsewhere since startup are not overwritten.
        var settings = _repository.LoadSettings();
        settings.VoiceConsole = _settings.Copy();
        settings.ConsolePreset = ActivePreset;
        _repository.SaveSettings(settings);
    }

    // ---- Live meters -------------------------------------------------------------
    private readonly float[] _spectrumRead = new float[1024];

    internal void Tick()
    {
        // With no live voice chain, all meters drop to zero and the spectrum is cleared.
        var chain = _engine.LiveVoiceChain;
        IsVoiceLive = chain is not null;
        if (chain is null)
        {
            GainReductionDb = 0;
            InputLevel = 0;
            OutputLevel = 0;
            Spectrum = null;
            return;
        }

        // Eases 40% of the way toward the compressor's reading each tick: heading to 10 dB from 0
        // gives 4, 6.4, then 7.84.
        GainReductionDb += (chain.Compressor.GainReductionDb - GainReductionDb) * 0.4;
        // Peak hold with decay: without a higher new peak, the level falls to 85% per tick, e.g.
        // 1.0, 0.85, 0.7225.
        InputLevel = Math.Max(chain.Compressor.ReadInputPeak(), InputLevel * 0.85);
        OutputLevel = Math.Max(chain.Compressor.ReadOutputPeak(), OutputLevel * 0.85);

        chain.ConsoleSpectrum.ReadSpectrum(_spectrumRead);
        var current = Spectrum;
        // A fresh array each tick gives Spectrum a new reference; reusing the same one would
        // compare equal, and the toolkit setter would raise no change.
        var smoothed = new float[_spectrumRead.Length];
        for (var i = 0; i < smoothed.Length; i++)
        {
            // Bins rise at once but fall by at most 1.2 per tick: a previous 10 with a new reading
            // of 5 shows 8.8.
            smoothed[i] = current is null ? _spectrumRead[i] : Math.Max(_spectrumRead[i], current[i] - 1.2f);
        }

        Spectrum = smoothed;
    }
}
