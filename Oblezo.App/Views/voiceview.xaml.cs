/*
 * Voice panel whose unlock button opens the premium offer over its hosting window.
 */
using System.Windows;
using System.Windows.Controls;

namespace Oblezo.App.Views;

public partial class VoiceView : UserControl
{
    public VoiceView()
    {
        InitializeComponent();
    }

    private void Unlock_Click(object sender, RoutedEventArgs e) => PremiumWindow.Show(Window.GetWindow(this));
}
