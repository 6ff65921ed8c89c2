using System.Windows;
using Oblezo.App.Services;
using Oblezo.App.ViewModels;

namespace Oblezo.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set once quitting is decided, so closing no longer asks whether to minimize.
    /// </summary>
    private bool _quitting;

    /// <summary>Created the first time the window goes to the tray.</summary>
    private TrayIconController? _tray;

    public MainWindow()
    {
        InitializeComponent();
        ShowAccountText();
        // The licence may change on a background refresh, so the text is marshalled to the window.
        LicenseManager.Current.PremiumChanged += (_, _) => Dispatcher.BeginInvoke(ShowAccountText);
    }

    private MainViewModel? ViewModel => DataContext as MainViewModel;

    /// <summary>Shows the window again (from the tray or a second launch) and brings it forward.</summary>
    public void BringToFront()
    {
        _tray?.Hide();
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // Topmost toggled once lifts the window above the others without keeping it there.
        Topmost = true;
        Topmost = false;
        Focus();
    }

    /// <summary>
    /// Closes the window and the application without asking. Closing the last window would shut
    /// the application down with exit code 0 at once; the shutdown is posted instead, so a caller
    /// that shuts down with its own code right after (the self-test) keeps it.
    /// </summary>
    public void QuitNow()
    {
        _quitting = true;
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        Close();
        Dispatcher.BeginInvoke(() => Application.Current.Shutdown());
    }

    /// <summary>
    /// Closing asks whether to quit or to stay in the tray; Escape or closing the question counts
    /// as quitting.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_quitting || e.Cancel) return;

        if (CloseChoiceWindow.Show(this) == CloseChoiceResult.Minimize)
        {
            e.Cancel = true;
            HideToTray();
            return;
        }

        _quitting = true;
    }

    protected override void OnClosed(EventArgs e)
    {
        _tray?.Dispose();
        _tray = null;
        base.OnClosed(e);
    }

    private void HideToTray()
    {
        if (_tray is null)
        {
            _tray = new TrayIconController();
            _tray.RestoreRequested += (_, _) => BringToFront();
            _tray.ExitRequested += (_, _) => QuitNow();
            // The same Premium gate as the recording hotkeys.
            _tray.RecordMicRequested += (_, _) => ViewModel?.ToggleMicRecordingIfPremium();
            _tray.RecordPcRequested += (_, _) => ViewModel?.ToggleSystemRecordingIfPremium();
        }

        if (ViewModel is { } vm)
            _tray.SetRecordingLabels(vm.MicRecordHotkey.DisplayText, vm.SystemRecordHotkey.DisplayText);
        _tray.Show();
        Hide();
    }

    private void ShowAccountText() => AccountButton.Content = LicenseManager.Current.AccountButtonText;

    private void Account_Click(object sender, RoutedEventArgs e)
    {
        PremiumWindow.Show(this);
        // Signing in or out changes the button's text.
        ShowAccountText();
    }

    private void Settings_Click(object sender, RoutedEventArgs e) => SettingsWindow.Show(this);

    private void BugReport_Click(object sender, RoutedEventArgs e) => BugReportWindow.Show(this);

    private void Roadmap_Click(object sender, RoutedEventArgs e) => RoadmapWindow.Show(this);

    /// <summary>
    /// The device lists are read the first time the broadcast window opens (reading them applies
    /// the outputs again); its "Actualiser" button reads them again.
    /// </summary>
    private void Broadcast_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is { DeviceSettings.SpeakerDevices.Count: 0 } vm)
            vm.RefreshVirtualCableStatusCommand.Execute(null);
        BroadcastWindow.Show(this);
    }
}
