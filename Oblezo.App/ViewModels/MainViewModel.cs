/*
 * Drives the main window: it loads clips and boards from the repository into observable
 * collections, shows them through a filtered and sorted ICollectionView over Clips, and sends
 * playback requests to the audio engine while tracking each running voice. The constructor sets
 * things up in a strict order: the sub-view-models, then the clips, the boards and the collection
 * view, then the saved volumes and hotkeys, and last the timers. Three dictionaries, keyed by clip
 * id and voice id, hold the playback state. StartPlaying fills them, UntrackVoice,
 * OnVoicePlaybackEnded and StopAllPlayback empty them, and TickProgress reads them every 40 ms.
 * Volume, ducking and push-to-talk changes are debounced into PersistBroadcast, which writes the
 * settings and copies them into the active broadcast profile.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using NAudio.Wave;
using Oblezo.App.Services;
using Oblezo.App.Views;
using Oblezo.Audio;
using Oblezo.Core.Models;
using Oblezo.Input;
using Oblezo.Persistence;
using LicenseManager = Oblezo.App.Services.LicenseManager;

namespace Oblezo.App.ViewModels;

/// <summary>
/// ViewModel principal : orchestre les lecteurs audio, la bibliothèque et les raccourcis globaux.
/// La liste des sons affichée dans l'interface est toujours dérivée de <see cref="Clips"/>
/// via une <see cref="ICollectionView"/>, ce qui évite de recréer l'affichage à chaque changement.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <remarks>
    /// Valeur par défaut : modifier avant la construction (ex. pour un portable, un dossier amovible).
    /// </remarks>
    public static string SoundsFolder { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Oblezo", "Sounds");

    /// <summary>
    /// Sentinel values of SelectedCategory that pick every non-studio sound or the favourites
    /// instead of a named category; board selections use BoardEntry.BoardKeyPrefix followed by the
    /// board id instead.
    /// </summary>
    public const string AllCategoriesKey = "__all__";
    public const string FavoritesKey = "__favorites__";
    /// <summary>
    /// Clips in this category are left out of the all-sounds view and out of AllSoundsCount, but
    /// they still get their own entry in Categories and can appear under favourites or boards.
    /// </summary>
    public const string StudioCategory = "Studio";

    /// <summary>
    /// Audio engine shared with Voice, Console and DeviceSettings; this class only starts, stops
    /// and tunes voices and buses through it.
    /// </summary>
    private readonly AudioEngine _engine;
    private readonly DeviceDiscoveryService _deviceDiscovery;
    private readonly HotkeyManager _hotkeyManager;
    private readonly LibraryRepository _repository;
    private readonly DispatcherTimer _progressTimer;
    private readonly DispatcherTimer _searchDebounceTimer;

    /// <summary>
    /// Clip id to the voice id currently playing it; at most one voice per clip is tracked, because
    /// every start path untracks or skips a clip that already has one.
    /// </summary>
    private readonly Dictionary<Guid, Guid> _activeVoiceByClip = new();
    /// <summary>
    /// Reverse map from voice id to clip, used when the engine reports that a voice ended, since
    /// that event only carries the voice id.
    /// </summary>
    private readonly Dictionary<Guid, SoundClipViewModel> _clipByVoice = new();
    /// <summary>
    /// UTC start time per clip id; TickProgress derives each progress bar from it instead of asking
    /// the engine for a position.
    /// </summary>
    private readonly Dictionary<Guid, DateTime> _voiceStartedAt = new();

    /// <summary>
    /// Master list of every loaded clip; ClipsView is the default view over it, so filtering and
    /// sorting never rebuild this collection.
    /// </summary>
    public ObservableCollection<SoundClipViewModel> Clips { get; } = new();
    public ICollectionView ClipsView { get; }
    public ObservableCollection<CategoryEntry> Categories { get; } = new();

    [ObservableProperty]
    private int _favoritesCount;

    /// <summary>Dernier son lancé encore en lecture.</summary>
    [ObservableProperty]
    private SoundClipViewModel? _nowPlayingClip;

    /// <summary>Écran affiché : soundboard, studio, voix ou console.</summary>
    [ObservableProperty]
    private AppView _currentView;

    /// <summary>
    /// Computed from CurrentView, so they raise no change of their own; OnCurrentViewChanged raises
    /// all four together.
    /// </summary>
    public bool IsSoundboardView => CurrentView == AppView.Soundboard;
    public bool IsStudioView => CurrentView == AppView.Studio;
    public bool IsVoiceView => CurrentView == AppView.Voice;
    public bool IsConsoleView => CurrentView == AppView.Console;

    partial void OnCurrentViewChanged(AppView value)
    {
        OnPropertyChanged(nameof(IsSoundboardView));
        OnPropertyChanged(nameof(IsStudioView));
        OnPropertyChanged(nameof(IsVoiceView));
        OnPropertyChanged(nameof(IsConsoleView));
    }

    /// <summary>
    /// The sub-view-models, the collections and the view must exist before any handler that uses
    /// them can run, so the order of the steps below matters.
    /// </summary>
    public MainViewModel(AudioEngine engine, DeviceDiscoveryService deviceDiscovery, HotkeyManager hotkeyManager, LibraryRepository repository)
    {
        _engine = engine;
        _deviceDiscovery = deviceDiscovery;
        _hotkeyManager = hotkeyManager;
        _repository = repository;
        // Subscribed before any clip can play, so no end-of-playback notification is missed.
        _engine.VoicePlaybackEnded += OnVoicePlaybackEnded;

        // Studio is built first because DeviceSettings takes it, and Voice and Console both take
        // DeviceSettings; DescribeHotkeyConflict lets Voice check its shortcuts against the ones
        // held here.
        Studio = new StudioViewModel(OnStudioSoundCreated, deviceDiscovery);
        DeviceSettings = new DeviceSettingsViewModel(engine, deviceDiscovery, repository, Studio);
        Voice = new VoiceWorkshopViewModel(engine, repository, hotkeyManager, DeviceSettings, DescribeHotkeyConflict);
        Console = new ConsoleViewModel(engine, repository, DeviceSettings);
        // Not awaited: the constructor carries on while broadcast options load, and
        // RefreshVirtualCableStatus awaits the same call later.
        _ = DeviceSettings.LoadBroadcastOptionsAsync();

        // Only clips read from storage re-register their saved hotkey here; clips imported later
        // start without one.
        foreach (var clip in _repository.GetAllClips())
            AddClipViewModel(clip, registerHotkey: true);

        // Board models must be in memory before RebuildBoards, and before the filter can resolve a
        // board key.
        _boardModels = _repository.GetAllBoards();
        RebuildCategories();
        RebuildBoards();

        // ClipsView is assigned only here; the calls above run while SelectedCategory is still
        // AllCategoriesKey, so neither RebuildCategories nor RebuildBoards touches the view before
        // it exists.
        ClipsView = CollectionViewSource.GetDefaultView(Clips);
        ClipsView.Filter = FilterClip;
        ApplySort();

        var settings = _repository.LoadSettings();
        // The backing field is written directly so that OnMasterVolumePercentChanged does not run:
        // it would call SaveBroadcastSoon while _volumeSaveTimer is still null. Settings hold a
        // 0–1 fraction, so 0.75 shows as 75.
        _masterVolumePercent = settings.MasterVolume * 100;
        _engine.SetMasterVolume(settings.MasterVolume);

        // Settings with no stored shortcut fall back to the Ctrl + numpad defaults, and each
        // shortcut is registered under its own owner id so RecordGlobalHotkey can later
        // re-register it.
        MicRecordHotkey = settings.MicRecordHotkey ?? DefaultMicRecordHotkey();
        SystemRecordHotkey = settings.SystemRecordHotkey ?? DefaultSystemRecordHotkey();
        _hotkeyManager.RegisterHotkey(_micRecordHotkeyOwnerId, MicRecordHotkey, ToggleMicRecordingIfPremium);
        _hotkeyManager.RegisterHotkey(_systemRecordHotkeyOwnerId, SystemRecordHotkey, ToggleSystemRecordingIfPremium);
        StopAllHotkey = settings.StopAllHotkey ?? DefaultStopAllHotkey();
        // StopAllPlayback changes UI-bound state, so the hotkey callback posts it to the
        // dispatcher instead of calling it directly.
        _hotkeyManager.RegisterHotkey(_stopAllHotkeyOwnerId, StopAllHotkey, () => OnUi(StopAllPlayback));

        // Pendant la saisie dans un champ de texte de l'application, les raccourcis ne se déclenchent pas.
        _hotkeyManager.ShouldIgnoreTriggers = () =>
            Keyboard.FocusedElement is TextBoxBase
            && Application.Current is { } app
            && app.Windows.OfType<Window>().Any(w => w.IsActive);

        // Same direct field writes as for the master volume; since no change handler runs, the
        // engine is given each value explicitly just after.
        _monitorVolumePercent = settings.MonitorVolume * 100;
        _broadcastVolumePercent = settings.BroadcastVolume * 100;
        _voiceVolumePercent = settings.MicPassthroughVolume * 100;
        _engine.SetBusShare(OutputBusKind.Speakers, settings.MonitorVolume);
        _engine.SetBusShare(OutputBusKind.VirtualCable, settings.BroadcastVolume);
        _engine.SetMicPassthroughVolume(settings.MicPassthroughVolume);
        // Field write: no notification and no save at load time.
        _pushToTalkKey = settings.PushToTalkKey;

        // The theme is applied once now and again on every premium change, reading the accent from
        // settings at that moment so a later SetAccent is kept.
        ThemeService.Apply(settings.AccentColor, LicenseManager.Current.IsPremium);
        LicenseManager.Current.PremiumChanged += (_, _) => OnUi(() =>
            ThemeService.Apply(_repository.LoadSettings().AccentColor, LicenseManager.Current.IsPremium));

        // Delay before releasing the push-to-talk key: UpdatePushToTalk starts it when
        // broadcasting stops, and FlushPushToTalk runs on its tick.
        _pushToTalkReleaseTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _pushToTalkReleaseTimer.Tick += (_, _) => FlushPushToTalk();

        // Save debounce: SaveBroadcastSoon restarts this timer on every change, so dragging a
        // slider writes settings once, 400 ms after the last move, and the timer stops itself
        // before saving.
        _volumeSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _volumeSaveTimer.Tick += (_, _) =>
        {
            _volumeSaveTimer.Stop();
            PersistBroadcast();
        };

        // Field writes again, so no save is scheduled during construction; the engine gets the
        // ducking state explicitly.
        _duckingEnabled = settings.DuckingEnabled;
        _duckingPercent = settings.DuckingPercent;
        _engine.SetDucking(settings.DuckingEnabled, settings.DuckingPercent);
        // Fills Profiles and sets the active profile name without raising change handlers.
        LoadProfiles(settings);

        // The mic passthrough switch lives in DeviceSettings; a user change there is saved, but a
        // change made by SelectProfile is skipped because SelectProfile saves on its own
        // afterwards.
        DeviceSettings.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(DeviceSettingsViewModel.MicPassthroughEnabled) && !_applyingProfile)
                SaveBroadcastSoon();
        };

        // Clips whose file is gone get an error label at startup; they stay in the library.
        foreach (var clip in Clips.Where(c => !File.Exists(c.Model.FilePath)))
            clip.ErrorText = MissingFileText;

        UpdateVirtualCableBanner();

        // Render priority at 40 ms gives about 25 updates per second for the progress bars and the
        // VU meter; the timer is started here and nothing in this class stops it.
        _progressTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(40) };
        _progressTimer.Tick += (_, _) => TickProgress();
        _progressTimer.Start();

        // Search debounce: OnSearchTextChanged restarts it, so the view is refreshed 200 ms after
        // the last keystroke rather than on each one.
        _searchDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _searchDebounceTimer.Tick += (_, _) =>
        {
            _searchDebounceTimer.Stop();
            ApplySearchFilter();
        };
    }

    /// <summary>Avance les barres de progression et le VU-mètre de diffusion.</summary>
    private void TickProgress()
    {
        // Voice is told whether its screen is shown; Console only ticks while visible.
        Voice.Tick(IsVoiceView);
        if (IsConsoleView) Console.Tick();

        // The square root lifts quiet signals before capping at 1: an engine level of 0.04 shows
        // as 0.2, and 0.25 as 0.5. The property is only updated on a change above 0.005, which
        // avoids a notification on every tick.
        double level = Math.Min(1, Math.Sqrt(_engine.BroadcastLevel));
        if (Math.Abs(level - BroadcastLevel) > 0.005) BroadcastLevel = level;

        // Entries whose clip or voice is no longer in the other two maps are skipped rather than
        // removed here.
        foreach (var (clipId, startedAt) in _voiceStartedAt)
        {
            if (!_activeVoiceByClip.TryGetValue(clipId, out var voiceId)
                || !_clipByVoice.TryGetValue(voiceId, out var clip))
                continue;

            double total = clip.Model.Duration.TotalSeconds;
            // A clip with zero or unknown duration is skipped, which also avoids dividing by zero.
            if (total <= 0) continue;

            // Progress comes from wall-clock time since the start, taken modulo the duration: for
            // a 4 s clip at 5 s, 5 % 4 = 1 gives 0.25.
            double elapsed = (DateTime.UtcNow - startedAt).TotalSeconds;
            clip.Progress = Math.Clamp(elapsed % total / total, 0, 1);
        }
    }

    private void ApplySearchFilter()
    {
        // The header count and CanReorder both depend on the filtered view or on SearchText, so
        // they are notified right after the refresh.
        ClipsView.Refresh();
        OnPropertyChanged(nameof(HeaderCountText));
        OnPropertyChanged(nameof(CanReorder));
    }

    /// <summary>
    /// Targets of the two recording hotkeys; both go through the premium gate.
    /// </summary>
    internal void ToggleMicRecordingIfPremium() => RunIfPremium(() => Studio.ToggleMicRecordingCommand.Execute(null));
    internal void ToggleSystemRecordingIfPremium() => RunIfPremium(() => Studio.ToggleRecordingCommand.Execute(null));

    private static void RunIfPremium(Action action)
    {
        // Outside a running application there is no dispatcher, and the action is silently
        // dropped.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null) return;

        // Différé volontaire : le raccourci tombe souvent pendant qu'un champ d'édition
        // a le focus ; afficher une fenêtre modale tout de suite la fait apparaître
        // derrière la fenêtre principal (qui finit par « disparaître »).
        dispatcher.BeginInvoke(() =>
        {
            // The premium check runs inside the posted callback, so it sees the license state when
            // the action actually runs.
            if (LicenseManager.Current.IsPremium) action();
            else PremiumWindow.Show(Application.Current.MainWindow);
        });
    }

    /// <summary>Console mixeur dédiée.</summary>
    public ConsoleViewModel Console { get; }

    /// <summary>Studio d'enregistrement intégré.</summary>
    public StudioViewModel Studio { get; }

    public DeviceSettingsViewModel DeviceSettings { get; }

    /// <summary>Atelier Voix.</summary>
    public VoiceWorkshopViewModel Voice { get; }

    /// <summary>
    /// Returns the label of the first other owner using the same combination: global shortcuts
    /// first, then sounds, then whatever Voice reports; the result is null when the combination is
    /// free. exceptOwner lets an owner re-record its own combination.
    /// </summary>
    private string? DescribeHotkeyConflict(HotkeyBinding binding, Guid exceptOwner)
    {
        var global = from g in GlobalHotkeys()
                     where g.Owner != exceptOwner && HotkeyManager.SameCombo(g.Binding, binding)
                     select $"« {g.Name} »";
        var sounds = from c in Clips
                     where c.Id != exceptOwner && HotkeyManager.SameCombo(c.Model.Hotkey, binding)
                     select $"le son « {c.Name} »";
        return global.Concat(sounds).FirstOrDefault() ?? Voice.VoiceUsing(binding, exceptOwner);
    }

    /// <summary>Id réservé au raccourci d'arrêt de tous les sons, dans le gestionnaire global.</summary>
    private readonly Guid _stopAllHotkeyOwnerId = Guid.NewGuid();

    /// <summary>
    /// Changing the shortcut also refreshes the tooltip text built from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StopAllToolTip))]
    private HotkeyBinding _stopAllHotkey = DefaultStopAllHotkey();

    /// <summary>Bulle d'aide du bouton « Tout arrêter », avec le raccourci actuel.</summary>
    public string StopAllToolTip => "Arrête tous les sons en cours (" + StopAllHotkey.DisplayText + ", même en jeu)";

    /// <summary>
    /// Default stop-all shortcut, Ctrl with the numpad minus key; used when settings hold none.
    /// </summary>
    private static HotkeyBinding DefaultStopAllHotkey() =>
        new()
        {
            Modifiers = AppModifierKeys.Control,
            VirtualKeyCode = VkNumpadSubtract,
            DisplayText = HotkeyManager.FormatCombo(AppModifierKeys.Control, VkNumpadSubtract, false)
        };

    /// <summary>Remet du travail UI sur le thread de la fenêtre (ignoré hors application).</summary>
    private static void OnUi(Action action) => Application.Current?.Dispatcher.BeginInvoke(action);

    /// <summary>Touches pavé numérique (codes virtuels Windows).</summary>
    private const int VkNumpadDivide = 0x6F;
    private const int VkNumpadMultiply = 0x6A;
    private const int VkNumpadSubtract = 0x6D;

    /// <summary>Raccourci par défaut de l'enregistrement microphone.</summary>
    private static HotkeyBinding DefaultMicRecordHotkey() =>
        new()
        {
            Modifiers = AppModifierKeys.Control,
            VirtualKeyCode = VkNumpadDivide,
            DisplayText = HotkeyManager.FormatCombo(AppModifierKeys.Control, VkNumpadDivide, false)
        };

    /// <summary>Raccourci par défaut de l'enregistrement système.</summary>
    private static HotkeyBinding DefaultSystemRecordHotkey() =>
        new()
        {
            Modifiers = AppModifierKeys.Control,
            VirtualKeyCode = VkNumpadMultiply,
            DisplayText = HotkeyManager.FormatCombo(AppModifierKeys.Control, VkNumpadMultiply, false)
        };

    /// <summary>Boards de l'utilisateur (Stream Deck-like), affichés dans la barre latérale.</summary>
    public ObservableCollection<BoardEntry> Boards { get; } = new();

    /// <summary>Modèles persistés des boards, en miroir de l'affichage.</summary>
    private List<Board> _boardModels = new();

    // --- Raccourcis globaux dédiés (configurables depuis les Réglages) ----------------
    // Ils ont leur propre cycle de vie, indépendant du raccourcis par son de la soundboard.

    private readonly Guid _micRecordHotkeyOwnerId = Guid.NewGuid();
    /// <summary>
    /// Fixed owner ids for the two recording shortcuts, so that re-recording targets the same
    /// registration and conflict checks can skip the owner itself.
    /// </summary>
    private readonly Guid _systemRecordHotkeyOwnerId = Guid.NewGuid();

    /// <summary>
    /// Start at the defaults and are replaced in the constructor by the saved bindings, when there
    /// are any.
    /// </summary>
    [ObservableProperty]
    private HotkeyBinding _micRecordHotkey = DefaultMicRecordHotkey();

    [ObservableProperty]
    private HotkeyBinding _systemRecordHotkey = DefaultSystemRecordHotkey();

    // --- Filtrage / affichage --------------------------------------------------

    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// Restarting rather than only starting the timer pushes the refresh back on every keystroke.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        _searchDebounceTimer.Stop();
        _searchDebounceTimer.Start();
    }

    /// <summary>Catégorie (« __all__ », « __favorites__ » ou « board: id ») dont on affiche les sons.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBoardSelected), nameof(CanReorder))]
    private string _selectedCategory = AllCategoriesKey;

    /// <summary>
    /// Entering a board forces BoardOrder, and leaving one resets BoardOrder to NameAscending. Each
    /// of these goes through OnSelectedSortChanged, which calls ApplySort. Moving from one board to
    /// another keeps BoardOrder, so no sort change fires; the else branch then calls ApplySort
    /// itself so the comparer uses the new board's ids.
    /// </summary>
    partial void OnSelectedCategoryChanged(string value)
    {
        bool isBoard = value.StartsWith(BoardEntry.BoardKeyPrefix);
        if (isBoard && SelectedSort != SortOption.BoardOrder)
            SelectedSort = SortOption.BoardOrder;
        else if (!isBoard && SelectedSort == SortOption.BoardOrder)
            SelectedSort = SortOption.NameAscending;
        else
            ApplySort();

        // The filter depends on the category, so the view is refreshed and the header recounted.
        ClipsView.Refresh();
        OnPropertyChanged(nameof(HeaderCountText));
    }

    [ObservableProperty]
    private bool _isGridView = true;

    public sealed partial class ProfileChoice : ObservableObject
    {
        /// <summary>
        /// Name is fixed and matched against BroadcastProfile.Name; only IsActive changes
        /// afterwards.
        /// </summary>
        public ProfileChoice(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>Profil actif : son anneau d'accent s'affiche dans la liste.</summary>
        [ObservableProperty]
        private bool _isActive;
    }

    /// <summary>Mémorise l'accent dans les réglages puis l'applique aux ressources de l'app.</summary>
    public void SetAccent(string? accent)
    {
        // Settings are loaded, changed and saved again; an accent that ThemeService.Parse rejects
        // is stored as null, which clears the custom accent instead of saving bad text.
        var settings = _repository.LoadSettings();
        settings.AccentColor = ThemeService.Parse(accent) is { } ? accent!.Trim() : null;
        _repository.SaveSettings(settings);
        ThemeService.Apply(settings.AccentColor, LicenseManager.Current.IsPremium);
    }

    /// <summary>Nombre de sons hors studio.</summary>
    [ObservableProperty]
    private int _allSoundsCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSingleDetail))]
    private SoundClipViewModel? _selectedClip;

    /// <summary>
    /// Starts at the enum's default value; ApplySort runs on every change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanReorder))]
    private SortOption _selectedSort;

    partial void OnSelectedSortChanged(SortOption value) => ApplySort();

    /// <summary>Vrai quand la vue affiche un board : la grille est ordonnable à la souris.</summary>
    public bool IsBoardSelected => SelectedCategory.StartsWith(BoardEntry.BoardKeyPrefix);

    /// <summary>Le réordonnancement est libre : ordre du board, non filtré, tous sons visibles.</summary>
    public bool CanReorder =>
        IsBoardSelected
        && SelectedSort == SortOption.BoardOrder
        && string.IsNullOrWhiteSpace(SearchText);

    /// <summary>Déplace un son glissé sur sa case cible et persiste l'ordre du board.</summary>
    public void MoveInBoard(SoundClipViewModel dragged, SoundClipViewModel target)
    {
        // Reordering is only allowed when the visible order is the board's full list order, so
        // list indexes match what the user sees.
        if (!CanReorder || GetBoardForKey(SelectedCategory) is not { } board) return;

        // The dragged clip takes the target's index: with [A,B,C,D], A onto C gives from 0 and to
        // 2, so after removal [B,C,D] and insertion [B,C,A,D]; D onto B gives [A,D,B,C].
        int from = board.SoundClipIds.IndexOf(dragged.Id);
        int to = board.SoundClipIds.IndexOf(target.Id);
        if (from < 0 || to < 0 || from == to) return;

        board.SoundClipIds.RemoveAt(from);
        board.SoundClipIds.Insert(to, dragged.Id);
        // The new order is saved at once, then the view is refreshed so the board-order sort is
        // applied again.
        _repository.UpsertBoard(board);
        ClipsView.Refresh();
    }

    // --- Sélection multiple (édition en masse) ---------------------------------

    /// <summary>Vrai quand plusieurs sons sont sélectionnés (carrousel ou panneau multi).</summary>
    public bool IsMultiSelection => SelectionCount > 1;

    /// <summary>Le panneau de détails montre un seul son (carrousel non multi).</summary>
    public bool ShowSingleDetail => SelectedClip is not null && SelectionCount <= 1;

    /// <summary>
    /// Only shown once two or more sounds are selected, through IsMultiSelection.
    /// </summary>
    public string SelectionTitle => $"{SelectionCount} sons sélectionnés";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMultiSelection), nameof(ShowSingleDetail), nameof(SelectionTitle))]
    private int _selectionCount;

    /// <summary>
    /// Replaced as a whole by SetSelection; the bulk commands act on whatever it holds.
    /// </summary>
    private List<SoundClipViewModel> _selection = new();

    /// <summary>Catégorie saisie pour ranger d'un coup les sons sélectionnés.</summary>
    [ObservableProperty]
    private string _bulkCategory = string.Empty;

    /// <summary>Reçoit la sélection actuelle du carrousel, pour les actions en masse.</summary>
    public void SetSelection(IEnumerable<SoundClipViewModel> clips)
    {
        // ToList takes a snapshot, so later changes to the caller's enumerable do not change the
        // bulk targets.
        _selection = clips.ToList();
        SelectionCount = _selection.Count;
    }

    [RelayCommand]
    private void ApplyBulkCategory()
    {
        // Surrounding spaces are trimmed; an empty name shows a hint and changes nothing.
        var category = BulkCategory.Trim();
        if (category.Length == 0)
        {
            InfoDialogWindow.Show(Application.Current.MainWindow, "Catégorie",
                "Écris d'abord le nom de la catégorie où ranger ces sons.");
            return;
        }

        // Each clip is saved on its own, then categories are rebuilt once for the whole batch.
        foreach (var clip in _selection)
        {
            clip.Category = category;
            _repository.UpsertClip(clip.Model);
        }

        // The input is cleared only after a successful move.
        BulkCategory = string.Empty;
        RebuildCategories();
        ClipsView.Refresh();
    }

    [RelayCommand]
    private void SetBulkFavorite(string favorite)
    {
        // The command parameter arrives as text; bool.Parse accepts "True" or "False" in any case
        // and throws FormatException on anything else.
        bool value = bool.Parse(favorite);
        foreach (var clip in _selection.ToArray())
            clip.IsFavorite = value;
    }

    [RelayCommand]
    private void AddSelectionToBoard()
    {
        // Snapshot of the selection; with nothing selected the picker is not opened.
        var clips = _selection.ToArray();
        if (clips.Length == 0) return;

        // Boards déjà connus : « Ajouter » coche ceux qui contiennent déjà toute la
        // sélection, pour pouvoir les retirer ensemble.
        var already = _boardModels
            .Where(b => clips.All(c => b.SoundClipIds.Contains(c.Id)))
            .Select(b => b.Id)
            .ToHashSet();
        // Boards that already hold every selected clip are pre-checked. A board holding only some
        // of them starts unchecked and is not in the pre-checked set, so leaving it unchecked
        // removes nothing.
        var result = BoardPickerWindow.Show(Application.Current.MainWindow, $"{clips.Length} sons",
            _boardModels, already);
        if (result is null) return;

        // A new board receives the whole selection and joins _boardModels, so the loop below
        // visits it too; unless it is also checked, it is left as created.
        if (!string.IsNullOrWhiteSpace(result.NewBoardName))
        {
            var created = new Board { Name = result.NewBoardName };
            created.SoundClipIds.AddRange(clips.Select(c => c.Id));
            _repository.UpsertBoard(created);
            _boardModels.Add(created);
        }

        foreach (var board in _boardModels)
        {
            if (result.CheckedBoardIds.Contains(board.Id))
            {
                // Only ids missing from the board are appended, in selection order, so existing
                // board order is kept and no duplicates appear.
                board.SoundClipIds.AddRange(clips.Select(c => c.Id).Where(id => !board.SoundClipIds.Contains(id)));
                _repository.UpsertBoard(board);
            }
            else if (already.Contains(board.Id))
            {
                // A board that held the whole selection and was unchecked loses all of the
                // selected clips at once.
                board.SoundClipIds.RemoveAll(id => clips.Any(c => c.Id == id));
                _repository.UpsertBoard(board);
            }
        }

        RebuildBoards();
    }


    [RelayCommand]
    private void RemoveSelectionFromBoard()
    {
        // Only works while a board is shown; in any other view the command does nothing.
        if (GetBoardForKey(SelectedCategory) is not { } board) return;

        board.SoundClipIds.RemoveAll(id => _selection.Any(c => c.Id == id));
        _repository.UpsertBoard(board);
        RebuildBoards();
    }


    [RelayCommand]
    private void DeleteSelection()
    {
        // Falls back to the single selected clip when no multi-selection was passed.
        var clips = _selection.ToArray();
        if (clips.Length == 0 && SelectedClip is not null) clips = new[] { SelectedClip };
        if (clips.Length == 0) return;

        // One clip goes through DeleteClip, which asks its own confirmation and rebuilds the
        // lists.
        if (clips.Length == 1)
        {
            DeleteClip(clips[0]);
            return;
        }

        if (!InfoDialogWindow.Confirm(Application.Current.MainWindow, "Supprimer ces sons",
                $"Supprimer définitivement ces {clips.Length} sons de Oblezo ? Cette action est irréversible.",
                confirmText: "Supprimer"))
            return;

        // RemoveClip does not rebuild the lists, so categories and boards are rebuilt once after
        // the loop.
        foreach (var clip in clips) RemoveClip(clip);
        RebuildCategories();
        RebuildBoards();
    }


    /// <summary>Titre de l'en-tête : la catégorie ou le board sélectionné et le nombre de sons.</summary>
    public string HeaderCountText
    {
        get
        {
            // Counts by walking the filtered view, so it matches what is shown; callers must raise
            // the change after every refresh because the view does not. Zero and one both use the
            // singular, as in "Favoris — 0 son", and three gives "3 sons".
            int count = ClipsView.Cast<object>().Count();
            string name = SelectedCategory switch
            {
                AllCategoriesKey => "Tous les sons",
                FavoritesKey => "Favoris",
                _ when SelectedCategory.StartsWith(BoardEntry.BoardKeyPrefix) =>
                    Boards.FirstOrDefault(b => b.Key == SelectedCategory)?.Name ?? "Board",
                _ => SelectedCategory
            };
            return $"{name} — {count} {(count > 1 ? "sons" : "son")}";
        }
    }

    private void ApplySort()
    {
        // The default view of an ObservableCollection in WPF is a ListCollectionView, which allows
        // a custom comparer.
        var collection = (ListCollectionView)ClipsView;

        // A board-order comparer overrides SortDescriptions; if BoardOrder is set but no board
        // matches the key, the code falls through to a name sort.
        if (SelectedSort == SortOption.BoardOrder && GetBoardForKey(SelectedCategory) is { } board)
        {
            collection.CustomSort = new BoardOrderComparer(board.SoundClipIds);
            return;
        }

        // The comparer is cleared before the sort descriptions are reset, otherwise the old board
        // order would still be applied.
        collection.CustomSort = null;
        collection.SortDescriptions.Clear();

        // Both duration options sort on the nested path Model.Duration, and every other option
        // sorts by Name; only DurationDescending sorts in descending order.
        string property = SelectedSort switch
        {
            SortOption.DurationAscending or SortOption.DurationDescending => nameof(SoundClipViewModel.Model) + "." + nameof(SoundClip.Duration),
            _ => nameof(SoundClipViewModel.Name)
        };
        var direction = SelectedSort == SortOption.DurationDescending ? ListSortDirection.Descending : ListSortDirection.Ascending;
        collection.SortDescriptions.Add(new SortDescription(property, direction));
    }

    /// <summary>Fichiers audio acceptés quand on importe un dossier du poste dans Oblezo.</summary>
    public static readonly string[] SupportedAudioExtensions = { ".mp3", ".wav", ".ogg", ".flac", ".m4a" };

    [ObservableProperty]
    private double _masterVolumePercent;

    partial void OnMasterVolumePercentChanged(double value)
    {
        // Percent to fraction, so 80 becomes 0.8; applied to the engine at once and saved after
        // the debounce.
        _engine.SetMasterVolume(value / 100);
        SaveBroadcastSoon();
    }

    [ObservableProperty]
    private double _monitorVolumePercent = 100;

    partial void OnMonitorVolumePercentChanged(double value)
    {
        // Share of the sound sent to the speakers bus; same scaling and debounced save.
        _engine.SetBusShare(OutputBusKind.Speakers, value / 100);
        SaveBroadcastSoon();
    }

    [ObservableProperty]
    private double _broadcastVolumePercent = 100;

    partial void OnBroadcastVolumePercentChanged(double value)
    {
        // Share sent to the virtual cable bus; same scaling and debounced save.
        _engine.SetBusShare(OutputBusKind.VirtualCable, value / 100);
        SaveBroadcastSoon();
    }

    [ObservableProperty]
    private double _voiceVolumePercent = 100;

    partial void OnVoiceVolumePercentChanged(double value)
    {
        // Microphone passthrough level; same scaling and debounced save.
        _engine.SetMicPassthroughVolume(value / 100);
        SaveBroadcastSoon();
    }

    [ObservableProperty]
    private bool _duckingEnabled;

    partial void OnDuckingEnabledChanged(bool value)
    {
        // The current percent goes with the switch, because the engine takes both at once.
        _engine.SetDucking(value, DuckingPercent);
        SaveBroadcastSoon();
    }

    [ObservableProperty]
    private double _duckingPercent = 60;

    partial void OnDuckingPercentChanged(double value)
    {
        // The current switch goes with the new percent for the same reason.
        _engine.SetDucking(DuckingEnabled, value);
        SaveBroadcastSoon();
    }

    /// <summary>Niveau de la diffusion en cours (VU-mètre), de 0 à 1.</summary>
    [ObservableProperty]
    private double _broadcastLevel;

    /// <summary>Écoute de la diffusion sur le périphérique de monitoring.</summary>
    [ObservableProperty]
    private bool _listenToBroadcast;

    /// <summary>
    /// Forwarded to DeviceSettings only; this class does not save it.
    /// </summary>
    partial void OnListenToBroadcastChanged(bool value) => DeviceSettings.SetBroadcastListening(value);

    /// <summary>Profils de diffusion disponibles.</summary>
    public ObservableCollection<ProfileChoice> Profiles { get; } = new();

    /// <summary>
    /// Replaced through the field by LoadProfiles, and through the property by SelectProfile.
    /// </summary>
    [ObservableProperty]
    private string _activeProfile = "Jeu";

    /// <summary>Émule la touche « parler » du jeu tant qu'un son est diffusé.</summary>
    public KeyHolder PushToTalk { get; } = new();

    private readonly DispatcherTimer _pushToTalkReleaseTimer;

    private readonly DispatcherTimer _volumeSaveTimer;

    /// <summary>Vrai pendant l'application d'un profil par <see cref="SelectProfile"/> : les
    /// mises à jour ne doivent pas être remontées comme réglages manuels.</summary>
    private bool _applyingProfile;

    /// <summary>Touche émulée pendant la diffusion (null = pas de touche, le jeu détecte seul).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PushToTalkText), nameof(HasPushToTalkKey))]
    private HotkeyBinding? _pushToTalkKey;

    /// <summary>Texte affiché sous le réglage parler.</summary>
    public const string NoPushToTalkText = "Aucune (le jeu détecte ma voix tout seul)";

    /// <summary>
    /// Falls back to the "no key" text when no binding is set; during recording it shows the
    /// placeholder prompt.
    /// </summary>
    public string PushToTalkText => PushToTalkKey?.DisplayText ?? NoPushToTalkText;

    /// <summary>Vrai si une touche « parler » est réglée.</summary>
    public bool HasPushToTalkKey => PushToTalkKey is { ScanCode: > 0 };

    /// <summary>Maintient la touche du jeu tant que la pile diffuse.</summary>
    private void UpdatePushToTalk()
    {
        // Only a key with a scan code above zero counts, so the recording placeholder is never
        // held. Called after each start, stop, end of playback and profile change.
        var key = PushToTalkKey;
        if (key is { ScanCode: > 0 } && IsBroadcastingSound)
        {
            // Les sons de la pile s'enchaînent sans trou : on annule l'éventuel
            // relâchement en attente pour ne pas couper la gâchette du jeu entre deux.
            _pushToTalkReleaseTimer.Stop();
            // Holding is re-requested on each call while sound goes out; any pending release is
            // cancelled first.
            PushToTalk.Hold(key);
            return;
        }

        // Nothing is broadcasting any more but the key is still down: the release is scheduled 250
        // ms later, and restarting the timer resets that delay.
        if (PushToTalk.IsHolding)
        {
            // Fin de flux ou de lecture : le jeu encaisse encore le son — on relâche
            // quelques centaines de millisecondes plus tard.
            _pushToTalkReleaseTimer.Stop();
            _pushToTalkReleaseTimer.Start();
        }
    }

    /// <summary>Relâche aussitôt la touche « parler » si plus rien n'est diffusé.</summary>
    internal void FlushPushToTalk()
    {
        _pushToTalkReleaseTimer.Stop();
        // The broadcast state is checked again at tick time, so a sound started during the delay
        // keeps the key held.
        if (!IsBroadcastingSound) PushToTalk.Release();
    }

    [RelayCommand]
    private void RecordPushToTalkKey()
    {
        // Enregistrement global : on laisse le jeu recevoir sa propre touche de maintien.
        var previous = PushToTalkKey;
        // The placeholder has no scan code, so HasPushToTalkKey is false and PersistBroadcast
        // keeps the stored key while recording runs.
        PushToTalkKey = new HotkeyBinding { DisplayText = "Appuie sur la touche du jeu… (Échap : annuler)" };

        // Events are forwarded so the game still gets the key being captured. On capture, any held
        // key is released before the new binding is set and saved; on cancel, the previous binding
        // comes back.
        _hotkeyManager.BeginRecording(binding => OnUi(() =>
        {
            PushToTalk.Release();
            PushToTalkKey = binding;
            PersistBroadcast();
        }), () => OnUi(() => PushToTalkKey = previous), forwardEvents: true);
    }

    [RelayCommand]
    private void RemovePushToTalkKey()
    {
        // Any capture in progress is stopped before the key is cleared and the cleared state is
        // saved.
        _hotkeyManager.CancelRecording();
        PushToTalk.Release();
        PushToTalkKey = null;
        PersistBroadcast();
    }

    /// <summary>Filtre de la vue : catégorie (ou favoris, ou board) et recherche.</summary>
    private bool FilterClip(object? obj)
    {
        // Anything that is not a clip view-model is hidden.
        if (obj is not SoundClipViewModel clip) return false;

        // Favourites include studio clips, a board key shows only the ids in the matching board
        // (nothing if the board is gone), and a named category needs an exact, case-sensitive
        // match.
        bool categoryMatch = SelectedCategory switch
        {
            AllCategoriesKey => clip.Category != StudioCategory,
            FavoritesKey => clip.IsFavorite,
            _ when SelectedCategory.StartsWith(BoardEntry.BoardKeyPrefix) =>
                _boardModels.FirstOrDefault(b => BoardEntry.BoardKeyPrefix + b.Id == SelectedCategory)?.SoundClipIds.Contains(clip.Id) == true,
            _ => clip.Category == SelectedCategory
        };

        // Empty or whitespace-only search shows everything; otherwise name or tags must contain
        // the text, ignoring case.
        bool searchMatch = string.IsNullOrWhiteSpace(SearchText)
                           || clip.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase)
                           || clip.TagsText.Contains(SearchText, StringComparison.OrdinalIgnoreCase);

        return categoryMatch && searchMatch;
    }

    // --- Commandes --------------------------------------------------------------

    [RelayCommand]
    private async Task ImportSounds()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Importer des sons dans Oblezo",
            Filter = "Fichiers audio (*.mp3;*.wav;*.ogg;*.flac;*.m4a)|*.mp3;*.wav;*.ogg;*.flac;*.m4a",
            Multiselect = true
        };
        // ShowDialog returns a nullable bool; both cancel and close give something other than
        // true.
        if (dialog.ShowDialog() != true) return;

        await ImportFilesAsync(dialog.FileNames);
    }

    /// <summary>
    /// Copie et charge une liste de fichiers (import manuel ou import de dossier).
    /// Les fichiers abîmés sont ignorés et listés, le reste est bien importé :
    /// on ne blâme pas tout un lot pour deux sons illisibles.
    /// </summary>
    public async Task ImportFilesAsync(IReadOnlyList<string> filePaths)
    {
        // The folder is read once, so all files of a batch land in the same place even if
        // SoundsFolder changes during the import; CreateDirectory does nothing when the folder
        // exists.
        var soundsFolder = SoundsFolder;
        Directory.CreateDirectory(soundsFolder);

        var owner = Application.Current.MainWindow;
        var progress = new ImportProgressWindow { Owner = owner };
        progress.Show();

        var failures = new List<string>();
        // Files are imported one after another; after each await the code is back on the UI
        // thread, where the repository and Clips are updated.
        for (int i = 0; i < filePaths.Count; i++)
        {
            var sourcePath = filePaths[i];
            progress.SetProgress(i, filePaths.Count, Path.GetFileName(sourcePath));

            // Le décodage complet (analyse de la durée et de la forme d'onde) se fait hors
            // du thread UI : sinon l'interface se fige pendant tout l'import d'un gros lot.
            var (clip, failed) = await Task.Run(() => ImportSingleFile(sourcePath, soundsFolder));

            // A null clip marks a failed file; its name is added to the summary and the loop moves
            // on.
            if (clip is not null)
            {
                _repository.UpsertClip(clip);
                // Freshly imported clips have no hotkey, so nothing is registered.
                AddClipViewModel(clip, registerHotkey: false);
            }
            else
            {
                failures.Add(Path.GetFileName(sourcePath));
            }
        }

        // The progress window is closed before the category rebuild and before any warning dialog.
        progress.SetProgress(filePaths.Count, filePaths.Count, string.Empty);
        progress.Close();

        RebuildCategories();

        if (failures.Count > 0)
        {
            InfoDialogWindow.Show(owner, "Import incomplet",
                $"{failures.Count} fichier(s) n'ont pas pu être importés :",
                kind: DialogKind.Warning, items: failures);
        }
    }

    /// <summary>Copie, décode et mesure un fichier ; renvoie null si le décodage est impossible.</summary>
    private static (SoundClip? Clip, bool Failed) ImportSingleFile(string sourcePath, string soundsFolder)
    {
        // The copy is stored under a new GUID with the original extension, so identical file names
        // never clash; the display name still comes from the source file. The method is static and
        // touches no instance state, so it can run on the thread pool.
        var storedName = $"{Guid.NewGuid()}{Path.GetExtension(sourcePath)}";
        var destinationPath = Path.Combine(soundsFolder, storedName);

        try
        {
            File.Copy(sourcePath, destinationPath);

            // Decoding and measuring use the copy, not the source file.
            using var reader = AudioFileFactory.Open(destinationPath);
            // The Media Foundation duration is preferred, and the reader's TotalTime is kept as a
            // fallback.
            var duration = GetAccurateDuration(destinationPath, reader.TotalTime);

            var clip = new SoundClip
            {
                Name = Path.GetFileNameWithoutExtension(sourcePath),
                FilePath = destinationPath,
                Duration = duration,
                WaveformPeaks = WaveformAnalyzer.ComputePeaks(reader.Source, duration, 200)
            };

            return (clip, false);
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException
                                       or NotSupportedException or InvalidOperationException or IOException
                                       or FormatException or InvalidDataException or UnauthorizedAccessException)
        {
            // For the listed exception types the partial copy is deleted, and an error during that
            // deletion is ignored; any other exception type leaves the filter and propagates to
            // the await in ImportFilesAsync.
            if (File.Exists(destinationPath))
            {
                try { File.Delete(destinationPath); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
            return (null, true);
        }
    }

    [RelayCommand]
    private void ClearAllSounds()
    {
        // An empty library needs no confirmation and nothing happens.
        if (Clips.Count == 0) return;

        if (!InfoDialogWindow.Confirm(Application.Current.MainWindow, "Vider la bibliothèque",
                $"Supprimer définitivement les {Clips.Count} sons de Oblezo ? Cette action est irréversible.",
                confirmText: "Tout supprimer"))
        {
            return;
        }

        // Stopping everything first leaves no tracked voices for RemoveClip to stop one by one.
        StopAllPlayback();

        // The loop runs over a copy because RemoveClip removes items from Clips.
        foreach (var clip in Clips.ToArray())
            RemoveClip(clip);

        SelectedClip = null;
        RebuildCategories();
        RebuildBoards();
    }

    private void RemoveClip(SoundClipViewModel clip)
    {
        // The voice is stopped and the hotkey unregistered before the data goes, so neither can
        // act on a deleted clip.
        StopClip(clip);
        _hotkeyManager.UnregisterHotkey(clip.Id);
        _engine.ForgetSound(clip.Model.FilePath);
        // The record goes first. In the loop below, List.Remove inside the Where predicate both
        // removes the id and selects the board, so only boards that really held the clip are saved
        // again.
        _repository.DeleteClip(clip.Id);
        // Un son supprimé ne doit plus alimenter les boards où il figurait encore.
        foreach (var board in _boardModels.Where(b => b.SoundClipIds.Remove(clip.Id)))
            _repository.UpsertBoard(board);
        // Categories and boards are not rebuilt here; each caller does it once after all its
        // removals.
        Clips.Remove(clip);

        // The file is deleted last, and a failure there does not undo the removal above.
        if (File.Exists(clip.Model.FilePath))
        {
            try
            {
                File.Delete(clip.Model.FilePath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Un fichier encore verrouillé ou protégé ne doit pas bloquer la suppression de l'entrée en base.
            }
        }
    }

    [RelayCommand]
    private void StopAll()
    {
        StopAllPlayback();
    }

    [RelayCommand]
    private void ShowSoundboard() => CurrentView = AppView.Soundboard;

    [RelayCommand]
    private void ShowStudio() => CurrentView = AppView.Studio;

    [RelayCommand]
    private void ShowVoice() => CurrentView = AppView.Voice;

    [RelayCommand]
    private void ShowConsole() => CurrentView = AppView.Console;

    [RelayCommand]
    private void OpenInStudio(SoundClipViewModel clip)
    {
        // The studio opens the clip's existing file under its current name, and the view switches
        // afterwards.
        Studio.LoadExistingClip(clip.Model.FilePath, clip.Name);
        CurrentView = AppView.Studio;
    }

    /// <summary>Un son créé depuis le studio (du zéro) entre dans la bibliothèque.</summary>
    private void OnStudioSoundCreated(SoundClip clip)
    {
        // Studio sounds are saved, shown and counted like imports, with no hotkey.
        _repository.UpsertClip(clip);
        AddClipViewModel(clip, registerHotkey: false);
        RebuildCategories();
    }

    /// <summary>
    /// Durée mesurée par Media Foundation ; si le fichier n'y est pas décodable,
    /// on garde la mesure de base.
    /// </summary>
    private static TimeSpan GetAccurateDuration(string filePath, TimeSpan fallback)
    {
        // Opens the file a second time with MediaFoundationReader; only the three listed exception
        // types fall back, and any other error propagates to ImportSingleFile's filter.
        try
        {
            using var reader = new MediaFoundationReader(filePath);
            return reader.TotalTime;
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException
                                       or NotSupportedException or InvalidOperationException)
        {
            return fallback;
        }
    }

    private void AddClipViewModel(SoundClip clip, bool registerHotkey)
    {
        // The persist callback saves the clip and rebuilds categories, since a renamed category or
        // a favourite flag changes the counts; live volume goes straight to the engine by clip id.
        var vm = new SoundClipViewModel(
            clip,
            persist: clip => PersistClip(clip),
            onLiveVolumeChanged: (id, volume) => _engine.SetLiveVolume(id, volume));

        Clips.Add(vm);

        if (registerHotkey && clip.Hotkey is not null)
        {
            // The hotkey callback captures this view-model, so it keeps working after re-sorting
            // or filtering.
            _hotkeyManager.RegisterHotkey(clip.Id, clip.Hotkey, () => TriggerFromHotkey(vm));
        }
    }

    private void PersistClip(SoundClip clip)
    {
        _repository.UpsertClip(clip);
        RebuildCategories();
    }

    private void RebuildCategories()
    {
        // The selection is remembered first because Categories.Clear can make the bound selection
        // disappear.
        string currentSelection = SelectedCategory;
        Categories.Clear();

        // Groups by category name, ordered by the default string comparison; the studio category
        // gets an entry like any other.
        foreach (var group in Clips.GroupBy(c => c.Category).OrderBy(g => g.Key))
            Categories.Add(new CategoryEntry(group.Key, group.Key, group.Count()));

        FavoritesCount = Clips.Count(c => c.IsFavorite);
        AllSoundsCount = Clips.Count(c => c.Category != StudioCategory);

        bool isBoardKey = currentSelection.StartsWith(BoardEntry.BoardKeyPrefix);
        // The selection is kept for favourites, any board key or a category that still exists;
        // otherwise it falls back to all sounds, for example once the last clip leaves a category
        // that was being shown.
        SelectedCategory = currentSelection is FavoritesKey || isBoardKey
                           || Categories.Any(c => c.Key == currentSelection)
            ? currentSelection
            : AllCategoriesKey;

        OnPropertyChanged(nameof(HeaderCountText));
    }

    private void RebuildBoards()
    {
        Boards.Clear();
        // Boards are listed by name. The count only includes ids that still match a loaded clip,
        // so a board holding five ids, one of them deleted, shows 4.
        foreach (var board in _boardModels.OrderBy(b => b.Name))
        {
            int count = board.SoundClipIds.Count(id => Clips.Any(c => c.Id == id));
            Boards.Add(new BoardEntry(board.Id, board.Name, count));
        }

        // Board membership only affects the filter while a board is shown, so other views are not
        // refreshed.
        if (SelectedCategory.StartsWith(BoardEntry.BoardKeyPrefix))
            ClipsView.Refresh();

        OnPropertyChanged(nameof(HeaderCountText));
    }

    private void SaveBroadcastSoon()
    {
        // Stop then Start restarts the 400 ms wait from zero.
        _volumeSaveTimer.Stop();
        _volumeSaveTimer.Start();
    }

    /// <summary>Enregistre les réglages de diffusion, et les reporte dans le profil actif.</summary>
    private void PersistBroadcast()
    {
        // Settings are loaded, changed and saved again, and percents are turned back into 0–1
        // fractions.
        var settings = _repository.LoadSettings();
        settings.MasterVolume = MasterVolumePercent / 100;
        settings.MonitorVolume = MonitorVolumePercent / 100;
        settings.BroadcastVolume = BroadcastVolumePercent / 100;
        settings.MicPassthroughVolume = VoiceVolumePercent / 100;
        settings.DuckingEnabled = DuckingEnabled;
        settings.DuckingPercent = DuckingPercent;
        // While a key is being recorded, the placeholder leaves the saved key as it is.
        settings.PushToTalkKey = HasPushToTalkKey ? PushToTalkKey
            : PushToTalkKey is null ? null : settings.PushToTalkKey;
        // The active profile name is saved so LoadProfiles can select it on the next launch.
        settings.ActiveBroadcastProfile = ActiveProfile;

        // The active profile takes the same values, plus the passthrough switch from
        // DeviceSettings; the master volume is stored only globally. With no profile of that name,
        // only the global settings change.
        var profile = settings.BroadcastProfiles.FirstOrDefault(p => p.Name == ActiveProfile);
        if (profile is not null)
        {
            profile.MonitorVolume = settings.MonitorVolume;
            profile.BroadcastVolume = settings.BroadcastVolume;
            profile.VoiceVolume = settings.MicPassthroughVolume;
            profile.MicPassthrough = DeviceSettings.MicPassthroughEnabled;
            profile.DuckingEnabled = DuckingEnabled;
            profile.DuckingPercent = DuckingPercent;
            profile.PushToTalkKey = settings.PushToTalkKey;
        }

        _repository.SaveSettings(settings);
    }

    /// <summary>Charge les profils de diffusion ; crée les profils par défaut au premier lancement.</summary>
    private void LoadProfiles(AppSettings settings)
    {
        // On first launch three profiles are created: "Jeu" copies the current settings, and the
        // other two use fixed values. The settings are reloaded before they are changed and saved.
        if (settings.BroadcastProfiles.Count == 0)
        {
            settings = _repository.LoadSettings();
            settings.BroadcastProfiles = new List<BroadcastProfile>
            {
                new()
                {
                    Name = "Jeu",
                    MonitorVolume = settings.MonitorVolume,
                    BroadcastVolume = settings.BroadcastVolume,
                    VoiceVolume = settings.MicPassthroughVolume,
                    MicPassthrough = settings.MicPassthroughEnabled,
                    DuckingEnabled = settings.DuckingEnabled,
                    DuckingPercent = settings.DuckingPercent,
                    PushToTalkKey = settings.PushToTalkKey
                },
                new()
                {
                    Name = "Vocal",
                    MonitorVolume = 0.8,
                    BroadcastVolume = 0.7,
                    MicPassthrough = true,
                    DuckingEnabled = true,
                    DuckingPercent = 60
                },
                new()
                {
                    Name = "Stream",
                    MonitorVolume = 1,
                    BroadcastVolume = 1,
                    MicPassthrough = false,
                    DuckingEnabled = false
                }
            };
            settings.ActiveBroadcastProfile = "Jeu";
            _repository.SaveSettings(settings);
        }

        // Written to the field, without notification during construction; an unknown saved name
        // falls back to the first profile, and the list is never empty at this point.
        _activeProfile = settings.BroadcastProfiles.Any(p => p.Name == settings.ActiveBroadcastProfile)
            ? settings.ActiveBroadcastProfile
            : settings.BroadcastProfiles[0].Name;

        foreach (var profile in settings.BroadcastProfiles)
            Profiles.Add(new ProfileChoice(profile.Name) { IsActive = profile.Name == _activeProfile });
    }

    [RelayCommand]
    private void SelectProfile(ProfileChoice choice)
    {
        // Picking the active profile does nothing.
        if (choice.Name == ActiveProfile) return;

        // Any pending debounced save is written first, so unsaved slider moves go into the profile
        // being left.
        _volumeSaveTimer.Stop();
        PersistBroadcast();

        // The target is read from freshly loaded settings; if its name is unknown, nothing beyond
        // that save happens.
        var profile = _repository.LoadSettings().BroadcastProfiles.FirstOrDefault(p => p.Name == choice.Name);
        if (profile is null) return;

        // The flag only silences the MicPassthroughEnabled handler; each volume and ducking setter
        // still pushes its value to the engine and restarts the save timer. Setters whose value
        // does not change run no handler.
        _applyingProfile = true;
        try
        {
            // Any key capture is stopped and the held key released, so the old profile's key is
            // not left down.
            _hotkeyManager.CancelRecording();
            PushToTalk.Release();
            ActiveProfile = profile.Name;
            MonitorVolumePercent = profile.MonitorVolume * 100;
            BroadcastVolumePercent = profile.BroadcastVolume * 100;
            VoiceVolumePercent = profile.VoiceVolume * 100;
            DuckingPercent = profile.DuckingPercent;
            DuckingEnabled = profile.DuckingEnabled;
            PushToTalkKey = profile.PushToTalkKey;
            DeviceSettings.MicPassthroughEnabled = profile.MicPassthrough;
        }
        finally
        {
            _applyingProfile = false;
        }

        // Moves the active ring to the selected entry.
        foreach (var entry in Profiles)
            entry.IsActive = entry.Name == ActiveProfile;

        // The setters above restarted the save timer, so it is stopped again and everything is
        // saved once now; push-to-talk is then re-evaluated with the new key.
        _volumeSaveTimer.Stop();
        PersistBroadcast();
        UpdatePushToTalk();
    }

    private void TriggerFromHotkey(SoundClipViewModel clip)
    {
        // Posted to the UI thread because the playback maps and view-models are only changed
        // there.
        OnUi(() =>
        {
            // While a board is shown, only its clips react to their hotkey; this is how several
            // sounds sharing a shortcut are told apart.
            if (SelectedCategory.StartsWith(BoardEntry.BoardKeyPrefix)
                && (GetBoardForKey(SelectedCategory) is not { } board
                    || !board.SoundClipIds.Contains(clip.Id)))
            {
                return;
            }

            // A hotkey always restarts: a running voice is stopped at once, ignoring the clip's
            // own stop behaviour, and a new voice is started.
            if (_activeVoiceByClip.TryGetValue(clip.Id, out var voiceId))
            {
                _engine.StopVoice(voiceId, StopBehavior.StopImmediately);
                UntrackVoice(clip.Id, voiceId);
            }

            StartPlaying(clip, fromHotkey: true);
        });
    }

    [RelayCommand]
    private void TogglePlay(SoundClipViewModel clip)
    {
        // A second click stops the clip with its own StopBehavior instead of restarting it.
        if (_activeVoiceByClip.TryGetValue(clip.Id, out var voiceId))
        {
            _engine.StopVoice(voiceId, clip.Model.StopBehavior);
            UntrackVoice(clip.Id, voiceId);
            clip.IsPlaying = false;
        }
        else
        {
            StartPlaying(clip, fromHotkey: false);
        }
    }

    private void StartPlaying(SoundClipViewModel clip, bool fromHotkey)
    {
        Guid voiceId;
        try
        {
            // Every exception is caught; the filter on fromHotkey chooses between a silent error
            // label and a warning dialog.
            voiceId = _engine.PlaySound(clip.Model);
        }
        catch (Exception) when (fromHotkey)
        {
            // Pas de message : l'utilisateur n'attend pas de dialogue en pleine partie.
            var missing = !File.Exists(clip.Model.FilePath);
            // The label tells a missing file apart from one that exists but cannot be played.
            clip.ErrorText = missing ? MissingFileText : UnreadableFileText;
            clip.IsPlaying = false;
            return;
        }
        catch (Exception)
        {
            // Décodable mais refusé par le périphérique (fréquence/canaux) ou fichier illisible :
            // on le dit au lieu d'avoir l'air de ne rien faire.
            var missing = !File.Exists(clip.Model.FilePath);
            var message = missing
                ? $"Le fichier de « {clip.Name} » n'existe plus sur ce PC. Supprime ce son puis importe-le à nouveau."
                : $"Le fichier de « {clip.Name} » ne peut pas être lu : il est peut-être abîmé. Supprime ce son puis importe-le à nouveau.";
            clip.ErrorText = missing ? MissingFileText : UnreadableFileText;
            clip.IsPlaying = false;
            InfoDialogWindow.Show(Application.Current.MainWindow, "Lecture impossible", message,
                kind: DialogKind.Warning);
            return;
        }

        // Only after a successful start is the error label cleared and the voice added to all
        // three maps.
        clip.ErrorText = string.Empty;
        _activeVoiceByClip[clip.Id] = voiceId;
        _clipByVoice[voiceId] = clip;
        _voiceStartedAt[clip.Id] = DateTime.UtcNow;
        clip.IsPlaying = true;
        // The latest started clip becomes the now-playing one.
        NowPlayingClip = clip;
        UpdatePushToTalk();
    }

    private void UntrackVoice(Guid clipId, Guid voiceId)
    {
        // All three maps are cleaned together, so TickProgress never finds half an entry.
        _activeVoiceByClip.Remove(clipId);
        _clipByVoice.Remove(voiceId);
        _voiceStartedAt.Remove(clipId);

        // The clip's progress bar is reset, if the clip is still loaded.
        var clip = Clips.FirstOrDefault(c => c.Id == clipId);
        if (clip is not null) clip.Progress = 0;

        // When the now-playing clip stops, another still-tracked clip takes its place, or null
        // when none remain.
        if (NowPlayingClip?.Id == clipId)
            NowPlayingClip = _clipByVoice.Values.LastOrDefault();
    }

    private void OnVoicePlaybackEnded(object? sender, Guid voiceId)
    {
        // Dispatcher.Invoke runs the update synchronously on the UI thread; an unknown voice id,
        // such as one already untracked by a stop, skips straight to the push-to-talk check.
        Application.Current.Dispatcher.Invoke(() =>
        {
            if (_clipByVoice.TryGetValue(voiceId, out var clip))
            {
                clip.IsPlaying = false;
                UntrackVoice(clip.Id, voiceId);
            }
            UpdatePushToTalk();
        });
    }

    [RelayCommand]
    private void StopClip(SoundClipViewModel clip)
    {
        // IsPlaying is cleared even when no voice was tracked.
        if (_activeVoiceByClip.TryGetValue(clip.Id, out var voiceId))
        {
            _engine.StopVoice(voiceId, clip.Model.StopBehavior);
            UntrackVoice(clip.Id, voiceId);
        }
        clip.IsPlaying = false;
    }

    private void StopAllPlayback()
    {
        // The engine stops every voice, then the local state is cleared in bulk instead of one
        // voice at a time.
        _engine.StopAll();
        foreach (var clip in Clips)
        {
            clip.IsPlaying = false;
            clip.Progress = 0;
        }
        _activeVoiceByClip.Clear();
        _clipByVoice.Clear();
        _voiceStartedAt.Clear();
        NowPlayingClip = null;
        // With nothing left playing, this schedules the push-to-talk release.
        UpdatePushToTalk();
    }

    [RelayCommand]
    private void SelectClip(SoundClipViewModel clip) => SelectedClip = clip;

    [RelayCommand]
    private void SelectFavorites() => SelectedCategory = FavoritesKey;

    [RelayCommand]
    private void SelectAllSounds() => SelectedCategory = AllCategoriesKey;

    [RelayCommand]
    private void SelectBoard(BoardEntry board)
    {
        // Board entries supply their own key, which OnSelectedCategoryChanged recognises by its
        // prefix.
        SelectedCategory = board.Key;
    }

    [RelayCommand]
    private void CreateBoard()
    {
        // A cancelled or blank name creates nothing.
        var name = PromptDialogWindow.Ask(Application.Current.MainWindow, "Nommer le nouveau board", "");
        if (string.IsNullOrWhiteSpace(name)) return;

        var board = new Board { Name = name };
        _repository.UpsertBoard(board);
        _boardModels.Add(board);
        // Boards are rebuilt before the selection changes so the header can find the new board's
        // name.
        RebuildBoards();
        SelectedCategory = BoardEntry.BoardKeyPrefix + board.Id;
    }

    [RelayCommand]
    private void RenameBoard(BoardEntry board)
    {
        // The new name is only saved when the board still exists, the name is not blank and it
        // differs from the current one; it is not trimmed.
        var boardModel = _boardModels.FirstOrDefault(b => b.Id == board.Id);
        var newName = PromptDialogWindow.Ask(Application.Current.MainWindow, "Renommer le board", board.Name);
        if (boardModel is null || string.IsNullOrWhiteSpace(newName) || newName == boardModel.Name) return;

        boardModel.Name = newName;
        _repository.UpsertBoard(boardModel);
        RebuildBoards();
    }

    [RelayCommand]
    private void DeleteBoard(BoardEntry board)
    {
        // Only the board is deleted, and its clips stay in the library.
        if (!InfoDialogWindow.Confirm(Application.Current.MainWindow, "Supprimer ce board",
                $"Supprimer le board « {board.Name} » ? Les sons qu'il contient ne seront pas supprimés de Oblezo.",
                confirmText: "Supprimer"))
            return;

        _repository.DeleteBoard(board.Id);
        _boardModels.RemoveAll(b => b.Id == board.Id);
        RebuildBoards();

        // A view showing the deleted board falls back to all sounds.
        if (SelectedCategory == board.Key)
            SelectedCategory = AllCategoriesKey;
    }

    [RelayCommand]
    private void ManageBoardsForClip(SoundClipViewModel clip)
    {
        // Same picker rules as for a multi-selection, applied to one clip.
        var alreadyIn = _boardModels.Where(b => b.SoundClipIds.Contains(clip.Id)).Select(b => b.Id).ToHashSet();
        var result = BoardPickerWindow.Show(Application.Current.MainWindow, clip.Name, _boardModels, alreadyIn);
        if (result is null) return;

        if (!string.IsNullOrWhiteSpace(result.NewBoardName))
        {
            var created = new Board { Name = result.NewBoardName };
            created.SoundClipIds.Add(clip.Id);
            _repository.UpsertBoard(created);
            _boardModels.Add(created);
        }

        foreach (var board in _boardModels)
        {
            bool shouldContain = result.CheckedBoardIds.Contains(board.Id);
            bool currentlyContains = board.SoundClipIds.Contains(clip.Id);

            // The clip is added only where it is missing, and removed only from boards that held
            // it when the picker opened.
            if (shouldContain && !currentlyContains)
            {
                board.SoundClipIds.Add(clip.Id);
                _repository.UpsertBoard(board);
            }
            else if (!shouldContain && alreadyIn.Contains(board.Id))
            {
                board.SoundClipIds.Remove(clip.Id);
                _repository.UpsertBoard(board);
            }
        }

        RebuildBoards();
    }

    /// <summary>
    /// Board keys are the prefix followed by the Guid's default text form; any key without the
    /// prefix gives null.
    /// </summary>
    public Board? GetBoardForKey(string key)
        => key.StartsWith(BoardEntry.BoardKeyPrefix) ? _boardModels.FirstOrDefault(b => BoardEntry.BoardKeyPrefix + b.Id == key) : null;

    [RelayCommand]
    private void RemoveFromCurrentBoard(SoundClipViewModel clip)
    {
        // Only acts while a board is shown; the clip itself stays in the library.
        if (GetBoardForKey(SelectedCategory) is not { } board) return;

        board.SoundClipIds.Remove(clip.Id);
        _repository.UpsertBoard(board);
        RebuildBoards();
    }

    [RelayCommand]
    private void DeleteClip(SoundClipViewModel clip)
    {
        // Nothing is removed unless the user confirms; the lists are rebuilt afterwards.
        if (!InfoDialogWindow.Confirm(Application.Current.MainWindow, "Supprimer ce son",
                $"Supprimer définitivement « {clip.Name} » de Oblezo ? Cette action est irréversible.",
                confirmText: "Supprimer")) return;

        RemoveClip(clip);
        RebuildCategories();
        RebuildBoards();
    }

    /// <summary>Les trois raccourcis confondus ; un Ctrl + Num4 ne doit servir qu'à un seul réglage.</summary>
    private (Guid Owner, string Name, HotkeyBinding Binding)[] GlobalHotkeys() =>
        new[]
        {
            (_micRecordHotkeyOwnerId, "Enregistrement Micro", MicRecordHotkey),
            (_systemRecordHotkeyOwnerId, "Enregistrement Système", SystemRecordHotkey),
            (_stopAllHotkeyOwnerId, "Tout arrêter", StopAllHotkey)
        };

    /// <summary>
    /// Placeholder shown while a key is being captured, for global shortcuts and per-sound
    /// shortcuts alike.
    /// </summary>
    private const string RecordingPrompt = "Appuie sur une touche… (Échap : annuler)";

    /// <summary>
    /// Shared recorder for the three global shortcuts. The previous binding is read before the
    /// placeholder is set, so a cancel or a conflict can restore it. The get, set and save
    /// delegates let each caller target its own property and settings field.
    /// </summary>
    private void RecordGlobalHotkey(
        Guid ownerId,
        Func<HotkeyBinding> get,
        Action<HotkeyBinding> set,
        Action<AppSettings, HotkeyBinding> save,
        Action onTriggered)
    {
        var previous = get();
        set(new HotkeyBinding { DisplayText = RecordingPrompt });

        _hotkeyManager.BeginRecording(binding => OnUi(() =>
        {
            // Dialogs open over whichever window is active, such as a settings window, and fall
            // back to the main window.
            var window = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                         ?? Application.Current.MainWindow;

            // Conflicts are checked in this order: other global shortcuts (the owner itself is
            // skipped, so re-recording the same combination is allowed), then every sound's
            // hotkey, then the Voice workshop.
            var conflict = GlobalHotkeys()
                .Where(g => g.Owner != ownerId && HotkeyManager.SameCombo(g.Binding, binding))
                .Select(g => g.Name)
                .Concat(Clips.Where(c => HotkeyManager.SameCombo(c.Model.Hotkey, binding)).Select(c => $"le son « {c.Name} »"))
                .FirstOrDefault()
                       ?? Voice.VoiceUsing(binding, Guid.Empty);

            // On conflict the previous binding is shown again, and nothing is registered or saved.
            if (conflict is not null)
            {
                set(previous);
                InfoDialogWindow.Show(window, "Raccourci déjà pris",
                    $"{binding.DisplayText} est déjà utilisé par {conflict}. Choisis une autre combinaison.",
                    kind: DialogKind.Warning);
                return;
            }

            set(binding);
            // The handler is registered before the settings are saved.
            _hotkeyManager.RegisterHotkey(ownerId, binding, onTriggered);

            var settings = _repository.LoadSettings();
            save(settings, binding);
            _repository.SaveSettings(settings);
        }), () => OnUi(() => set(previous)), forwardEvents: false);
    }

    /// <summary>
    /// Each command passes its owner id, its property, its settings field and the action its
    /// shortcut triggers.
    /// </summary>
    [RelayCommand]
    private void RecordMicRecordHotkey() =>
        RecordGlobalHotkey(
            _micRecordHotkeyOwnerId,
            () => MicRecordHotkey,
            b => MicRecordHotkey = b,
            (s, b) => s.MicRecordHotkey = b,
            ToggleMicRecordingIfPremium);

    [RelayCommand]
    private void RecordSystemRecordHotkey() =>
        RecordGlobalHotkey(
            _systemRecordHotkeyOwnerId,
            () => SystemRecordHotkey,
            b => SystemRecordHotkey = b,
            (s, b) => s.SystemRecordHotkey = b,
            ToggleSystemRecordingIfPremium);

    [RelayCommand]
    private void RecordStopAllHotkey() =>
        RecordGlobalHotkey(
            _stopAllHotkeyOwnerId,
            () => StopAllHotkey,
            b => StopAllHotkey = b,
            (s, b) => s.StopAllHotkey = b,
            () => OnUi(StopAllPlayback));

    [RelayCommand]
    private void RecordHotkey(SoundClipViewModel clip)
    {
        // The prompt replaces the clip's hotkey text until ShowSavedHotkey puts back what the
        // model holds.
        clip.HotkeyText = RecordingPrompt;

        _hotkeyManager.BeginRecording(binding => OnUi(() =>
        {
            // A sound deleted while its shortcut was being recorded stays deleted.
            if (!Clips.Contains(clip)) return;
            // Global and Voice conflicts block the new binding; a clash with other sounds only
            // warns, because a board can still tell them apart.
            var window = Application.Current.MainWindow;

            // Un raccourci est propre à chaque action : un même Ctrl + Num 1 ne peut
            // pas déclencher deux sons sans le vouloir.
            var globalOwner = GlobalHotkeys().FirstOrDefault(g => HotkeyManager.SameCombo(g.Binding, binding));
            if (globalOwner.Name is not null)
            {
                clip.ShowSavedHotkey();
                InfoDialogWindow.Show(window, "Raccourci déjà pris",
                    $"{binding.DisplayText} sert déjà à « {globalOwner.Name} » (voir les Réglages). Choisis une autre combinaison.",
                    kind: DialogKind.Warning);
                return;
            }

            // De même avec l'atelier Voix.
            var voiceOwner = Voice.VoiceUsing(binding, Guid.Empty);
            if (voiceOwner is not null)
            {
                clip.ShowSavedHotkey();
                InfoDialogWindow.Show(window, "Raccourci déjà pris",
                    $"{binding.DisplayText} sert déjà à {voiceOwner} (atelier Voix). Choisis une autre combinaison.",
                    kind: DialogKind.Warning);
                return;
            }

            // Même raccourci, plusieurs sons : ils se lancent alors tous ensemble — on
            // signale le piège.
            var others = Clips.Where(c => c != clip && HotkeyManager.SameCombo(c.Model.Hotkey, binding))
                              .Select(c => c.Name).ToList();
            if (others.Count > 0
                && !InfoDialogWindow.Confirm(window, "Raccourci déjà utilisé",
                    $"{binding.DisplayText} lance déjà « {string.Join(" », « ", others)} ». "
                    + "Avec le même raccourci, ces sons se lanceront ensemble, sauf dans un board qui n'en contient qu'un.",
                    confirmText: "Utiliser quand même"))
            {
                clip.ShowSavedHotkey();
                return;
            }

            // The model is saved before the hotkey is registered; the handler captures this clip.
            clip.Model.Hotkey = binding;
            _repository.UpsertClip(clip.Model);
            clip.ShowSavedHotkey();
            _hotkeyManager.RegisterHotkey(clip.Id, binding, () => TriggerFromHotkey(clip));
        }), () => OnUi(() => clip.ShowSavedHotkey()), forwardEvents: false);
    }

    [RelayCommand]
    private void RemoveHotkey(SoundClipViewModel clip)
    {
        // Any capture is stopped first, then the registration and the saved binding are cleared,
        // and the label is refreshed from the model.
        _hotkeyManager.CancelRecording();
        _hotkeyManager.UnregisterHotkey(clip.Id);
        clip.Model.Hotkey = null;
        _repository.UpsertClip(clip.Model);
        clip.ShowSavedHotkey();
    }

    [ObservableProperty]
    private bool _virtualCableAvailable;

    [ObservableProperty]
    private string _virtualCableStatusText = string.Empty;

    private void UpdateVirtualCableBanner()
    {
        // The banner depends only on whether DeviceSettings found a virtual cable driver.
        var driver = DeviceSettings.DetectedVirtualCable;
        VirtualCableAvailable = driver is not null;
        VirtualCableStatusText = driver is not null
            ? "Micro virtuel Oblezo actif."
            : "Le micro virtuel Oblezo n'est pas encore installé — installe-le pour que Discord et tes jeux puissent entendre tes sons.";
    }

    [RelayCommand]
    private async Task RefreshVirtualCableStatus()
    {
        // Remet à jour la liste des périphériques : un micro virtuel installé après
        // l'ouverture doit pouvoir être repéré.
        DeviceSettings.RefreshDevices();
        // Devices are listed again before the options reload, so a driver installed while the app
        // is open can be found; the banner is updated last.
        await DeviceSettings.LoadBroadcastOptionsAsync();
        UpdateVirtualCableBanner();
    }
}
