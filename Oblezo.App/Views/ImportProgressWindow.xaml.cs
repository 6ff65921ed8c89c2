/*
 * Updates an import progress bar: the file name, a "done / total" count, and a fill width scaled
 * to the track.
 */
using System.Windows;
using System.Windows.Controls;
using Oblezo.App.Services;

namespace Oblezo.App.Views;

/// <summary>Barre de progression affichée pendant un import.</summary>
public partial class ImportProgressWindow : Window
{
    /// <summary>
    /// Full width of the fill, in device-independent units, when the import is complete.
    /// </summary>
    private const double TrackWidth = 332d;

    public ImportProgressWindow()
    {
        InitializeComponent();
    }

    public void SetProgress(int completed, int total, string currentFileName)
    {
        FileNameText.Text = currentFileName;
        CountText.Text = $"{completed} / {total}";
        // A zero total gives an empty bar instead of dividing by zero. For example, 3 of 12 gives
        // 0.25 and a width of 83.
        var ratio = total > 0 ? (double)completed / total : 0;
        ProgressFill.Width = TrackWidth * ratio;
    }
}
