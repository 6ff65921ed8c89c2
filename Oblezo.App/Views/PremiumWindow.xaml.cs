/*
 * Lets the user sign in to or out of an optional account through the shared LicenseManager, and
 * opens account pages in the default browser. The window subscribes to PremiumChanged when it is
 * built and unsubscribes when it closes, so sign-in changes made anywhere re-run Refresh. Refresh
 * switches the sign-in and signed-in panels, the sign-out button and the subtitle from IsSignedIn
 * and Email. Sign-in and sign-out await the manager, then call Refresh and report the outcome
 * through Status.
 */
using System.Windows;
using System.Windows.Input;
using Oblezo.App.Services;

namespace Oblezo.App.Views;

/// <summary>Compte Oblezo : se connecter pour retrouver tes sons sur plusieurs PC.</summary>
public partial class PremiumWindow : Window
{
    /// <summary>
    /// Captured once, so the handlers and the event subscription all use the same manager instance.
    /// </summary>
    private readonly LicenseManager _license = LicenseManager.Current;

    public PremiumWindow()
    {
        InitializeComponent();
        _license.PremiumChanged += OnSignedInChanged;
        // Unsubscribing on Closed stops the long-lived manager from keeping a closed window alive
        // and calling Refresh on it.
        Closed += (_, _) => _license.PremiumChanged -= OnSignedInChanged;
        // The event only fires on changes, so the initial state must be drawn here.
        Refresh();
    }

    /// <summary>Ouverture modale.</summary>
    public static void Show(Window? owner)
    {
        new PremiumWindow
        {
            Owner = owner,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner
        }.ShowDialog();
    }

    private void OnSignedInChanged(object? sender, EventArgs e) => Refresh();

    private void Refresh()
    {
        bool signedIn = _license.IsSignedIn;
        SignInPanel.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        ActivePanel.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        SignOutButton.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        // For example, signed in with an empty Email, the subtitle reads "Connecté" with no
        // address after it.
        Subtitle.Text = signedIn
            ? (string.IsNullOrEmpty(_license.Email) ? "Connecté" : "Connecté : " + _license.Email)
            : "Facultatif : Oblezo marche aussi sans compte";
    }

    private void Status(string text, bool success = false)
    {
        StatusText.Text = text;
        // Success uses a fixed green; anything else uses the theme's TextSecondaryBrush, and
        // FindResource throws if no such resource can be found.
        StatusText.Foreground = success
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x4A, 0xDE, 0x80))
            : (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");
        // Empty text hides the line, so Status("") clears the status line.
        StatusText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        // Input is checked before the button is disabled, so a rejected attempt leaves the button
        // usable.
        if (string.IsNullOrWhiteSpace(EmailBox.Text) || PasswordBox.Password.Length == 0)
        {
            Status("Indique ton adresse e-mail et ton mot de passe.");
            return;
        }
        // Disabled while LoginAsync is awaited, so a second click cannot start a parallel login.
        SignInButton.IsEnabled = false;
        Status("Connexion…");

        var result = await _license.LoginAsync(EmailBox.Text.Trim(), PasswordBox.Password);
        // The password is cleared whatever the result, so a failed attempt needs it to be typed
        // again.
        PasswordBox.Clear();
        SignInButton.IsEnabled = true;
        Refresh();
        Status(result.Message, success: result.Ok);
    }

    private void PasswordBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter in the password box runs the same path as the button; the key event args are
        // passed as its RoutedEventArgs.
        if (e.Key == Key.Enter) { SignIn_Click(sender, e); }
    }

    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        await _license.LogoutAsync();
        Refresh();
        Status("Tu es déconnecté. Oblezo reste entièrement utilisable.");
    }

    private void Register_Click(object sender, RoutedEventArgs e)
    {
        Open("https://cyrilio.example/compte/#inscription");
        Status("La page d'inscription s'est ouverte dans ton navigateur. Confirme ton adresse avec l'e-mail reçu, puis reviens te connecter ici.");
    }

    private void Forgot_Click(object sender, RoutedEventArgs e) => Open("https://cyrilio.example/compte/#oubli");

    private void Account_Click(object sender, RoutedEventArgs e) => Open("https://cyrilio.example/compte/");

    private void Donate_Click(object sender, RoutedEventArgs e) => Open("https://cyrilio.example/oblezo/#constellation");

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// UseShellExecute must be true for a URL to open in the default browser on .NET; otherwise the
    /// string would be started as an executable.
    /// </summary>
    private static void Open(string url) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
