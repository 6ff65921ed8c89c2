/*
 * Connects the audio engine's two output buses (speakers and virtual cable) to devices taken from
 * saved settings and user choices, and while broadcasting switches the Windows default recording
 * device to the matching cable capture device. The constructor applies the saved buses at once.
 * LoadBroadcastOptionsAsync and Load rebuild the device lists with _loading set, so the change
 * hooks do nothing until the lists are complete. Most hooks then go through ApplyAndSave, which
 * loads settings, pushes devices to the engine and the studio, and saves. The settings field
 * OriginalDefaultRecordingDeviceId is shared by ApplySystemDefaultMic and
 * RestoreSystemDefaultMicOnExit: it is set on the first switch to the cable and cleared when the
 * original device is given back.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NAudio.CoreAudioApi;
using Oblezo.Audio;
using Oblezo.Core.Models;
using Oblezo.Persistence;
using Oblezo.App.Services;
using Oblezo.App.Views;

namespace Oblezo.App.ViewModels;

/// <summary>
/// Pilote la configuration des deux bus de sortie : choix de l'appareil, activation,
/// et détection du virtual cable.
/// </summary>
public sealed partial class DeviceSettingsViewModel : ObservableObject
{
    /// <summary>
    /// Id of the placeholder entry at the head of each device list; NullIfDefault,
    /// ResolveRenderDevice and the IsNullOrEmpty checks treat it the same as a missing id.
    /// </summary>
    public const string DefaultDeviceId = "";

    private readonly AudioEngine _engine;
    private readonly DeviceDiscoveryService _deviceDiscovery;
    private readonly LibraryRepository _repository;
    private readonly StudioViewModel _studio;
    /// <summary>
    /// True while lists are rebuilt. ApplyAndSave, OnSelectedBroadcastOptionChanged,
    /// OnMicPassthroughEnabledChanged and OnVoiceMonitorVolumePercentChanged return early while it
    /// is set; the other statements in OnSelectedMicrophoneDeviceChanged and
    /// OnIsVoiceMonitoringChanged still run.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// The generated properties call the matching On…Changed hooks at the end of the class whenever
    /// a new value is assigned.
    /// </summary>
    [ObservableProperty] private bool _speakersEnabled = true;
    [ObservableProperty] private OutputDeviceInfo? _selectedSpeakerDevice;
    [ObservableProperty] private bool _broadcastEnabled = true;
    [ObservableProperty] private OutputDeviceInfo? _selectedBroadcastDevice;
    [ObservableProperty] private BroadcastOption? _selectedBroadcastOption;
    [ObservableProperty] private OutputDeviceInfo? _selectedMicrophoneDevice;
    [ObservableProperty] private OutputDeviceInfo? _selectedSystemCaptureDevice;
    [ObservableProperty] private bool _micPassthroughEnabled;
    [ObservableProperty] private bool _isVoiceMonitoring;
    [ObservableProperty] private double _voiceMonitorVolumePercent = 100;

    public ObservableCollection<OutputDeviceInfo> SpeakerDevices { get; } = new();
    public ObservableCollection<OutputDeviceInfo> BroadcastDevices { get; } = new();
    /// <summary>Options de diffusion proposées : ne pas diffuser, détection automatique, puis chaque sortie.</summary>
    public ObservableCollection<BroadcastOption> BroadcastOptions { get; } = new();

    /// <summary>Appareil de capture proposé pour le transfert du micro dans le virtual cable.</summary>
    public ObservableCollection<OutputDeviceInfo> MicrophoneDevices { get; } = new();

    /// <summary>Sortie dont le son système est capturé pour être mixé.</summary>
    public ObservableCollection<OutputDeviceInfo> SystemCaptureDevices { get; } = new();

    [ObservableProperty] private bool _isInstallingVirtualCable;

    public DeviceSettingsViewModel(AudioEngine engine, DeviceDiscoveryService deviceDiscovery, LibraryRepository repository, StudioViewModel studio)
    {
        _engine = engine;
        _deviceDiscovery = deviceDiscovery;
        _repository = repository;
        _studio = studio;
        ApplyStartupBuses();
    }

    private void ApplyStartupBuses()
    {
        var settings = _repository.LoadSettings();
        // Assigning the backing fields instead of the generated properties skips the change hooks,
        // so nothing is saved during construction; SpeakersEnabled and BroadcastEnabled below read
        // these values back.
        _speakersEnabled = settings.SpeakersBusEnabled;
        _broadcastEnabled = settings.VirtualCableBusEnabled;
        _studio.MicrophoneDeviceId = settings.MicrophoneDeviceId;
        _studio.SystemCaptureDeviceId = settings.SystemCaptureDeviceId;

        MMDevice? speakerDevice = null;
        if (SpeakersEnabled)
        {
            // A missing or unknown saved id makes TryGetDevice return null here, and the Windows
            // default speakers are used instead, looked up again by id to get an MMDevice.
            speakerDevice = _deviceDiscovery.TryGetDevice(settings.SpeakersDeviceId);
            if (speakerDevice is null)
            {
                var fallback = _deviceDiscovery.GetDefaultSpeakersDevice();
                if (fallback is not null) speakerDevice = _deviceDiscovery.TryGetDevice(fallback.Id);
            }
        }
        // A disabled bus, or one whose device could not be resolved, is given null.
        _engine.SetBusDevice(OutputBusKind.Speakers, speakerDevice);

        // Stored on the property so VirtualCableDetected reflects the devices present at startup.
        DetectedVirtualCable = _deviceDiscovery.FindVirtualCableDevice();
        MMDevice? broadcastDevice = null;
        if (BroadcastEnabled)
        {
            // A saved cable id takes priority; the detected cable is used only when that id does
            // not resolve.
            broadcastDevice = _deviceDiscovery.TryGetDevice(settings.VirtualCableDeviceId)
                ?? (DetectedVirtualCable is null ? null : _deviceDiscovery.TryGetDevice(DetectedVirtualCable.Id));
        }
        _engine.SetBusDevice(OutputBusKind.VirtualCable, broadcastDevice);

        _micPassthroughEnabled = settings.MicPassthroughEnabled;
        ApplyMicPassthrough();
        _voiceMonitorVolumePercent = settings.VoiceMonitorVolumePercent;
        // The percentage becomes a gain factor, for example 100 gives 1.0 and 50 gives 0.5.
        _engine.SetVoiceMonitorVolume((float)(_voiceMonitorVolumePercent / 100.0));
    }

    /// <summary>
    /// Recharge la liste des périphériques et les réglages sauvegardés — à appeler quand
    /// l'utilisateur arrive sur l'écran des sorties.
    /// </summary>
    public async Task LoadBroadcastOptionsAsync()
    {
        // Both enumerations run on the thread pool. After the await, execution continues on the
        // captured context, where the observable collections are updated.
        var (renderDevices, captureDevices) = await Task.Run(() =>
            (_deviceDiscovery.GetRenderDevices(), _deviceDiscovery.GetCaptureDevices()));

        var settings = _repository.LoadSettings();

        _loading = true;
        try
        {
            BroadcastOptions.Clear();
            // The order matters: index 0 turns broadcasting off and index 1 is the auto-detect
            // entry with the placeholder id. The selection below relies on both indexes.
            BroadcastOptions.Add(new BroadcastOption("Ne pas diffuser", null, IsDisabled: true));
            var autoDetect = new OutputDeviceInfo(DefaultDeviceId, "Oblezo (micro virtuel) — recommandé", false);
            BroadcastOptions.Add(new BroadcastOption(autoDetect.FriendlyName, autoDetect, false));
            // The count decides whether cable labels need the device name. With two cables, "Line
            // A (Driver X)" gets a label ending in "Line A", and with one cable both would read
            // the same.
            var cableCount = renderDevices.Count(d => d.IsVirtualCable);
            foreach (var device in renderDevices)
            {
                string label;
                if (device.IsVirtualCable)
                {
                    var name = device.FriendlyName.Split('(')[0].Trim();
                    label = cableCount > 1
                        ? $"Oblezo (micro virtuel) — {name}"
                        : "Oblezo (micro virtuel)";
                }
                else
                {
                    label = device.FriendlyName;
                }
                BroadcastOptions.Add(new BroadcastOption(label, device, false));
            }

            // With the bus enabled, the option whose device id equals the saved id is chosen. A
            // null saved id matches nothing, because the auto-detect id is empty rather than null,
            // so index 1 is used. Because _loading is set, this assignment does not change
            // BroadcastEnabled or SelectedBroadcastDevice.
            SelectedBroadcastOption = settings.VirtualCableBusEnabled
                ? BroadcastOptions.FirstOrDefault(o => !o.IsDisabled && o.Device?.Id == settings.VirtualCableDeviceId)
                  ?? BroadcastOptions[1]
                : BroadcastOptions[0];

            MicrophoneDevices.Clear();
            MicrophoneDevices.Add(new OutputDeviceInfo(DefaultDeviceId, "Microphone par défaut de Windows", false));
            foreach (var device in captureDevices) MicrophoneDevices.Add(device);
            SelectedMicrophoneDevice = MicrophoneDevices.FirstOrDefault(d => d.Id == settings.MicrophoneDeviceId)
                ?? MicrophoneDevices[0];

            SystemCaptureDevices.Clear();
            SystemCaptureDevices.Add(new OutputDeviceInfo(DefaultDeviceId, "Périphérique de sortie par défaut", false));
            foreach (var device in renderDevices) SystemCaptureDevices.Add(device);
            SelectedSystemCaptureDevice = SystemCaptureDevices.FirstOrDefault(d => d.Id == settings.SystemCaptureDeviceId)
                ?? SystemCaptureDevices[0];
        }
        finally
        {
            _loading = false;
        }

        // Résout le périphérique de diffusion pour basculer le micro par défaut de Windows.
        MMDevice? broadcastDeviceForMic = null;
        // An empty device id on the selected option means auto-detect, so the cable found now is
        // used in its place.
        if (SelectedBroadcastOption is { IsDisabled: false })
        {
            var broadcastId = string.IsNullOrEmpty(SelectedBroadcastOption.Device?.Id)
                ? _deviceDiscovery.FindVirtualCableDevice()?.Id
                : SelectedBroadcastOption.Device!.Id;
            broadcastDeviceForMic = string.IsNullOrEmpty(broadcastId)
                ? null
                : _deviceDiscovery.TryGetDevice(broadcastId);
        }

        // The device is resolved only so ApplySystemDefaultMic can read its name. It is disposed
        // right after because the engine never receives it.
        ApplySystemDefaultMic(settings, broadcastDeviceForMic);
        broadcastDeviceForMic?.Dispose();
        // Saving afterwards keeps any OriginalDefaultRecordingDeviceId written by
        // ApplySystemDefaultMic.
        _studio.MicrophoneDeviceId = settings.MicrophoneDeviceId ?? settings.OriginalDefaultRecordingDeviceId;
        _repository.SaveSettings(settings);
    }

    /// <summary>
    /// Dernier virtual cable détecté, mis à jour à chaque application des réglages.
    /// </summary>
    public OutputDeviceInfo? DetectedVirtualCable { get; private set; }

    /// <summary>
    /// This has no setter that raises notifications, so Load raises the change for it explicitly.
    /// </summary>
    public bool VirtualCableDetected => DetectedVirtualCable is not null;

    /// <summary>
    /// À appeler à la fermeture de l'app : restaure dans Windows la source d'enregistrement d'origine.
    /// </summary>
    public void RestoreSystemDefaultMicOnExit()
    {
        // A COMException from the switch is ignored below, and the recorded id is still cleared,
        // so the next start does not try the restore again.
        var settings = _repository.LoadSettings();
        var original = settings.OriginalDefaultRecordingDeviceId;
        // Null means Oblezo never switched the default, so there is nothing to give back.
        if (original is null)
        {
            return;
        }

        try
        {
            DefaultDeviceSwitcher.SetDefaultRecordingDevice(original);
        }
        catch (System.Runtime.InteropServices.COMException)
        {
        }

        settings.OriginalDefaultRecordingDeviceId = null;
        _repository.SaveSettings(settings);
    }

    /// <summary>
    /// Appelé depuis le toggle "Écouter la diffusion" : branche/débranche la copie du
    /// broadcast bus sur le périphérique des haut-parleurs.
    /// </summary>
    public void SetBroadcastListening(bool enabled)
    {
        // When listening is turned off, the engine receives null instead of a device.
        _engine.SetBroadcastMonitoring(enabled, enabled ? ResolveSpeakerDevice() : null);
    }

    /// <summary>
    /// Haut-parleurs configurés par l'utilisateur, avec repli sur le défaut Windows.
    /// </summary>
    private MMDevice? ResolveSpeakerDevice()
    {
        // Settings are read here rather than from SelectedSpeakerDevice, so this works even before
        // Load has filled the lists.
        var settings = _repository.LoadSettings();
        var device = _deviceDiscovery.TryGetDevice(settings.SpeakersDeviceId);
        if (device is null)
        {
            var fallback = _deviceDiscovery.GetDefaultSpeakersDevice();
            device = fallback is null ? null : _deviceDiscovery.TryGetDevice(fallback.Id);
        }

        return device;
    }

    private MMDevice? ResolveMicDevice()
    {
        // A non-empty selected id wins. Otherwise the recording device saved before the switch to
        // the cable is preferred to the current Windows default, because while broadcasting that
        // default is the cable itself.
        var micId = SelectedMicrophoneDevice?.Id is { Length: > 0 } selected
            ? selected
            : _repository.LoadSettings().OriginalDefaultRecordingDeviceId
              ?? _deviceDiscovery.GetDefaultRecordingDevice()?.Id;
        var device = string.IsNullOrEmpty(micId) ? null : _deviceDiscovery.TryGetDevice(micId);
        // A device whose name marks it as a virtual cable is rejected, as is an unresolved one, so
        // passthrough never takes its input from a cable.
        if (device is null || DeviceDiscoveryService.IsVirtualCableName(device.FriendlyName))
        {
            // Select is lazy, so TryGetDevice is called only until the first capture device that
            // resolves and is not a cable. Null results if there is none.
            device = _deviceDiscovery.GetCaptureDevices()
                .Select(d => _deviceDiscovery.TryGetDevice(d.Id))
                .FirstOrDefault(d => d is not null && !DeviceDiscoveryService.IsVirtualCableName(d.FriendlyName));
        }

        return device;
    }

    /// <summary>
    /// Passthrough is turned off by passing null; when it is on, the current microphone choice is
    /// resolved at each call.
    /// </summary>
    private void ApplyMicPassthrough() => _engine.SetMicPassthrough(MicPassthroughEnabled ? ResolveMicDevice() : null);

    private void ApplyAndSave()
    {
        // During list rebuilds the hooks arrive with partial selections. The single call at the
        // end of Load applies the final state instead.
        if (_loading) return;

        // Settings are loaded again on each call, so fields this method never writes, such as
        // MicPassthroughEnabled or VoiceMonitorVolumePercent, survive the save.
        var settings = _repository.LoadSettings();
        settings.SpeakersBusEnabled = SpeakersEnabled;
        settings.SpeakersDeviceId = NullIfDefault(SelectedSpeakerDevice);
        _engine.SetBusDevice(OutputBusKind.Speakers,
            SpeakersEnabled ? ResolveRenderDevice(SelectedSpeakerDevice, _deviceDiscovery.GetDefaultSpeakersDevice()) : null);

        settings.VirtualCableBusEnabled = BroadcastEnabled;
        settings.VirtualCableDeviceId = NullIfDefault(SelectedBroadcastDevice);
        // The cable is looked up again on each call, so the auto-detect placeholder follows
        // devices that appear or disappear.
        DetectedVirtualCable = _deviceDiscovery.FindVirtualCableDevice();
        var broadcastDevice = BroadcastEnabled
            ? ResolveRenderDevice(SelectedBroadcastDevice, DetectedVirtualCable)
            : null;
        _engine.SetBusDevice(OutputBusKind.VirtualCable, broadcastDevice);
        // This must run before the studio update and the save, because it can set or clear
        // OriginalDefaultRecordingDeviceId, which both of them read.
        ApplySystemDefaultMic(settings, broadcastDevice);

        settings.MicrophoneDeviceId = NullIfDefault(SelectedMicrophoneDevice);
        settings.SystemCaptureDeviceId = NullIfDefault(SelectedSystemCaptureDevice);

        // The studio receives null for "default", the same value that is persisted; while Windows
        // records from the cable, its microphone is the original default instead.
        _studio.MicrophoneDeviceId = settings.MicrophoneDeviceId ?? settings.OriginalDefaultRecordingDeviceId;
        _studio.SystemCaptureDeviceId = settings.SystemCaptureDeviceId;

        _repository.SaveSettings(settings);
    }

    /// <summary>
    /// For example, the placeholder with an empty id and a null selection both become null, so
    /// "default" is always persisted as null.
    /// </summary>
    private static string? NullIfDefault(OutputDeviceInfo? device)
        => string.IsNullOrEmpty(device?.Id) ? null : device!.Id;

    /// <summary>
    /// A placeholder or null selection uses the fallback's id. For the broadcast bus with no
    /// detected cable, both ids are missing and the result is null.
    /// </summary>
    private MMDevice? ResolveRenderDevice(OutputDeviceInfo? selected, OutputDeviceInfo? fallback)
    {
        var id = string.IsNullOrEmpty(selected?.Id) ? fallback?.Id : selected!.Id;
        return string.IsNullOrEmpty(id) ? null : _deviceDiscovery.TryGetDevice(id);
    }

    /// <summary>
    /// Fait transiter Windows sur notre capture virtual cable tant que le broadcast bus tourne,
    /// pour que n'importe quelle appli reçoive le mix de Oblezo automatiquement.
    /// </summary>
    private void ApplySystemDefaultMic(AppSettings settings, MMDevice? broadcastDevice)
    {
        // The switch happens only when the broadcast device's name identifies a cable and a
        // capture device matching that name exists. Any other case falls into the restore branch.
        var captureDevice = broadcastDevice is not null && DeviceDiscoveryService.IsVirtualCableName(broadcastDevice.FriendlyName)
            ? _deviceDiscovery.FindMatchingCaptureCableDevice(broadcastDevice.FriendlyName)
            : null;
        if (captureDevice is not null)
        {
            // The original device is recorded only once and never as a cable, so repeated calls
            // cannot replace it with the cable they switched to.
            if (string.IsNullOrEmpty(settings.OriginalDefaultRecordingDeviceId))
            {
                var current = _deviceDiscovery.GetDefaultRecordingDevice();
                if (current is not null && !DeviceDiscoveryService.IsVirtualCableName(current.FriendlyName))
                {
                    settings.OriginalDefaultRecordingDeviceId = current.Id;
                }
            }

            // A failed switch is ignored; the recorded original stays, so a later restore still
            // has a target.
            try
            {
                DefaultDeviceSwitcher.SetDefaultRecordingDevice(captureDevice.Id);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
            }
        }
        else
        {
            // Le broadcast est désactivé ou passé sur un autre bus — on rend la source d'origine à Windows.
            var original = settings.OriginalDefaultRecordingDeviceId;
            // The id is cleared even if the restore throws, so it is given back at most once.
            if (original is not null)
            {
                try
                {
                    DefaultDeviceSwitcher.SetDefaultRecordingDevice(original);
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                }

                settings.OriginalDefaultRecordingDeviceId = null;
            }
        }
    }

    /// <summary>
    /// Runs Load synchronously; unlike LoadBroadcastOptionsAsync, device enumeration happens on the
    /// calling thread.
    /// </summary>
    [RelayCommand]
    public void RefreshDevices() => Load();

    [RelayCommand]
    private async Task InstallVirtualCable()
    {
        // Set for the whole download and launch, and reset in finally whatever the outcome.
        IsInstallingVirtualCable = true;
        try
        {
            await VirtualCableInstaller.DownloadAndLaunchInstallerAsync();
            InfoDialogWindow.Show(
                System.Windows.Application.Current.MainWindow,
                "Installation du micro virtuel lancée",
                "Suis les instructions de l'installateur (VB-CABLE, le composant gratuit qui fait fonctionner le micro virtuel de Oblezo). Une fois terminé, redémarre ton ordinateur, puis reviens ici et clique sur « Réessayer ».",
                DialogKind.Info);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // L'utilisateur a annulé l'élévation UAC.
        }
        catch (System.Exception)
        {
            // Any failure other than the filtered Win32Exception above reaches this dialog; the
            // filtered catch must stay first for the silent case to apply.
            InfoDialogWindow.Show(
                System.Windows.Application.Current.MainWindow,
                "Installation impossible",
                "Oblezo n'a pas pu télécharger ou lancer l'installateur VB-CABLE. Vérifie ta connexion internet, ou installe-le manuellement depuis vb-audio.com.",
                DialogKind.Danger);
        }
        finally
        {
            IsInstallingVirtualCable = false;
        }
    }

    private void Load()
    {
        // Every property assignment below triggers its hook, and _loading keeps those hooks from
        // saving partial state.
        _loading = true;
        try
        {
            var render = _deviceDiscovery.GetRenderDevices();
            var capture = _deviceDiscovery.GetCaptureDevices();
            var settings = _repository.LoadSettings();

            SpeakerDevices.Clear();
            SpeakerDevices.Add(new OutputDeviceInfo(DefaultDeviceId, "Périphérique par défaut de Windows", false));
            foreach (var device in render) SpeakerDevices.Add(device);

            BroadcastDevices.Clear();
            BroadcastDevices.Add(new OutputDeviceInfo(DefaultDeviceId, "Détection automatique (VB-CABLE)", false));
            foreach (var device in render) BroadcastDevices.Add(device);

            MicrophoneDevices.Clear();
            MicrophoneDevices.Add(new OutputDeviceInfo(DefaultDeviceId, "Microphone par défaut de Windows", false));
            foreach (var device in capture) MicrophoneDevices.Add(device);

            SystemCaptureDevices.Clear();
            // The placeholder here is labelled for the speaker output, unlike the default-output
            // placeholder that LoadBroadcastOptionsAsync puts in the same list.
            SystemCaptureDevices.Add(new OutputDeviceInfo(DefaultDeviceId, "Même sortie que les haut-parleurs", false));
            foreach (var device in render) SystemCaptureDevices.Add(device);

            SpeakersEnabled = settings.SpeakersBusEnabled;
            SelectedSpeakerDevice = SpeakerDevices.FirstOrDefault(d => d.Id == settings.SpeakersDeviceId)
                ?? SpeakerDevices[0];

            BroadcastEnabled = settings.VirtualCableBusEnabled;
            SelectedBroadcastDevice = BroadcastDevices.FirstOrDefault(d => d.Id == settings.VirtualCableDeviceId)
                ?? BroadcastDevices[0];
            // Besides ApplyAndSave, this assignment's hook can restart passthrough or voice
            // monitoring even while _loading is set.
            SelectedMicrophoneDevice = MicrophoneDevices.FirstOrDefault(d => d.Id == settings.MicrophoneDeviceId)
                ?? MicrophoneDevices[0];
            SelectedSystemCaptureDevice = SystemCaptureDevices.FirstOrDefault(d => d.Id == settings.SystemCaptureDeviceId)
                ?? SystemCaptureDevices[0];
        }
        finally
        {
            _loading = false;
        }

        // One application of the complete selection, which also saves settings and refreshes
        // DetectedVirtualCable before its notification is raised.
        ApplyAndSave();
        OnPropertyChanged(nameof(VirtualCableDetected));
    }

    partial void OnSpeakersEnabledChanged(bool value) => ApplyAndSave();
    partial void OnSelectedSpeakerDeviceChanged(OutputDeviceInfo? value) => ApplyAndSave();
    partial void OnBroadcastEnabledChanged(bool value) => ApplyAndSave();
    partial void OnSelectedBroadcastDeviceChanged(OutputDeviceInfo? value) => ApplyAndSave();

    /// <summary>
    /// Maps one combined choice onto two properties. Each assignment runs ApplyAndSave, so the
    /// first save pairs the new enabled flag with the old device. The disabled option leaves the
    /// device null, which is saved as null.
    /// </summary>
    partial void OnSelectedBroadcastOptionChanged(BroadcastOption? value)
    {
        if (value is null || _loading) return;
        BroadcastEnabled = !value.IsDisabled;
        SelectedBroadcastDevice = value.Device;
    }

    /// <summary>
    /// Settings are saved first, then passthrough and voice monitoring, if active, are restarted
    /// with the newly resolved microphone.
    /// </summary>
    partial void OnSelectedMicrophoneDeviceChanged(OutputDeviceInfo? value)
    {
        ApplyAndSave();
        if (MicPassthroughEnabled) ApplyMicPassthrough();
        if (IsVoiceMonitoring) _engine.SetVoiceMonitoring(true, ResolveMicDevice(), ResolveSpeakerDevice());
    }

    partial void OnSelectedSystemCaptureDeviceChanged(OutputDeviceInfo? value) => ApplyAndSave();

    /// <summary>
    /// ApplyAndSave never writes this flag, so it is persisted here on its own.
    /// </summary>
    partial void OnMicPassthroughEnabledChanged(bool value)
    {
        if (_loading) return;
        ApplyMicPassthrough();
        var settings = _repository.LoadSettings();
        settings.MicPassthroughEnabled = value;
        _repository.SaveSettings(settings);
    }

    /// <summary>
    /// With no _loading check, this always reaches the engine; turning it off passes null for both
    /// devices.
    /// </summary>
    partial void OnIsVoiceMonitoringChanged(bool value)
        => _engine.SetVoiceMonitoring(value, value ? ResolveMicDevice() : null, value ? ResolveSpeakerDevice() : null);

    /// <summary>
    /// Scaled the same way as at startup, for example 75 gives a gain of 0.75, then persisted.
    /// </summary>
    partial void OnVoiceMonitorVolumePercentChanged(double value)
    {
        if (_loading) return;
        _engine.SetVoiceMonitorVolume((float)(value / 100.0));
        var settings = _repository.LoadSettings();
        settings.VoiceMonitorVolumePercent = value;
        _repository.SaveSettings(settings);
    }
}
