/*
 * Shows modal message, advice and confirmation dialogs that all share one window layout. Each
 * public entry point calls Build to create the window, fill in the title, message and optional
 * item list, and pick the icon glyph and badge colour from the kind, then adjusts that instance
 * before showing it. When TestAnswer is set, Show does nothing, Confirm returns the forced answer
 * without building a window, and ShowAdvice builds the window, opens it briefly and closes it. The
 * OK and Cancel handlers set DialogResult, which ShowDialog returns to Confirm.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Oblezo.App.Services;

namespace Oblezo.App.Views;

/// <summary>Boîte de dialogue Oblezo (info, avertissement, danger).</summary>
public partial class InfoDialogWindow : Window
{
    public InfoDialogWindow() => InitializeComponent();

    /// <summary>Réponse forcée pour les tests automatises (jamais en conditions réelles).</summary>
    internal static bool? TestAnswer { get; set; }

    /// <summary>Modale : affiche un message (info, avertissement ou danger).</summary>
    public static void Show(Window? owner, string title, string message,
                            DialogKind kind = DialogKind.Info, IReadOnlyList<string>? items = null)
    {
        // With a forced test answer the message is skipped entirely, so no modal window blocks the
        // automated run.
        if (TestAnswer.HasValue) return;
        Build(owner, title, message, kind, items).ShowDialog();
    }

    /// <summary>Conseils pédagogiques rendus comme du texte normal lisible.</summary>
    public static void ShowAdvice(Window? owner, string title, string message,
                                  IReadOnlyList<string> advice)
    {
        var window = Build(owner, title, message, DialogKind.Info, advice);
        window.Width = 520;
        // Swaps in the ProseItem template from the window's own resources so advice lines read as
        // plain running text rather than list entries.
        window.ItemsList.ItemTemplate = (DataTemplate)window.Resources["ProseItem"];
        if (TestAnswer.HasValue)
        {
            // In test mode the window is still built and shown without taking focus, so the
            // template and layout run, and it is then closed at once.
            window.ShowActivated = false;
            window.Show();     // jamais ShowDialog : ça bloquerait l'automate de test
            window.Close();
            return;
        }
        window.ShowDialog();
    }

    /// <summary>Modale : renvoie true si l'utilisateur confirme (sinon false / annulé).</summary>
    public static bool Confirm(Window? owner, string title, string message, string confirmText = "Confirmer")
    {
        // Only reached when HasValue is true, so this returns the forced answer itself.
        if (TestAnswer.HasValue) return TestAnswer.GetValueOrDefault();
        var window = Build(owner, title, message, DialogKind.Warning, null);
        // Confirm is the only caller here that shows the cancel button.
        window.CancelButton.Visibility = Visibility.Visible;
        window.OkButton.Content = confirmText;
        // Cancel gives false, and closing any other way gives null; both map to false, so only OK
        // counts as confirmation.
        return window.ShowDialog() == true;
    }

    private static InfoDialogWindow Build(Window? owner, string title, string message,
                                          DialogKind kind, IReadOnlyList<string>? items)
    {
        var window = new InfoDialogWindow
        {
            Owner = owner,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner
        };
        window.TitleText.Text = title;
        window.MessageText.Text = message;
        // A null or empty list leaves ItemsSource unset, so the list shows nothing.
        if (items is { Count: > 0 })
        {
            window.ItemsList.ItemsSource = items;
        }

        // Pictogramme et couleur selon le type de message (info : couleur du thème courant).
        var (glyph, accent) = kind switch
        {
            DialogKind.Warning => ("!", "#FB923C"),
            DialogKind.Danger => ("!", "#EC4899"),
            _ => ("i", ThemeService.Current)
        };
        window.IconText.Text = glyph;
        // The accent string is parsed by ColorConverter, so ThemeService.Current must hold a
        // colour string it accepts, like the "#FB923C" used for warnings.
        window.IconBadge.Background = new SolidColorBrush(
            (System.Windows.Media.Color)ColorConverter.ConvertFromString(accent));
        return window;
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove lets the user move the window by dragging it. It throws if the left button is
        // not down, hence the ButtonState check.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e) { DialogResult = true; Close(); }
    private void CancelButton_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
}
