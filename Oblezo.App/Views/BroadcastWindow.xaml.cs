/*
 * Shows a modal settings window bound to its owner's data context, and offers a list of in-game
 * audio tips. Closing the window by any route sets the view model's ListenToBroadcast to false.
 * The tips dialog is also reachable through the static ShowTips, so other windows can show the
 * same advice without opening this one.
 */
using System.Windows;
using System.Windows.Input;
using Oblezo.App.ViewModels;

namespace Oblezo.App.Views;

public partial class BroadcastWindow : Window
{
    public BroadcastWindow()
    {
        InitializeComponent();
        // Runs on every close, whether from the close button or elsewhere, so listening stops
        // whenever the window goes away. It does nothing when DataContext is not a MainViewModel.
        Closed += (_, _) =>
        {
            if (DataContext is MainViewModel viewModel)
            {
                viewModel.ListenToBroadcast = false;
            }
        };
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void Tips_Click(object sender, RoutedEventArgs e) => ShowTips(this);

    /// <summary>
    /// Internal and static so it needs no instance of this window. A null owner is passed straight
    /// through to the advice dialog.
    /// </summary>
    internal static void ShowTips(Window? owner) => InfoDialogWindow.ShowAdvice(
        owner,
        "Être bien entendu en jeu",
        "Oblezo envoie tes sons dans son micro virtuel. Pour que les autres les entendent correctement :",
        [
            "Dans le jeu, choisis comme micro le « micro par défaut » de Windows ou « CABLE Output » : c'est le micro virtuel de Oblezo.",
            "Active « Ma voix » pour parler et jouer des sons en même temps.",
            "Si le jeu demande de tenir une touche pour parler, indique-la dans « Appui pour parler ».",
            "Si le jeu détecte la voix tout seul, baisse son seuil de détection : un son doux peut rester sous le seuil.",
            "Désactive la réduction de bruit, l'annulation d'écho et le gain automatique du jeu ou du logiciel vocal : ils sont faits pour une voix et déforment les sons.",
            "Demande à un ami si le niveau est bon, puis ajuste « Pour les autres » : ce que tu entends n'est pas ce qu'ils entendent."
        ]);

    public static void Show(Window? owner)
    {
        var window = new BroadcastWindow
        {
            Owner = owner,
            DataContext = owner?.DataContext,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner
        };
        window.ShowDialog();
    }
}
