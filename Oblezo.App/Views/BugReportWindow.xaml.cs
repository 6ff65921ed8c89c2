/*
 * Collects a bug report or an idea and sends it through BugReport.SendAsync, reporting progress
 * and the outcome in a status line. SetKind switches between the two kinds: it restyles the toggle
 * buttons, changes the prompt and hides any old status. Send is enabled only while the message has
 * visible text. A non-null result from SendAsync is shown as an error and allows a retry; null
 * hides the form and shows thanks.
 */
using System.Windows;
using System.Windows.Input;
using Oblezo.App.Services;

namespace Oblezo.App.Views;

public partial class BugReportWindow : Window
{
    // Une erreur signale quelque chose qui ne marche pas ; une idée propose une amélioration.
    private bool idea;

    public BugReportWindow()
    {
        InitializeComponent();
        // The version string is read from BugReport, so the notice shows exactly what will be sent
        // with the report.
        NoticeText.Text = "Envoyé à rapports.example : ton message, la version de Oblezo (" + BugReport.Version +
            ") et celle de Windows. Aucun son ni aucune donnée de ta bibliothèque.";
        SetKind(false);
        // MessageBox here is the message text box, not the WPF dialog class. Focusing it on Loaded
        // lets the user type straight away.
        Loaded += (_, _) => MessageBox.Focus();
    }

    private void SetKind(bool isIdea)
    {
        idea = isIdea;
        // The selected kind gets AccentButton and the other gets GhostButton, so exactly one
        // toggle looks active.
        KindBugButton.Style = (Style)FindResource(isIdea ? "GhostButton" : "AccentButton");
        KindIdeaButton.Style = (Style)FindResource(isIdea ? "AccentButton" : "GhostButton");
        QuestionText.Text = isIdea
            ? "Quelle idée pour Oblezo ? À quoi te servirait-elle ?"
            : "Que s'est-il passé ? Que faisais-tu juste avant ?";
        // Hides any earlier status, such as an error, once the kind changes.
        StatusText.Visibility = Visibility.Collapsed;
    }

    private void KindBug_Click(object sender, RoutedEventArgs e)
    {
        SetKind(false);
        MessageBox.Focus();
    }

    private void KindIdea_Click(object sender, RoutedEventArgs e)
    {
        SetKind(true);
        MessageBox.Focus();
    }

    public static void Show(Window? owner)
    {
        var window = new BugReportWindow
        {
            Owner = owner,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner
        };
        window.ShowDialog();
    }

    private void MessageBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        => SendButton.IsEnabled = MessageBox.Text.Trim().Length > 0;

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        // Disabled before the await so a second click cannot start a second send while the first
        // is pending.
        SendButton.IsEnabled = false;
        Status("Envoi…");
        var error = await BugReport.SendAsync(MessageBox.Text, ContactBox.Text, idea);
        if (error is not null)
        {
            // Re-enabled only on failure, so the same message can be retried. On success, the form
            // stays hidden and the button stays off.
            SendButton.IsEnabled = true;
            Status(error);
            return;
        }

        FormPanel.Visibility = Visibility.Collapsed;
        Status(idea ? "Merci ! Ton idée a bien été envoyée." : "Merci ! Ton signalement a bien été envoyé.", success: true);
    }

    private void Status(string text, bool success = false)
    {
        StatusText.Text = text;
        // Success uses a fixed colour. Everything else, including "Envoi…" and errors, uses the
        // theme's secondary text brush.
        StatusText.Foreground = success
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(74, 222, 128))
            : (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");
        StatusText.Visibility = Visibility.Visible;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}
