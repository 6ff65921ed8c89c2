/*
 * Who hears a sound: everyone, only me, or only others.
 */
namespace Oblezo.Core.Models;

public enum SoundRoute
{
    Everyone = 0,
    OnlyMe = 1,
    OnlyOthers = 2
}
