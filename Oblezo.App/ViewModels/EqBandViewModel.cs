using System.Globalization;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Oblezo.Core.Models;

namespace Oblezo.App.ViewModels;

/// <summary>
/// Un curseur de l'égaliseur pour le filtre sélectionné : fréquence, gain et largeur. Les coupe-bas et
/// coupe-haut n'ont pas de gain à régler.
/// </summary>
public sealed class EqBandViewModel : ObservableObject
{
    /// <summary>Appelé à chaque changement.</summary>
    public event Action? Changed;

    /// <summary>
    /// Fixed to French so numbers always use a comma, whatever the system culture.
    /// </summary>
    private static readonly CultureInfo French = CultureInfo.GetCultureInfo("fr-FR");

    public EqBandSettings Settings { get; }

    /// <summary>La couleur du curseur.</summary>
    public Brush Brush { get; }

    public string Label { get; }

    public EqBandViewModel(EqBandSettings settings, Color color)
    {
        Settings = settings;
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        Brush = brush;
        // Any kind not listed, Bell included, is shown as "Médiums".
        Label = settings.Kind switch
        {
            EqBandKind.HighPass => "Coupe-bas",
            EqBandKind.LowShelf => "Graves",
            EqBandKind.HighShelf => "Aigus",
            EqBandKind.LowPass => "Coupe-haut",
            _ => "Médiums",
        };
    }

    /// <summary>Faux pour un coupe-bas ou un coupe-haut : il n'y a pas de gain à régler.</summary>
    public bool HasGain => Settings.Kind is EqBandKind.LowShelf or EqBandKind.Bell or EqBandKind.HighShelf;

    /// <summary>
    /// Each setter writes straight into the shared settings object, which is what the rest of the
    /// app reads.
    /// </summary>
    public bool Enabled { get => Settings.Enabled; set => Set(() => Settings.Enabled = value, Settings.Enabled != value); }
    public double Hz { get => Settings.Hz; set => Set(() => Settings.Hz = value, Settings.Hz != value); }
    public double GainDb { get => Settings.GainDb; set => Set(() => Settings.GainDb = value, Settings.GainDb != value); }
    public double Q { get => Settings.Q; set => Set(() => Settings.Q = value, Settings.Q != value); }

    /// <summary>Affiché sous le curseur, pour dire ce qu'il vaut.</summary>
    public string HzText => Hz >= 1000 ? (Hz / 1000).ToString("0.00", French) + " kHz" : Hz.ToString("0", French) + " Hz";
    /// <summary>
    /// Cut filters show their fixed slope instead of a gain. The format always shows a sign: 3
    /// gives "+3,0", -2.5 gives "-2,5", 0 gives "0,0".
    /// </summary>
    public string GainText => HasGain ? GainDb.ToString("+0.0;-0.0;0.0", French) + " dB" : "24 dB/oct";
    public string QText => "Q " + Q.ToString("0.00", French);

    /// <summary>
    /// Applique seulement en cas de changement : sans ça, chaque retour de l'interface (curseur mis à jour, sans
    /// clic de l'utilisateur) signalerait un changement pour rien.
    /// </summary>
    private void Set(Action apply, bool different)
    {
        if (!different) return;
        apply();
        Refresh();
        Changed?.Invoke();
    }

    /// <summary>
    /// An empty name tells WPF that every property changed, so the derived texts and HasGain
    /// refresh along with the value.
    /// </summary>
    internal void Refresh() => OnPropertyChanged(string.Empty);
}
