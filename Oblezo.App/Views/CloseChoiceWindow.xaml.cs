/*
 * Asks whether closing should quit or minimise, and returns the choice after the modal dialog
 * ends. Result starts as Close, so Escape or any other close without a button gives Close. Only
 * the minimise button changes it.
 */
using System.Windows;
using System.Windows.Input;

namespace Oblezo.App.Views;

public enum CloseChoiceResult
{
    Close,
    Minimize
}

public partial class CloseChoiceWindow : Window
{
    /// <summary>
    /// The default applies to every close path that does not go through a button.
    /// </summary>
    public CloseChoiceResult Result { get; private set; } = CloseChoiceResult.Close;

    public CloseChoiceWindow()
    {
        InitializeComponent();
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
        }
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        Result = CloseChoiceResult.Minimize;
        Close();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Result = CloseChoiceResult.Close;
        Close();
    }

    public static CloseChoiceResult Show(Window? owner)
    {
        var dlg = new CloseChoiceWindow
        {
            Owner = owner
        };
        dlg.WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        dlg.ShowDialog();
        // Read after ShowDialog returns, when the buttons have had their chance to set it.
        return dlg.Result;
    }
}
