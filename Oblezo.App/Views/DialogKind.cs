namespace Oblezo.App.Views;

/// <summary>The tone of an InfoDialogWindow: its badge and its colour.</summary>
public enum DialogKind
{
    Info,
    Warning,
    Danger
}
