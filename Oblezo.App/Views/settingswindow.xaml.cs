/*
 * A modal settings dialog that shows the account state, lets the user pick an accent color, checks
 * for and installs updates, and opens the local files folder. Show builds it with the owner's data
 * context and blocks until it closes. The constructor fills the update status at once, while the
 * account section is built on Loaded and rebuilt after every account or color action. Every color
 * choice, from a swatch or from the text box, goes through ChooseAccent, which checks premium
 * status and the color format before handing the text to the view model.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Oblezo.App.ViewModels;

namespace Oblezo.App.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        ShowUpdateState();
        // The account section and swatches are filled only once the window has loaded.
        Loaded += (_, _) => RefreshAccount();
    }

    /// <summary>
    /// Null when the data context is not a MainViewModel, for example when Show gets no owner;
    /// SetAccent is then skipped by the null-conditional call.
    /// </summary>
    private MainViewModel? Vm => DataContext as MainViewModel;

    /// <summary>Who is signed in, what the color field may do, and which colors can be tried.</summary>
    private void RefreshAccount()
    {
        var license = Services.LicenseManager.Current;
        AccountStatus.Text = license.IsSignedIn
            ? (string.IsNullOrEmpty(license.Email) ? "Connecté." : $"Connecté : {license.Email}.")
            : "Non connecté. Le compte Cyrilio est facultatif : Oblezo est entièrement utilisable sans.";
        AccountButton.Content = license.IsSignedIn ? "Mon compte" : "Se connecter";

        AccentHint.Text = license.IsPremium
            ? "Choisis la couleur de Oblezo, ou écris la tienne (par exemple #FF8800)."
            : "Connecte-toi à ton compte Cyrilio pour choisir la couleur de Oblezo.";
        AccentBox.Text = Services.ThemeService.Current;

        // The swatches are rebuilt on every refresh, so the old buttons must go first or they
        // would pile up.
        AccentSwatches.Children.Clear();
        foreach (var hex in Services.ThemeService.Presets)
        {
            var swatch = new Button { Style = (Style)FindResource("SwatchButton") };
            swatch.Background = new SolidColorBrush(Services.ThemeService.Parse(hex)!.Value);
            swatch.Tag = hex;
            swatch.ToolTip = hex == "#8B5CF6" ? "Violet d'origine" : hex;
            // Case-insensitive, so "#ff8800" and "#FF8800" mark the same swatch as chosen.
            if (string.Equals(hex, Services.ThemeService.Current, StringComparison.OrdinalIgnoreCase))
            {
                // The chosen one is ringed with the primary text color.
                swatch.BorderBrush = (Brush)FindResource("TextPrimaryBrush");
            }
            // Each swatch captures its own hex, so a click applies that color.
            swatch.Click += (_, _) => ChooseAccent(hex);
            AccentSwatches.Children.Add(swatch);
        }
    }

    /// <summary>Applies a color. Only premium members can choose one, others get the offer.</summary>
    private void ChooseAccent(string? text)
    {
        if (!Services.LicenseManager.Current.IsPremium)
        {
            PremiumWindow.Show(this);
            // Refreshes after the offer closes, so a sign-in made there shows at once.
            RefreshAccount();
            return;
        }
        // A null result means the text is not a valid color, and nothing is applied.
        if (Services.ThemeService.Parse(text) == null)
        {
            InfoDialogWindow.Show(this, "Couleur", "Écris une couleur sous la forme #RRGGBB, par exemple #FF8800.");
            return;
        }
        Vm?.SetAccent(text);
        RefreshAccount();
    }

    /// <summary>
    /// Text typed in the box passes through the same premium and format checks as a swatch.
    /// </summary>
    private void AccentApply_Click(object sender, RoutedEventArgs e) => ChooseAccent(AccentBox.Text);

    // --- Account -----------------------------------------------------------------

    private void Account_Click(object sender, RoutedEventArgs e)
    {
        PremiumWindow.Show(this);
        RefreshAccount();
    }

    /// <summary>Shows the update status, and the install button when an update is ready.</summary>
    private void ShowUpdateState(string? message = null)
    {
        var ready = Services.SelfUpdate.Ready;
        // Ready is set when a downloaded update is waiting; it takes priority over any message
        // passed in.
        if (ready != null)
        {
            UpdateStatus.Text = $"La version {ready.Version} est prête. Elle s'installera toute seule à la fermeture de Oblezo.";
            InstallUpdateButton.Visibility = Visibility.Visible;
        }
        else
        {
            UpdateStatus.Text = message ?? $"Version installée : {Services.SelfUpdate.CurrentVersion}. Oblezo se met à jour tout seul.";
            InstallUpdateButton.Visibility = Visibility.Collapsed;
        }
    }

    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled during the await so that checks cannot overlap.
        CheckUpdateButton.IsEnabled = false;
        UpdateStatus.Text = "Recherche en cours…";
        var release = await Services.SelfUpdate.CheckAsync();
        CheckUpdateButton.IsEnabled = true;
        // No release gives an up-to-date message; otherwise a null message lets ShowUpdateState
        // show the ready update or the default text.
        ShowUpdateState(release == null ? $"Oblezo est à jour (version {Services.SelfUpdate.CurrentVersion})." : null);
    }

    /// <summary>Asks for a relaunch after the update, then closes Oblezo.</summary>
    private void InstallUpdate_Click(object sender, RoutedEventArgs e)
    {
        // The flag is set before closing, so that the shutdown that follows sees it.
        App.RelaunchAfterUpdate = true;
        // The owner is read before Close; if it is not a MainWindow, only this dialog closes.
        var main = Owner as MainWindow;
        Close();
        main?.QuitNow();
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove needs the left button to be down, so it is only called while the button is
        // pressed.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>Opens the folder where Oblezo keeps its local files, in Windows Explorer.</summary>
    private void BrowseLocalFiles_Click(object sender, RoutedEventArgs e)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Oblezo");
        // Creates the folder if it is missing, so Explorer never gets a path that does not exist.
        Directory.CreateDirectory(folder);
        // The path is quoted so that a folder name with spaces reaches Explorer as one argument.
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
    }

    public static void Show(Window owner)
    {
        var window = new SettingsWindow
        {
            Owner = owner,
            // Shares the owner's view model, so a color chosen here reaches the rest of the UI.
            DataContext = owner?.DataContext,
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
        };
        window.ShowDialog();
    }
}
