namespace Oblezo.Core.Models;

/// <summary>
/// A named set of sounds, kept in the order the user gave them.
/// </summary>
public sealed class Board
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public List<Guid> SoundClipIds { get; set; } = [];
}
