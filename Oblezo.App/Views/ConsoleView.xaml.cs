/*
 * Code-behind for the console view; it only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;
using Oblezo.App.ViewModels;

namespace Oblezo.App.Views;

public partial class ConsoleView : UserControl
{
    public ConsoleView()
    {
        InitializeComponent();
    }
}
