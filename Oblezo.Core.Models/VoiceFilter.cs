/*
 * Voice filter choices, from None (0) through Bit (9).
 */
namespace Oblezo.Core.Models;

public enum VoiceFilter
{
    None = 0,
    Radio = 1,
    Telephone = 2,
    Megaphone = 3,
    GasMask = 4,
    Underwater = 5,
    Static = 6,
    Glitch = 7,
    Whisper = 8,
    Bit = 9
}
