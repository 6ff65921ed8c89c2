using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using NAudio.Wave;
using Oblezo.App.Services;
using Oblezo.App.Views;
using Oblezo.Audio;
using Oblezo.Core.Models;
using Oblezo.Input;
using Oblezo.Persistence;

namespace Oblezo.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Source optionnelle de l'état de diffusion ; à défaut, c'est le moteur audio qui répond.
    /// </summary>
    internal Func<bool>? BroadcastingOverride { get; set; }

    /// <summary>Vrai tant qu'un son est diffusé.</summary>
    private bool IsBroadcastingSound => BroadcastingOverride?.Invoke() ?? _engine.IsBroadcastingSound;

    /// <summary>Textes d'erreur affichés sur un son dont le fichier pose problème.</summary>
    private const string MissingFileText = "Fichier introuvable";
    /// <summary>
    /// Short labels are shown on the clip tile; the full explanation only appears in the dialog.
    /// </summary>
    private const string UnreadableFileText = "Fichier illisible";
}
