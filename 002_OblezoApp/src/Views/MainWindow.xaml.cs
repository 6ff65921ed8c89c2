using System.ComponentModel;
using System.Windows;
using Oblezo.App.ViewModels;

namespace Oblezo.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set once quitting is decided, so closing no longer asks whether to minimize.
    /// </summary>
    private bool _quitting;

    public MainWindow()
    {
        InitializeComponent();
    }

    private MainViewModel? ViewModel => DataContext as MainViewModel;

    /// <summary>Shows the window again (from the tray or a second launch) and brings it forward.</summary>
    public void BringToFront()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // Topmost toggled once lifts the window above the others without keeping it there.
        Topmost = true;
        Topmost = false;
        Focus();
    }

    /// <summary>Closes the window and the application without asking.</summary>
    public void QuitNow()
    {
        _quitting = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
    }

    private void Account_Click(object sender, RoutedEventArgs e) => PremiumWindow.Show(this);

    private void Settings_Click(object sender, RoutedEventArgs e) => SettingsWindow.Show(this);

    private void BugReport_Click(object sender, RoutedEventArgs e) => BugReportWindow.Show(this);

    private void Roadmap_Click(object sender, RoutedEventArgs e) => RoadmapWindow.Show(this);

    private void Broadcast_Click(object sender, RoutedEventArgs e) => BroadcastWindow.Show(this);
}
