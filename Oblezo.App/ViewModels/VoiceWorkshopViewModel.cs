using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Oblezo.App.Services;
using Oblezo.App.Views;
using Oblezo.Audio;
using Oblezo.Core.Models;
using Oblezo.Input;
using Oblezo.Persistence;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using LicenseManager = Oblezo.App.Services.LicenseManager;

namespace Oblezo.App.ViewModels;

/// <summary>
/// Voice studio: transforms the voice live, with built-in voices (human, creatures, machines, places)
/// and the voices the user has set up and named.
/// </summary>
public sealed partial class VoiceWorkshopViewModel : ObservableObject
{
    private readonly AudioEngine _engine;
    private readonly LibraryRepository _repository;
    private readonly HotkeyManager _hotkeys;
    private readonly DeviceSettingsViewModel _device;
    private readonly Func<HotkeyBinding, Guid, string?> _hotkeyConflict;
    private readonly DispatcherTimer _saveTimer;
    private readonly DispatcherTimer _trialTimer;

    public const string NormalVoice = "Normale";
    public const string HandMadeVoice = "Réglage personnalisé";

    //Categories displayed as tabs.
    public const string AllCategories = "Toutes";
    public const string HumanCategory = "Humain";
    public const string CreatureCategory = "Créatures";
    public const string MachineCategory = "Machines";
    public const string PlaceCategory = "Ambiances";
    public const string MineCategory = "Mes voix";

    //The built-in voices: displayed as is in the card grid, sorted by category.
    private static readonly (VoiceEffect Effect, string Category, string Description)[] BuiltIns =
    [
        //Human: natural voices, changed by an effect.
        (new VoiceEffect { Name = NormalVoice }, HumanCategory, "Ta voix, sans aucun effet."),
        (new VoiceEffect { Name = "Femme", Pitch = 34, Timbre = -18 }, HumanCategory,
            "Plus haute, plus fine, tout en restant naturelle."),
        (new VoiceEffect { Name = "Homme", Pitch = -34, Timbre = 20 }, HumanCategory,
            "Plus basse et plus posée, tout en restant naturelle."),
        (new VoiceEffect { Name = "Enfant", Pitch = 58, Timbre = -24 }, HumanCategory,
            "Une petite voix, légère et vive."),
        (new VoiceEffect { Name = "Vieillard", Pitch = -14, Timbre = 10, Whisper = 22, Vibrato = 65, VibratoHz = 5.5 },
            HumanCategory, "Une voix qui tremble et qui s'essouffle, usée par les années."),
        (new VoiceEffect { Name = "Chuchotement", Whisper = 100 }, HumanCategory,
            "Plus aucune note : il ne reste que le souffle."),

        //Creatures: the monsters, the ghosts, everything that is not a human being.
        (new VoiceEffect { Name = "Démon", Pitch = -70, Timbre = -25, Sub = 75, Drive = 40, Space = 22 },
            CreatureCategory, "Énorme, sale et caverneux, avec une octave de plus en dessous."),
        (new VoiceEffect { Name = "Géant", Pitch = -55, Timbre = -10, Space = 38 }, CreatureCategory,
            "Lent et immense, dans un corps de plusieurs mètres."),
        (new VoiceEffect { Name = "Monstre", Pitch = -100, Timbre = 5, Metal = 45, MetalHz = 55, Drive = 30 },
            CreatureCategory, "Un grondement qui racle, au fond de la gorge."),
        (new VoiceEffect { Name = "Lutin", Pitch = 70, Timbre = -15, Vibrato = 12, VibratoHz = 9 }, CreatureCategory,
            "Petit, nerveux et malicieux."),
        (new VoiceEffect { Name = "Écureuil", Pitch = 100 }, CreatureCategory,
            "Une octave plus haut, façon dessin animé."),
        (new VoiceEffect { Name = "Canard", Pitch = 40, Timbre = 45, Wobble = 80, Filter = VoiceFilter.GasMask },
            CreatureCategory, "Nasillard et vibrant, façon canard de dessin animé."),
        (new VoiceEffect { Name = "Fantôme", Pitch = -12, Whisper = 85, Echo = 40, EchoMs = 280, Space = 70 },
            CreatureCategory, "Un souffle lointain qui résonne dans le vide."),
        (new VoiceEffect { Name = "Alien", Pitch = 12, Metal = 90, MetalHz = 420, Choir = 25 }, CreatureCategory,
            "Métallique et troublant : venu d'ailleurs."),

        //Machines: voices through a device: robot, radio, telephone, megaphone, mask.
        (new VoiceEffect { Name = "Robot", Robot = 100, RobotHz = 95, Drive = 12 }, MachineCategory,
            "Une machine qui parle sur une seule note grave."),
        (new VoiceEffect { Name = "Androïde", Robot = 100, RobotHz = 210, Metal = 25, MetalHz = 70, Choir = 15 },
            MachineCategory, "Une machine plus aiguë et plus froide."),
        (new VoiceEffect { Name = "Talkie-walkie", Filter = VoiceFilter.Radio }, MachineCategory,
            "Une radio qui grésille, comme sur le terrain."),
        (new VoiceEffect { Name = "Téléphone", Filter = VoiceFilter.Telephone }, MachineCategory,
            "Au bout du fil."),
        (new VoiceEffect { Name = "Mégaphone", Filter = VoiceFilter.Megaphone }, MachineCategory,
            "Un haut-parleur poussé à fond, dur et saturé."),
        (new VoiceEffect { Name = "Masque à gaz", Pitch = -8, Filter = VoiceFilter.GasMask, Space = 4 }, MachineCategory,
            "Étouffée, enfermée derrière un filtre."),

        //Places: large reverberation, echo.
        (new VoiceEffect { Name = "Grotte", Space = 90, Echo = 22, EchoMs = 170 }, PlaceCategory,
            "Une grande réverbération de pierre."),
        (new VoiceEffect { Name = "Canyon", Echo = 75, EchoMs = 480 }, PlaceCategory,
            "Tes mots reviennent, un à un, depuis l'autre versant."),
        (new VoiceEffect { Name = "Sous l'eau", Filter = VoiceFilter.Underwater, Vibrato = 60, VibratoHz = 2.5 },
            PlaceCategory, "Le monde est loin, et les aigus ne passent plus."),
        (new VoiceEffect { Name = "Armée", Pitch = -5, Choir = 100, Space = 12 }, PlaceCategory,
            "Toute une foule qui parle d'une seule voix."),
    ];

    public VoiceWorkshopViewModel(AudioEngine engine, LibraryRepository repository,
        HotkeyManager hotkeys, DeviceSettingsViewModel device, Func<HotkeyBinding, Guid, string?> hotkeyConflict)
    {
        _engine = engine;
        _repository = repository;
        _hotkeys = hotkeys;
        _device = device;
        _hotkeyConflict = hotkeyConflict;

        // The filter reads _selectedCategory. After the category changes, the view has to be
        // refreshed.
        VoicesView = new ListCollectionView(Voices)
        {
            Filter = item => _selectedCategory == AllCategories
                             || ((VoiceCard)item).Category == _selectedCategory,
        };
        CategoryChips[0].IsSelected = true;

        //Sliders fire on each movement: the engine follows live, but the file is written with a little delay.
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        // The timer stops before saving so that one burst of changes writes the file only once.
        _saveTimer.Tick += (_, _) =>
        {
            _saveTimer.Stop();
            Save();
        };
        _trialTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _trialTimer.Tick += (_, _) =>
        {
            // The trial ends at zero seconds. StopTrial also turns off headset monitoring.
            TrialSecondsLeft--;
            if (TrialSecondsLeft <= 0)
            {
                StopTrial();
            }
        };

        // The backing fields are written directly, not the properties. Because _loading is still
        // true, no slider handler would react in any case.
        var saved = repository.LoadSettings();
        //Migrates the old voice fields (pitch/wobble/robot) into the new sliders.
        var current = saved.CurrentVoice ?? new VoiceEffect
        {
            Pitch = saved.VoicePitchPercent,
            Wobble = saved.VoiceWobblePercent,
            Robot = saved.VoiceRobotPercent,
        };
        TakeSpeeds(current);
        _pitch = current.Pitch;
        _timbre = current.Timbre;
        _wobble = current.Wobble;
        _robot = current.Robot;
        _whisper = current.Whisper;
        _sub = current.Sub;
        _metal = current.Metal;
        _vibrato = current.Vibrato;
        _drive = current.Drive;
        _choir = current.Choir;
        _echo = current.Echo;
        _space = current.Space;
        _filter = current.Filter;
        _denoise = saved.VoiceDenoise;
        _gate = saved.VoiceGate;
        _gateSensitivity = saved.VoiceGateSensitivity;
        RefreshDeviceChips();

        foreach (var (effect, category, description) in BuiltIns)
        {
            // Each card gets its own copy, so the static built-in table is never changed through a
            // card.
            Voices.Add(new VoiceCard(effect.Copy(), category, description, false));
        }
        foreach (var custom in saved.CustomVoices)
        {
            Voices.Add(NewCustomCard(custom.Copy()));
        }
        //Registers the saved hotkey of each voice.
        foreach (var card in Voices)
        {
            // Hotkeys are stored by voice name. A custom voice that shares a built-in's name would
            // collide, and SaveVoice refuses such names.
            if (saved.VoiceHotkeys.TryGetValue(card.Name, out var binding))
            {
                RegisterHotkey(card, binding);
            }
        }
        _activeVoiceName = saved.ActiveVoiceName;
        // This must come after the fields and cards are set. Every property change after it
        // reaches the engine and the save timer.
        _loading = false;
        RefreshActive();
        // The engine gets the loaded setting and cleanup once, since loading raised no change
        // handlers.
        PushEffect();
        PushCleanup();

        //Buying or enabling Premium changes the effect sent to the engine.
        LicenseManager.Current.PremiumChanged += (_, _) => PushEffect();
    }

    /// <summary>Sets the four speeds from an effect.</summary>
    private void TakeSpeeds(VoiceEffect effect)
    {
        _robotHz = effect.RobotHz;
        _metalHz = effect.MetalHz;
        _vibratoHz = effect.VibratoHz;
        _echoMs = effect.EchoMs;
    }

    /// <summary>The setting currently shown: the sliders and the four speeds.</summary>
    public VoiceEffect CurrentEffect => new()
    {
        Pitch = Pitch,
        Timbre = Timbre,
        Wobble = Wobble,
        Robot = Robot,
        RobotHz = _robotHz,
        Whisper = Whisper,
        Sub = Sub,
        Metal = Metal,
        MetalHz = _metalHz,
        Vibrato = Vibrato,
        VibratoHz = _vibratoHz,
        Drive = Drive,
        Choir = Choir,
        Echo = Echo,
        EchoMs = _echoMs,
        Space = Space,
        Filter = Filter,
    };

    private static VoiceCard NewCustomCard(VoiceEffect effect)
        => new(effect, MineCategory, "Une voix que tu as réglée et enregistrée.", true);

    /// <summary>
    /// The brush is frozen, so it can be shared and cannot be changed.
    /// </summary>
    private static Brush CategoryBrush(string category)
    {
        var brush = new SolidColorBrush(CategoryColors[category]);
        brush.Freeze();
        return brush;
    }

    //Each category has its own hue, shared by its cards.
    private static readonly Dictionary<string, Color> CategoryColors = new()
    {
        [HumanCategory] = Color.FromRgb(244, 114, 182),
        [CreatureCategory] = Color.FromRgb(249, 115, 22),
        [MachineCategory] = Color.FromRgb(34, 211, 238),
        [PlaceCategory] = Color.FromRgb(52, 211, 153),
        [MineCategory] = Color.FromRgb(192, 132, 252),
    };

    /// <summary>
    /// The gradient starts with the hue at 46/255 opacity and fades to fully transparent, at an
    /// angle of 90 degrees.
    /// </summary>
    private static Brush CategoryBackground(string category)
    {
        var hue = CategoryColors[category];
        var brush = new LinearGradientBrush(
            Color.FromArgb(46, hue.R, hue.G, hue.B), Color.FromArgb(0, hue.R, hue.G, hue.B), 90);
        brush.Freeze();
        return brush;
    }

    /// <summary>The effects displayed: all, or a single category.</summary>
    public ICollectionView VoicesView { get; }
    [RelayCommand]
    private void SelectCategory(ChipViewModel chip)
    {
        _selectedCategory = chip.Label;
        foreach (var c in CategoryChips)
        {
            c.IsSelected = c == chip;
        }
        VoicesView.Refresh();
        OnPropertyChanged(nameof(ShowNoCustomVoiceHint));
    }

    /// <summary>True while on the "Mine" tab, and empty.</summary>
    public bool ShowNoCustomVoiceHint => _selectedCategory == MineCategory && !Voices.Any(v => v.IsCustom);

    [RelayCommand]
    private void SelectDevice(ChipViewModel chip)
    {
        Filter = (VoiceFilter)chip.Value!;
    }

    /// <summary>Selects the chip of the current device filter.</summary>
    private void RefreshDeviceChips()
    {
        foreach (var chip in DeviceChips)
        {
            chip.IsSelected = (VoiceFilter)chip.Value! == Filter;
        }
    }

    /// <summary>Description of the current voice, displayed above the grid.</summary>
    public string ActiveDescription => ActiveCard?.Description ?? "Ta voix, réglée à la main avec les boutons de droite.";

    /// <summary>The color of the current voice's category (that of the user's voices for a hand-made setting).</summary>
    public Brush ActiveBrush => ActiveCard?.Brush ?? CategoryBrush(MineCategory);

    private VoiceCard? ActiveCard => Voices.FirstOrDefault(v => v.Name == ActiveVoiceName);

    public DeviceSettingsViewModel Device => _device;

    public IReadOnlyList<ChipViewModel> CategoryChips { get; } =
        
        new[] { AllCategories, HumanCategory, CreatureCategory, MachineCategory, PlaceCategory, MineCategory }.Select(c => new ChipViewModel(c)).ToList();

    public IReadOnlyList<ChipViewModel> DeviceChips { get; } =

        new[]
        {
            new ChipViewModel("Aucun", VoiceFilter.None),
            new ChipViewModel("Talkie", VoiceFilter.Radio),
            new ChipViewModel("Téléphone", VoiceFilter.Telephone),
            new ChipViewModel("Mégaphone", VoiceFilter.Megaphone),
            new ChipViewModel("Masque", VoiceFilter.GasMask),
            new ChipViewModel("Sous l'eau", VoiceFilter.Underwater),
        }.ToList();

    /// <summary>Category shown in the grid.</summary>
    private string _selectedCategory = AllCategories;

    public ObservableCollection<VoiceCard> Voices { get; } = new();

    // --- Curseurs ---------------------------------------------------------------------------

    //Speeds that complete some voices but have no slider of their own (robot 95, metal 60...).
    //They follow the chosen voice.
    private double _robotHz = 95;
    private double _metalHz = 60;
    private double _vibratoHz = 6;
    private double _echoMs = 300;
    /// <summary>
    /// True until the constructor has loaded everything. It blocks slider and cleanup handlers
    /// during that time.
    /// </summary>
    private bool _loading = true;

    /// <summary>True while a card puts its setting in the sliders: keeps each slider from switching to the hand-made setting.</summary>
    private bool _applyingCard;
    [ObservableProperty] private double _pitch;
    [ObservableProperty] private double _timbre;
    [ObservableProperty] private double _wobble;
    [ObservableProperty] private double _robot;
    [ObservableProperty] private double _whisper;
    [ObservableProperty] private double _sub;
    [ObservableProperty] private double _metal;
    [ObservableProperty] private double _vibrato;
    [ObservableProperty] private double _drive;
    [ObservableProperty] private double _choir;
    [ObservableProperty] private double _echo;
    [ObservableProperty] private double _space;
    [ObservableProperty] private VoiceFilter _filter;

    /// <summary>Name of the current voice: "Normale", the hand-made setting or a voice's name.</summary>
    [ObservableProperty] private string _activeVoiceName = NormalVoice;

    //Mic cleanup: noise reduction and noise gate.
    [ObservableProperty] private bool _denoise;
    [ObservableProperty] private bool _gate;

    /// <summary>Sensitivity of the noise gate.</summary>
    [ObservableProperty] private double _gateSensitivity = 60;

    [ObservableProperty] private double _voiceLevel;
    [ObservableProperty] private bool _isVoiceLive;

    /// <summary>Audio trial: a minute to hear yourself in the headset, without being heard in the game.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TrialText))]
    private bool _isTrialActive;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TrialText))]
    private int _trialSecondsLeft;

    /// <summary>Spectrum bars shown in the studio while the voice is live.</summary>
    private const int BarCount = 44;
    [ObservableProperty] private float[] _voiceBars = new float[BarCount];
    private readonly float[] _spectrumRead = new float[1024];

    partial void OnPitchChanged(double value) => OnSliderMoved();

    partial void OnTimbreChanged(double value) => OnSliderMoved();

    partial void OnWobbleChanged(double value) => OnSliderMoved();

    partial void OnRobotChanged(double value) => OnSliderMoved();

    partial void OnWhisperChanged(double value) => OnSliderMoved();

    partial void OnSubChanged(double value) => OnSliderMoved();

    partial void OnMetalChanged(double value) => OnSliderMoved();

    partial void OnVibratoChanged(double value) => OnSliderMoved();

    partial void OnDriveChanged(double value) => OnSliderMoved();

    partial void OnChoirChanged(double value) => OnSliderMoved();

    partial void OnEchoChanged(double value) => OnSliderMoved();

    partial void OnSpaceChanged(double value) => OnSliderMoved();

    partial void OnFilterChanged(VoiceFilter value)
    {
        RefreshDeviceChips();
        OnSliderMoved();
    }

    partial void OnActiveVoiceNameChanged(string value)
    {
        OnPropertyChanged(nameof(ActiveDescription));
        OnPropertyChanged(nameof(ActiveBrush));
    }

    partial void OnDenoiseChanged(bool value) => OnCleanupChanged();

    partial void OnGateChanged(bool value) => OnCleanupChanged();

    partial void OnGateSensitivityChanged(double value) => OnCleanupChanged();

    /// <summary>A slider moved by hand: finds the voice that matches the setting, or the hand-made setting.</summary>
    private void OnSliderMoved()
    {
        // Loading sets the fields directly, and SelectVoice sets thirteen properties one after
        // another. Both would otherwise choose a voice, push to the engine and schedule a save on
        // every step, with a half-applied setting.
        if (_loading || _applyingCard)
        {
            return;
        }
        //Moving a slider adjusts a voice: the matching one, or the hand-made setting.
        var match = Voices.FirstOrDefault(v => v.Effect.SameSound(CurrentEffect));
        ActiveVoiceName = match?.Name ?? HandMadeVoice;
        RefreshActive();
        PushEffect();
        // Restarting the timer moves the save to 400 ms after the last change.
        _saveTimer.Stop();
        _saveTimer.Start();
    }


    /// <summary>Marks which card is in use.</summary>
    private void RefreshActive()
    {
        foreach (var card in Voices)
        {
            card.IsActive = card.Name == ActiveVoiceName;
        }
    }

    /// <summary>Click a card: the sliders take its setting, and it becomes the one in use.</summary>
    [RelayCommand]
    private void SelectVoice(VoiceCard card)
    {
        _applyingCard = true;
        try
        {
            // The speeds are taken first. Otherwise CurrentEffect, which PushEffect builds below,
            // would carry the previous voice's speeds.
            TakeSpeeds(card.Effect);
            Pitch = card.Effect.Pitch;
            Timbre = card.Effect.Timbre;
            Wobble = card.Effect.Wobble;
            Robot = card.Effect.Robot;
            Whisper = card.Effect.Whisper;
            Sub = card.Effect.Sub;
            Metal = card.Effect.Metal;
            Vibrato = card.Effect.Vibrato;
            Drive = card.Effect.Drive;
            Choir = card.Effect.Choir;
            Echo = card.Effect.Echo;
            Space = card.Effect.Space;
            Filter = card.Effect.Filter;
        }
        finally
        {
            _applyingCard = false;
        }

        ActiveVoiceName = card.Name;
        RefreshActive();
        PushEffect();
        Save();
    }

    /// <summary>Names the current setting and adds it to the user's voices.</summary>
    [RelayCommand]
    private void SaveVoice()
    {
        var owner = System.Windows.Application.Current.MainWindow;
        //For one of the user's voices, suggests its own name, so that it can be updated.
        var suggested = ActiveVoiceName is HandMadeVoice || Voices.Any(v => v.Name == ActiveVoiceName && !v.IsCustom)
            ? string.Empty
            : ActiveVoiceName;
        var name = PromptDialogWindow.Ask(owner, "Nommer cette voix", suggested);
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }
        name = name.Trim();
        // Names are capped at 24 characters after trimming.
        if (name.Length > 24)
        {
            name = name[..24];
        }

        // The comparison ignores case, so "robot" collides with "Robot".
        var collision = Voices.FirstOrDefault(v => v.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (collision is not null)
        {
            if (!collision.IsCustom)
            {
                InfoDialogWindow.Show(owner, "Nom déjà pris",
                    $"« {collision.Name} » est une voix de Oblezo. Choisis un autre nom.");
                return;
            }
            if (!InfoDialogWindow.Confirm(owner, "Remplacer cette voix",
                    $"Tu as déjà une voix « {collision.Name} ». La remplacer par le réglage actuel ?", "Remplacer"))
            {
                return;
            }
            // The replacement keeps the existing name, with its original case, so its stored
            // hotkey can still be found.
            var replacement = CurrentEffect.Copy(collision.Name);
            var index = Voices.IndexOf(collision);
            var card = NewCustomCard(replacement);
            // The old card's hook is removed before the card leaves the list. The new card has a
            // new HotkeyOwner and registers again below.
            UnregisterHotkey(collision);
            // Setting by index keeps the card at its place in the grid.
            Voices[index] = card;
            var settings = _repository.LoadSettings();
            if (settings.VoiceHotkeys.TryGetValue(replacement.Name, out var binding))
            {
                RegisterHotkey(card, binding);
            }
            ActiveVoiceName = replacement.Name;
        }
        else
        {
            Voices.Add(NewCustomCard(CurrentEffect.Copy(name)));
            ActiveVoiceName = name;
        }

        RefreshActive();
        OnPropertyChanged(nameof(ShowNoCustomVoiceHint));
        Save();
    }

    /// <summary>Removes one of the user's voices. Built-in voices cannot be removed.</summary>
    [RelayCommand]
    private void DeleteVoice(VoiceCard card)
    {
        if (!card.IsCustom
            || !InfoDialogWindow.Confirm(System.Windows.Application.Current.MainWindow, "Supprimer cette voix",
                $"Supprimer ta voix « {card.Name} » ? Son raccourci sera retiré aussi.", "Supprimer"))
        {
            return;
        }
        // The hook is unregistered and the stored binding removed, so the hotkey cannot fire for a
        // card that no longer exists.
        UnregisterHotkey(card);
        Voices.Remove(card);
        var settings = _repository.LoadSettings();
        settings.VoiceHotkeys.Remove(card.Name);
        _repository.SaveSettings(settings);
        if (ActiveVoiceName == card.Name)
        {
            // Removing the voice in use leaves its setting in the sliders as the hand-made one.
            ActiveVoiceName = HandMadeVoice;
        }
        RefreshActive();
        OnPropertyChanged(nameof(ShowNoCustomVoiceHint));
        Save();
    }

    // --- Voice hotkeys --------------------------------------------------------------------

    /// <summary>Shows the voice's hotkey and registers it (global, through the keyboard hook).</summary>
    private void RegisterHotkey(VoiceCard card, HotkeyBinding binding)
    {
        card.HotkeyText = binding.DisplayText;
        // The hook callback runs off the UI thread, so the voice change is sent to the dispatcher.
        // Nothing happens if the application is gone.
        _hotkeys.RegisterHotkey(card.HotkeyOwner, binding, () =>
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => OnVoiceHotkey(card)));
    }

    private void UnregisterHotkey(VoiceCard card)
    {
        _hotkeys.UnregisterHotkey(card.HotkeyOwner);
        card.HotkeyText = string.Empty;
    }

    /// <summary>A voice's hotkey pressed: takes that voice, or goes back to normal if it is already in use (Premium only).</summary>
    private void OnVoiceHotkey(VoiceCard card)
    {
        // A press that arrives after its card was removed or replaced is ignored.
        if (!Voices.Contains(card) || !LicenseManager.Current.IsPremium)
        {
            return;
        }
        // Pressing the hotkey of the voice already in use goes back to Normale, which works like a
        // toggle. Normale itself always stays selected.
        var target = card.IsActive && card.Name != NormalVoice
            ? Voices.First(v => v.Name == NormalVoice) : card;
        SelectVoice(target);
    }

    /// <summary>For tests: acts like pressing this voice's hotkey.</summary>
    internal void PressHotkey(VoiceCard card) => OnVoiceHotkey(card);

    /// <summary>Tells whether a combination is already used by a voice, and by which one.</summary>
    public string? VoiceUsing(HotkeyBinding binding, Guid exceptOwner)
    {
        var settings = _repository.LoadSettings();
        // The voice being edited is left out of the check, so keeping its own combination is not a
        // conflict.
        var inVoices = Voices.Where(v => v.HotkeyOwner != exceptOwner)
            .FirstOrDefault(v => settings.VoiceHotkeys.TryGetValue(v.Name, out var b)
                                 && HotkeyManager.SameCombo(b, binding));
        return inVoices is null ? null : $"la voix « {inVoices.Name} »";
    }

    /// <summary>Records the hotkey of a voice (global, together with the others).</summary>
    [RelayCommand]
    private void RecordVoiceHotkey(VoiceCard card)
    {
        var owner = System.Windows.Application.Current.MainWindow;
        card.HotkeyText = "Appuie sur une touche…";
        // The first callback receives the recorded combination and the second handles a cancel.
        // Both run on the UI thread.
        _hotkeys.BeginRecording(binding =>
            System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
            {
                var conflict = _hotkeyConflict(binding, card.HotkeyOwner);
                if (conflict is not null)
                {
                    // On a conflict, the text goes back to the stored hotkey and nothing is saved.
                    RestoreHotkeyText(card);
                    InfoDialogWindow.Show(owner, "Raccourci déjà pris",
                        $"{binding.DisplayText} est déjà utilisé par {conflict}. Choisis une autre combinaison.",
                        DialogKind.Warning);
                    return;
                }
                // Settings are read again just before writing, so fields saved elsewhere since
                // loading are not overwritten.
                var settings = _repository.LoadSettings();
                settings.VoiceHotkeys[card.Name] = binding;
                _repository.SaveSettings(settings);
                RegisterHotkey(card, binding);
            }),
            () => System.Windows.Application.Current.Dispatcher.BeginInvoke(() => RestoreHotkeyText(card)));
    }

    private void RestoreHotkeyText(VoiceCard card)
    {
        card.HotkeyText = _repository.LoadSettings().VoiceHotkeys.TryGetValue(card.Name, out var b)
            ? b.DisplayText : string.Empty;
    }

    [RelayCommand]
    private void RemoveVoiceHotkey(VoiceCard card)
    {
        // Stops any recording still in progress, so it cannot register again right after removal.
        _hotkeys.CancelRecording();
        UnregisterHotkey(card);
        var settings = _repository.LoadSettings();
        settings.VoiceHotkeys.Remove(card.Name);
        _repository.SaveSettings(settings);
    }

    private void OnCleanupChanged()
    {
        if (_loading)
        {
            return;
        }
        PushCleanup();
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    /// <summary>Sends the mic cleanup to the engine.</summary>
    private void PushCleanup()
    {
        _engine.SetVoiceCleanup(Denoise, Gate, GateSensitivity);
    }

    /// <summary>Level meter and spectrum for the studio (bars only while they are shown).</summary>
    internal void Tick(bool showBars)
    {
        // The square root lifts quiet levels on the meter, and the result is capped at 1.
        var raw = Math.Min(1d, Math.Sqrt(_engine.VoiceLevel));
        // Changes of 0.005 or less are skipped, which avoids a property notification on every
        // tick.
        if (Math.Abs(raw - VoiceLevel) > 0.005)
        {
            VoiceLevel = raw;
        }
        var chain = _engine.LiveVoiceChain;
        IsVoiceLive = chain is not null;
        // Without bars, VoiceBars is left as it is.
        if (!showBars)
        {
            return;
        }
        // A new array is assigned every time, so the binding sees a change. With no live chain,
        // the bars drop to zero.
        var bars = new float[BarCount];
        if (chain is not null)
        {
            chain.VoiceSpectrum.ReadSpectrum(_spectrumRead);
            // Spectrum bins are 44100 / 2048 ≈ 21.5 Hz wide. The 1024 values read cover 0 up to
            // about 22 kHz, half the sample rate.
            var hz = 44100d / SpectrumTapSampleProvider.FftSize;
            for (var i = 0; i < BarCount; i++)
            {
                // Bars are spaced on a log scale from 70 Hz to 12 kHz, so each one spans the same
                // ratio. For example, bar 0 runs from 70 Hz to about 94 Hz, and bar 43 ends at 12
                // kHz.
                var from = 70 * Math.Pow(12000d / 70, (double)i / BarCount);
                var to = 70 * Math.Pow(12000d / 70, (double)(i + 1) / BarCount);
                var low = (int)(from / hz);
                // Low bars are narrower than one bin, so high never drops below low. Every bar
                // then reads at least one bin.
                var high = Math.Max(low, (int)(to / hz));
                var peak = float.MinValue;
                for (var bin = low; bin <= high && bin < _spectrumRead.Length; bin++)
                {
                    peak = Math.Max(peak, _spectrumRead[bin]);
                }
                // Maps the peak to 0..1: -72 gives 0, -16 gives 1, and -44 gives 0.5.
                var level = Math.Clamp((peak + 72f) / 56f, 0f, 1f);
                // Each bar falls to 82% of its last height per tick unless the new level is
                // higher. This gives a smooth decay. It reads VoiceBars before it is replaced
                // below.
                bars[i] = Math.Max(level, (VoiceBars?[i] ?? 0) * 0.82f);
            }
        }
        VoiceBars = bars;
    }

    [RelayCommand]
    private void EnableMyVoice()
    {
        _device.MicPassthroughEnabled = true;
    }


    /// <summary>Audio trial: lasts a minute.</summary>
    public const int TrialSeconds = 60;

    /// <summary>Message shown while the trial runs.</summary>
    public string TrialText => $"Essai : encore {TrialSecondsLeft} s. Les voix ne s'entendent que dans ton casque, pas en jeu.";

    [RelayCommand]
    private void StartTrial()
    {
        TrialSecondsLeft = TrialSeconds;
        IsTrialActive = true;
        _trialTimer.Start();
        PushEffect();
        //Lets the user hear the voice in the headset.
        _device.IsVoiceMonitoring = true;
    }

    internal void StopTrial()
    {
        _trialTimer.Stop();
        TrialSecondsLeft = 0;
        IsTrialActive = false;
        _device.IsVoiceMonitoring = false;
        PushEffect();
    }

    /// <summary>The effect applied to the voice: the real setting in Premium.</summary>
    private void PushEffect()
    {
        var off = new VoiceEffect();
        var shown = CurrentEffect;
        if (LicenseManager.Current.IsPremium)
        {
            // Premium sends the same setting to the game and to the headset.
            _engine.SetVoiceEffect(shown, shown);
            return;
        }
        //Free: no effect, except in the headset during the trial.
        _engine.SetVoiceEffect(off, IsTrialActive ? shown : off);
    }

    private void Save()
    {
        // Loads the current settings first so the hotkeys and other fields already stored are
        // kept.
        var settings = _repository.LoadSettings();
        settings.CurrentVoice = CurrentEffect;
        settings.ActiveVoiceName = ActiveVoiceName;
        // Only the user's voices are stored. The built-in voices come from BuiltIns.
        settings.CustomVoices = Voices.Where(v => v.IsCustom).Select(v => v.Effect.Copy()).ToList();
        settings.VoiceDenoise = Denoise;
        settings.VoiceGate = Gate;
        settings.VoiceGateSensitivity = GateSensitivity;
        _repository.SaveSettings(settings);
    }

    /// <summary>A voice card: its effect, its category (for the color), and whether it is the one in use.</summary>
    public sealed partial class VoiceCard : ObservableObject
    {
        /// <summary>Card background, tinted with its category's hue.</summary>
        public Brush CardBackground { get; }
        public VoiceCard(VoiceEffect effect, string category, string description, bool isCustom)
        {
            Effect = effect;
            Category = category;
            Description = description;
            IsCustom = isCustom;
            Brush = CategoryBrush(category);
            CardBackground = CategoryBackground(category);
            Signature = VoiceSignature.For(effect);
            // The ID is new on every run and for every replacement card. Hotkeys are stored by
            // name and registered under this ID.
            HotkeyOwner = Guid.NewGuid();
            HotkeyText = string.Empty;
        }

        public VoiceEffect Effect { get; }
        public string Name => Effect.Name;
        public string Category { get; }
        public string Description { get; }

        /// <summary>True for one of the user's voices, which can be removed.</summary>
        public bool IsCustom { get; }
        public Brush Brush { get; }

        /// <summary>True for the voice in use.</summary>
        [ObservableProperty] private bool _isActive;

        /// <summary>A shape drawn from the voice's setting.</summary>
        public Geometry Signature { get; }

        /// <summary>The voice's hotkey as shown, or the recording prompt.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasHotkey))]
        private string _hotkeyText;
        public Guid HotkeyOwner { get; }
        /// <summary>
        /// The recording prompt starts with "Appuie", so while it is shown no hotkey is counted.
        /// </summary>
        public bool HasHotkey => HotkeyText.Length > 0 && !HotkeyText.StartsWith("Appuie");
    }
}
