/*
 * Runs a modal dialog that lists every board with a checkbox and an optional new-board name, and
 * returns the user's choices. Show builds one row per board, pre-checking those whose id is in the
 * current set. It binds the list, waits for OK or Cancel, then reads the checked rows and the
 * trimmed name back from the same list instance.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Oblezo.Core.Models;

namespace Oblezo.App.Views;

/// <summary>
/// One list row. IsChecked is the only mutable member; Show reads it back after the dialog closes.
/// </summary>
public sealed class BoardCheckItem
{
    public required Guid BoardId { get; init; }
    public required string Name { get; init; }
    public bool IsChecked { get; set; }
}

public sealed class BoardPickerResult
{
    public required List<Guid> CheckedBoardIds { get; init; }
    /// <summary>
    /// Null when the name box was empty or only whitespace.
    /// </summary>
    public string? NewBoardName { get; init; }
}

public partial class BoardPickerWindow : Window
{
    /// <summary>
    /// Kept as a field so Show can read the check states after ShowDialog returns. It is the same
    /// list given to ItemsSource.
    /// </summary>
    private List<BoardCheckItem> _items = [];

    public BoardPickerWindow()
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

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    public static BoardPickerResult? Show(
        Window? owner,
        string clipName,
        IReadOnlyList<Board> allBoards,
        ISet<Guid> currentBoardIds)
    {
        var dlg = new BoardPickerWindow
        {
            Owner = owner,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner
        };

        dlg.TitleText.Text = $"Ajouter « {clipName} » à un board";
        // A board is pre-checked only when its id is already in currentBoardIds.
        dlg._items = allBoards.Select(b => new BoardCheckItem
        {
            BoardId = b.Id,
            Name = b.Name,
            IsChecked = currentBoardIds.Contains(b.Id)
        }).ToList();

        dlg.BoardsList.ItemsSource = dlg._items;
        // The empty-state text shows only when there are no boards at all.
        dlg.EmptyText.Visibility = allBoards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        var result = dlg.ShowDialog();
        // Cancel and any other way of closing without OK both return null, so callers cannot tell
        // them apart.
        if (result != true)
        {
            return null;
        }

        var checkedIds = dlg._items.Where(i => i.IsChecked).Select(i => i.BoardId).ToList();
        // Surrounding spaces are removed: "  Jeux  " gives "Jeux", and "   " gives null.
        var newName = string.IsNullOrWhiteSpace(dlg.NewBoardNameBox.Text) ? null : dlg.NewBoardNameBox.Text.Trim();

        return new BoardPickerResult
        {
            CheckedBoardIds = checkedIds,
            NewBoardName = newName
        };
    }
}
