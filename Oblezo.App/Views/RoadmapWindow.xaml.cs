/*
 * Shows a read-only modal roadmap of the app in three fixed lists: features already done, work in
 * progress and planned work. Each list is a public get-only property filled by its initializer,
 * and nothing in this code changes the lists afterwards. The static Show opens the window centred
 * on its owner, or on the screen when there is none, and blocks until the OK button closes it.
 * Dragging anywhere on the window moves it.
 */
using System.Windows;
using System.Windows.Input;

namespace Oblezo.App.Views;

/// <summary>Feuille de route Oblezo : ce que fait l'outil aujourd'hui et ce qui est prévu.</summary>
public partial class RoadmapWindow : Window
{
    /// <summary>
    /// Property initializers run before this constructor body, so the three lists are already
    /// filled when InitializeComponent loads the layout.
    /// </summary>
    public RoadmapWindow() => InitializeComponent();

    /// <summary>Fonctions déjà disponibles.</summary>
    public List<string> DoneItems { get; } =
    [
        "Lecture de sons avec routage simultané vers les haut-parleurs et un micro virtuel (VB-CABLE)",
        "Raccourcis clavier globaux, actifs même en jeu plein écran",
        "Import multi-format : MP3, WAV, OGG (décodeur intégré, indépendant de Windows), FLAC, M4A",
        "Bibliothèque : recherche, tri, catégories, favoris",
        "Boards : playlists personnalisées, indépendantes des catégories, à renommer et à ranger dans l'ordre voulu",
        "« Tout arrêter » : un bouton et un raccourci global pour couper tous les sons d'un coup",
        "Sélection de plusieurs sons pour les classer, les ajouter à un board ou les supprimer d'un coup",
        "Raccourcis : retrait, annulation avec Échap, alerte quand une combinaison est déjà prise",
        "Diffusion : volume séparé pour toi et pour les autres, niveau de ta voix, choix de qui entend chaque son",
        "Appui pour parler : Oblezo tient la touche du jeu pendant qu'un son est diffusé",
        "Profils de diffusion (Jeu, Vocal, Stream) : chacun retient ses réglages",
        "Les sons baissent tout seuls quand tu parles, et tu peux écouter ce que les autres entendent",
        "Oblezo à la couleur de ton choix",
        "Atelier Voix : 24 voix bien différentes (démon, robot, chuchotement, fantôme, foule…), plus tes propres voix enregistrées",
        "Atelier Voix : hauteur et timbre réglables séparément, pour des voix d'homme, de femme ou d'enfant plus naturelles",
        "Atelier Console : égaliseur 8 bandes et compresseur à aiguille, en direct sur ta voix",
        "Atelier Voix : un raccourci par voix pour en changer en pleine partie",
        "Nettoyage du micro : réduction des bruits de fond et coupure quand tu te tais",
        "Une seule fenêtre Oblezo à la fois : la rouvrir ramène celle qui tourne déjà",
        "Studio : place chaque piste où tu veux dans le temps, à la souris ou en écrivant son départ",
        "Aperçu waveform avec barre de progression en temps réel pendant la lecture",
        "Réglages par son : volume individuel (en direct), mode lecture/boucle, comportement d'arrêt (immédiat/fondu)",
        "Fiche Mediainfo par son (taille, durée, format, débit estimé)",
        "Interface sur-mesure (thème sombre, sans barre de titre Windows, coins arrondis)",
        "Entièrement gratuit, sans compte obligatoire : les quatre ateliers ouverts, sur autant de PC que tu veux",
        "Mises à jour automatiques de Oblezo, installées en silence à la fermeture",
        "Signalement d'un bug depuis Oblezo",
        "Page officielle de Oblezo sur cyrilio.example, avec les dons et la Constellation"
    ];

    /// <summary>
    /// List&lt;string&gt; raises no change notifications, so entries added after the window loads
    /// would not appear on screen; these lists are meant to be set here only.
    /// </summary>
    public List<string> InProgressItems { get; } =
    [
        "Module Studio : enregistrement audio système (podcast multi-invités) et découpage de médias pour créer des sons",
        "Panneau de Réglages complet (choix des sorties audio, gestion de VB-CABLE)"
    ];

    /// <summary>
    /// The last entry refers to the app's own web page, and it is listed as planned.
    /// </summary>
    public List<string> FutureItems { get; } =
    [
        "Fonctions audio avancées : crossfade, égaliseur et compresseur sur les sons et les pistes du Studio",
        "Export / conversion audio depuis le Studio",
        "Cette feuille de route, aussi sur la page de Oblezo"
    ];

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The ButtonState check guards DragMove, which throws when the left button is not down.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    /// <summary>
    /// Closing without setting DialogResult makes ShowDialog return false, which Show ignores.
    /// </summary>
    private void OkButton_Click(object sender, RoutedEventArgs e) => Close();

    public static void Show(Window? owner)
    {
        // ShowDialog blocks the caller until the window closes, and its result is discarded
        // because the window only displays information.
        new RoadmapWindow
        {
            Owner = owner,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner
        }.ShowDialog();
    }
}
