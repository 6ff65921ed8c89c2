using System.Windows;
using System.Windows.Media.Animation;
using Oblezo.App.Services;

namespace Oblezo.App.Views;

/// <summary>The early startup window: shows the update progress.</summary>
public partial class UpdateSplashWindow : Window
{
    private bool _installing;
    private Storyboard? _waiting;

    private UpdateSplashWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    /// <summary>Runs the update check; returns true when an installation is in progress and Oblezo must not start.</summary>
    public static bool Run()
    {
        var splash = new UpdateSplashWindow();
        splash.ShowDialog();
        return splash._installing;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        StartWaiting();
        try
        {
            _installing = await SelfUpdate.UpdateAtStartupAsync(Report);
        }
        catch (Exception)
        {
            _installing = false;
        }
        Close();
    }

    /// <summary>Shows the progress: a growing bar when the percentage is known, a sliding one otherwise.</summary>
    private void Report(string text, double? progress)
    {
        StatusText.Text = text;
        if (progress is double p)
        {
            StopWaiting();
            // At least 6 pixels wide so the bar stays visible at 0 %; for example 0.5 on a 372 px
            // track gives 186.
            Fill.Width = Math.Max(6, Track.ActualWidth * Math.Clamp(p, 0, 1));
        }
        else
        {
            StartWaiting();
        }
    }

    private void StartWaiting()
    {
        // Already sliding: a second storyboard would stack on the first.
        if (_waiting != null) return;
        Fill.Width = 90;
        // Slides a 90 px block from fully off the left edge to past the right; 300 is a floor used
        // while the track has no width yet.
        var slide = new DoubleAnimation(-90, Math.Max(Track.ActualWidth, 300), TimeSpan.FromSeconds(1.2))
        {
            RepeatBehavior = RepeatBehavior.Forever,
        };
        Storyboard.SetTarget(slide, Fill);
        Storyboard.SetTargetProperty(slide, new PropertyPath("RenderTransform.X"));
        _waiting = new Storyboard();
        _waiting.Children.Add(slide);
        _waiting.Begin(this, true);
    }

    private void StopWaiting()
    {
        if (_waiting == null) return;
        _waiting.Stop(this);
        _waiting = null;
        // Clears the leftover slide offset so the growing bar starts at the left edge.
        FillShift.X = 0;
    }
}
