namespace Oblezo.App.Views;

/// <summary>The four screens of the main window.</summary>
public enum AppView
{
    Soundboard,
    Studio,
    Voice,
    Console
}
