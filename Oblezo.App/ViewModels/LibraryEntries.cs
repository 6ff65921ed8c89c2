using System.Collections;

namespace Oblezo.App.ViewModels;

/// <summary>
/// One category bucket: a stable group Key, the display Label, and
/// how many clips fall in that group.
/// </summary>
public sealed record CategoryEntry(string Key, string Label, int Count);

/// <summary>
/// A named board the user built themselves: Key is a surrogate
/// "board:{guid}" string, Id is the real GUID.
/// </summary>
public sealed record BoardEntry(Guid Id, string Name, int Count)
{
    /// <summary>
    /// Board keys share one space with category keys; this prefix marks a key as a board.
    /// </summary>
    public const string BoardKeyPrefix = "board:";

    public string Key => BoardKeyPrefix + Id.ToString();
}

/// <summary>Orders clips by their position in a board's clip list.</summary>
internal sealed class BoardOrderComparer(List<Guid> order) : IComparer
{
    public int Compare(object? x, object? y)
    {
        // IndexOf is a linear scan per call, so each comparison costs O(n) over the board's list.
        // A clip whose Id is absent gets -1 and sorts before every listed clip.
        var xOrder = order.IndexOf(((SoundClipViewModel)x!).Id);
        var yOrder = order.IndexOf(((SoundClipViewModel)y!).Id);
        return xOrder.CompareTo(yOrder);
    }
}
