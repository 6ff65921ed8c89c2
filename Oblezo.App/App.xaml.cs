/*
 * Starts the WPF application and chooses one of three paths from the command line: a one-shot
 * VB-CABLE install, a self-test run whose result file path follows "--selftest", or a normal
 * start. A normal start takes a session-wide named mutex, and a later launch only signals the
 * running instance to come to the front. Before any service exists, a startup update check can end
 * the run. The repository, device discovery, audio engine and hotkey manager are then built and
 * handed to the main view model. OnExit disposes them and, only after a completed normal start,
 * releases the lock and hands off to the updater.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;
using NAudio.CoreAudioApi;
using Oblezo.App.Services;
using Oblezo.App.ViewModels;
using Oblezo.App.Views;
using Oblezo.Audio;
using Oblezo.Core.Models;
using Oblezo.Input;
using Oblezo.Persistence;

namespace Oblezo.App;

public partial class App : Application
{
    /// <summary>
    /// Assigned in OnStartup; OnExit reaches them through null-conditional calls because startup
    /// can return before any of them are set.
    /// </summary>
    private AudioEngine _engine = null!;
    private DeviceDiscoveryService _deviceDiscovery = null!;
    private HotkeyManager _hotkeyManager = null!;
    private LibraryRepository _repository = null!;
    private MainViewModel _mainViewModel = null!;
    /// <summary>
    /// A non-null value switches the whole startup into self-test mode: no single-instance lock, a
    /// temporary library, muted output buses and an exit code instead of a normal session.
    /// </summary>
    private string? _selfTestResult;
    private static readonly string DiagLogPath =
        Path.Combine(Path.GetTempPath(), "oblezo_diag.log");

    /// <summary>
    /// The Local\ prefix scopes the mutex and the show event to the current Windows session.
    /// </summary>
    private const string InstanceName = @"Local\QualaLix.Oblezo";
    private Mutex? _instanceLock;
    private EventWaitHandle? _showSignal;
    /// <summary>
    /// Set only once a normal start has finished, so OnExit can tell a full session from a second
    /// instance or an early return.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Guards against nesting: the warning dialog pumps messages, so another dispatcher exception
    /// could otherwise open a second dialog on top of the first.
    /// </summary>
    private bool _reportingError;

    /// <summary>
    /// Indique s'il faut relancer Oblezo une fois la mise à jour installée
    /// (sinon l'application reste fermée, voir <see cref="OnExit"/>).
    /// </summary>
    public static bool RelaunchAfterUpdate { get; set; }

    private static void Log(string message) =>
        File.AppendAllText(DiagLogPath, $"{DateTime.Now:HH:mm:ss.fff} {message}{Environment.NewLine}");

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Checked before the instance lock, so the install mode can run while Oblezo is already
        // open.
        if (e.Args.Contains("--install-vbcable", StringComparer.OrdinalIgnoreCase))
        {
            RunVbCableInstallAndExit();
            return;
        }

        int selfTestIndex = Array.FindIndex(e.Args, a => a.Equals("--selftest", StringComparison.OrdinalIgnoreCase));
        // For arguments "--selftest out.txt" the index is 0 and the result path is "out.txt"; if
        // "--selftest" is the last argument there is no path, and a normal start follows.
        _selfTestResult = selfTestIndex >= 0 && selfTestIndex + 1 < e.Args.Length ? e.Args[selfTestIndex + 1] : null;

        if (_selfTestResult == null)
        {
            // initiallyOwned is true, so firstInstance is false whenever another process already
            // holds the name.
            _instanceLock = new Mutex(true, InstanceName, out bool firstInstance);
            _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\QualaLix.Oblezo.Show");

            // A second launch wakes the first instance and leaves; _started stays false, so its
            // OnExit skips both the mutex release and the update install.
            if (!firstInstance)
            {
                _instanceLock = null;
                _showSignal.Set();
                Shutdown();
                return;
            }

            var showListener = _showSignal;
            // Background thread so it never keeps the process alive; each Set on the auto-reset
            // event wakes exactly one WaitOne, and the window call is marshalled to the UI thread.
            new Thread(() =>
            {
                try
                {
                    while (showListener.WaitOne())
                    {
                        Dispatcher.BeginInvoke(() => (MainWindow as MainWindow)?.BringToFront());
                    }
                }
                catch (ObjectDisposedException) { }
            })
            { IsBackground = true, Name = "Oblezo.SingleInstance" }.Start();
        }

        // Truncating here, after the second-instance exit, keeps a second launch from wiping the
        // running instance's log.
        File.WriteAllText(DiagLogPath, string.Empty);
        Log("OnStartup begin");

        DispatcherUnhandledException += (_, args) =>
        {
            Log("DispatcherUnhandledException: " + args.Exception);
            // In self-test mode the failure is appended to the result file and the process exits
            // with code 2, distinct from the scenario's own failure code 1.
            if (_selfTestResult != null)
            {
                File.AppendAllText(_selfTestResult, "ÉCHEC  exception non gérée : " + args.Exception + Environment.NewLine);
                args.Handled = true;
                Shutdown(2);
                return;
            }

            // Une erreur inattendue ne doit pas tuer l'utilisateur en plein live : l'appli reste
            // vivante, et il peut signaler le bug sans rien avoir noté.
            args.Handled = true;
            if (_reportingError)
            {
                return;
            }

            _reportingError = true;
            try
            {
                InfoDialogWindow.Show(
                    MainWindow is { IsVisible: true } ? MainWindow : null,
                    "Un problème est survenu",
                    "Oblezo a rencontré une erreur imprévue et continue de fonctionner. Si cela se reproduit, utilise « Signaler un bug » et décris ce que tu faisais à ce moment-là.",
                    DialogKind.Warning,
                    null);
            }
            catch (Exception)
            {
                MessageBox.Show(args.Exception.Message, "Oblezo");
            }
            finally
            {
                _reportingError = false;
            }
        };
        // Only logs: this event cannot stop the process from terminating.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Log("AppDomain UnhandledException: " + args.ExceptionObject);

        // Runs on every normal start; a self-test only exercises it when
        // OBLEZO_TEST_STARTUP_UPDATE is exactly "1".
        if (_selfTestResult == null || Environment.GetEnvironmentVariable("OBLEZO_TEST_STARTUP_UPDATE") == "1")
        {
            // La fenêtre principale n'est pas encore créée : sinon fermer la fenêtre de mise à jour,
            // seule ouverte, arrêterait l'application. Le mode d'arrêt précédent est rétabli juste
            // après si on continue.
            var shutdownMode = ShutdownMode;
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var updateLaunched = UpdateSplashWindow.Run();
            Log(updateLaunched ? "Mise à jour lancée au démarrage : fermeture" : "Démarrage : pas de mise à jour à installer");
            if (updateLaunched)
            {
                // The lock is released and cleared here because _started is still false, so OnExit
                // will not release it.
                _instanceLock?.ReleaseMutex();
                _instanceLock?.Dispose();
                _instanceLock = null;
                Shutdown();
                return;
            }
            ShutdownMode = shutdownMode;
        }

        try
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string folder = Path.Combine(appData, "Oblezo");
            if (_selfTestResult != null)
            {
                // The "N" format gives 32 hex digits without hyphens, so each self-test gets its
                // own folder and never touches the real library.
                folder = Path.Combine(Path.GetTempPath(), "oblezo-selftest-" + Guid.NewGuid().ToString("N"));
                MainViewModel.SoundsFolder = Path.Combine(folder, "Sounds");
            }

            // Sonaria est devenu Oblezo : la bibliothèque est reprise telle quelle
            // (même base SQLite, mêmes fichiers).
            string sonariaFolder = Path.Combine(appData, "Sonaria");
            bool adoptedSonaria = false;
            // The old folder is only moved when the new one does not exist yet, so an existing
            // Oblezo library is never overwritten.
            if (_selfTestResult == null && Directory.Exists(sonariaFolder) && !Directory.Exists(folder))
            {
                try
                {
                    Directory.Move(sonariaFolder, folder);
                    adoptedSonaria = true;
                    Log("Dossier Sonaria repris dans Oblezo");
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Dossier encore verrouillé : nouvelle tentative au démarrage suivant.
                    Log("Reprise du dossier Sonaria impossible : " + ex.Message);
                }
            }

            // Creates the folder if needed; it is a no-op when the folder already exists.
            Directory.CreateDirectory(folder);

            _repository = new LibraryRepository(Path.Combine(folder, "library.db"));
            Log("Repository created");
            if (adoptedSonaria)
            {
                // Runs only after a successful move; the repository receives the old and new
                // folders, and the count it returns is logged.
                int moved = _repository.RelocateClips(sonariaFolder, folder);
                Log($"{moved} son(s) déplacé(s) vers le dossier Oblezo");
            }
            _deviceDiscovery = new DeviceDiscoveryService();
            Log("DeviceDiscoveryService created");
            _engine = new AudioEngine();
            Log("AudioEngine created");
            _hotkeyManager = new HotkeyManager();
            Log("HotkeyManager created");

            // Saved back so later settings loads through the repository, including those passed to
            // the self-test, also see both buses off.
            var settings = _repository.LoadSettings();
            if (_selfTestResult != null)
            {
                // Ne jamais entendre un clip capturé dans le vrai monde pendant l'auto-test.
                settings.SpeakersBusEnabled = false;
                settings.VirtualCableBusEnabled = false;
                _repository.SaveSettings(settings);
            }

            // In self-test mode no speakers device is looked up or bound.
            var speakers = _selfTestResult == null ? _deviceDiscovery.GetDefaultSpeakersDevice() : null;
            Log("Default speakers device: " + (speakers?.FriendlyName ?? "none"));
            if (speakers != null)
            {
                _engine.SetBusDevice(OutputBusKind.Speakers, _deviceDiscovery.GetDevice(speakers.Id));
                Log("Speakers bus configured");
            }

            // The view model receives all four services, so they must exist before this line.
            var viewModel = new MainViewModel(_engine, _deviceDiscovery, _hotkeyManager, _repository);
            _mainViewModel = viewModel;
            Log("MainViewModel created");
            var mainWindow = new MainWindow { DataContext = viewModel };
            Log("MainWindow constructed");
            MainWindow = mainWindow;

            if (_selfTestResult != null)
            {
                // The window is shown without taking focus so a self-test run does not interrupt
                // the desktop.
                mainWindow.ShowActivated = false;
                mainWindow.Show();
                // Queued on the dispatcher, so the scenario starts after OnStartup returns; any
                // non-zero scenario result becomes exit code 1.
                _ = Dispatcher.InvokeAsync(async () =>
                {
                    int exit = await SoundboardSelfTest.RunAsync(
                        viewModel, mainWindow, folder, _selfTestResult,
                        _repository.LoadSettings, _repository.SaveSettings);
                    mainWindow.QuitNow();
                    Shutdown(exit == 0 ? 0 : 1);
                });
                return;
            }

            // Hotkeys, licence refresh and update checks start only after the window is up and
            // _started is set.
            mainWindow.Show();
            _started = true;
            Log("MainWindow.Show() called");
            _hotkeyManager.Start();
            Log("HotkeyManager started");
            // Rafraîchissement de la licence en arrière-plan.
            LicenseManager.Current.StartAutoRefresh();
            // Vérification de mise à jour en arrière-plan, sans masquer l'application.
            SelfUpdate.Start();
        }
        catch (Exception ex)
        {
            Log("FATAL in OnStartup: " + ex);
            MessageBox.Show(ex.ToString(), "Oblezo - Erreur fatale au démarrage");
            // Rethrown after logging and the message box.
            throw;
        }
    }

    private void RunVbCableInstallAndExit()
    {
        try
        {
            // Blocks on the async download because the application shuts down right after,
            // whatever the outcome.
            VirtualCableInstaller.DownloadAndLaunchInstallerAsync().GetAwaiter().GetResult();
        }
        catch
        {
            // VB-CABLE déja installé ou téléchargement impossible : on ferme silencieusement,
            // le bus reste simplement désactivé côté application.
        }
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Services are disposed before the exit path is chosen, so every path releases them.
        _mainViewModel?.PushToTalk.Dispose();
        _mainViewModel?.Studio.Dispose();
        _mainViewModel?.DeviceSettings.RestoreSystemDefaultMicOnExit();
        _hotkeyManager?.Dispose();
        _engine?.Dispose();
        _deviceDiscovery?.Dispose();
        _repository?.Dispose();

        if (_selfTestResult != null)
        {
            // Pas d'échec d'IO ne doit masquer le résultat du scénario.
            try { Directory.Delete(Path.GetDirectoryName(MainViewModel.SoundsFolder)!, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            base.OnExit(e);
            return;
        }

        if (!_started)
        {
            // Deuxième instance : bibliothèque, moteur audio et raccourcis restent tenus par la première.
            base.OnExit(e);
            return;
        }

        // Reached only after a completed normal start, so this instance holds the mutex; it is
        // released before the pending update is installed.
        _instanceLock?.ReleaseMutex();
        // Installe la mise à jour éventuelle, puis relance Oblezo si RelaunchAfterUpdate est vrai.
        SelfUpdate.Install(RelaunchAfterUpdate);
        base.OnExit(e);
    }
}
