namespace Oblezo.App.Views;

/// <summary>How the soundboard lists its sounds; BoardOrder only applies inside a board.</summary>
public enum SortOption
{
    NameAscending,
    DurationAscending,
    DurationDescending,
    BoardOrder
}
