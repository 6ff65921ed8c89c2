/*
 * Play-once or loop choice for a sound, numbered 0 and 1.
 */
namespace Oblezo.Core.Models;

public enum PlaybackMode
{
    Play = 0,
    Loop = 1
}
