using CommunityToolkit.Mvvm.ComponentModel;

namespace Oblezo.App.ViewModels;

/// <summary>Puce de sélection (filtre, modèle, période) avec son état.</summary>
public sealed partial class ChipViewModel : ObservableObject
{
    public ChipViewModel(string label, object? value = null)
    {
        Label = label;
        Value = value;
    }

    public string Label { get; }
    public object? Value { get; }

    /// <summary>
    /// Generates the public IsSelected property with change notification.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
}
