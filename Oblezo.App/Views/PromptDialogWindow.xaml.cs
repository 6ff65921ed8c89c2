/*
 * Asks the user for one line of text in a modal window and returns it trimmed, or null if the user
 * cancels or leaves it blank. Ask builds the window, fills in the default value and selects it.
 * Enter and Escape in the text box go to the same handlers as the OK and Cancel buttons, which set
 * the DialogResult that ShowDialog returns. When TestAnswer is not null, Ask returns it unchanged
 * without showing anything.
 */
using System.Windows;
using System.Windows.Input;

namespace Oblezo.App.Views;

/// <summary>Boîte de saisie Oblezo (renommer un son).</summary>
public partial class PromptDialogWindow : Window
{
    public string InputText => InputBox.Text;

    public PromptDialogWindow()
    {
        InitializeComponent();
        // Focus is set on Loaded because the box cannot take keyboard focus before the window is
        // shown.
        Loaded += (_, _) => InputBox.Focus();
    }

    /// <summary>Réponse forcée pour les tests automatisés.</summary>
    internal static string? TestAnswer { get; set; }

    /// <summary>Affiche la boîte; renvoie la saisie (trim) ou null si l'utilisateur annule.</summary>
    public static string? Ask(Window? owner, string title, string defaultValue = "")
    {
        // The forced answer is returned as is, without the trim or blank check below.
        if (TestAnswer != null) return TestAnswer;
        var window = new PromptDialogWindow
        {
            Owner = owner,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner
        };
        window.TitleText.Text = title;
        window.InputBox.Text = defaultValue;
        // Selecting the default value lets the first keystroke replace it.
        window.InputBox.SelectAll();
        // For example, "  Boum " confirmed with OK gives "Boum", while "   " gives null even with
        // OK.
        return window.ShowDialog() == true && !string.IsNullOrWhiteSpace(window.InputText)
            ? window.InputText.Trim()
            : null;
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void InputBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) OkButton_Click(sender, e);
        else if (e.Key == Key.Escape) CancelButton_Click(sender, e);
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
