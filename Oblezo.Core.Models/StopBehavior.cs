/*
 * How a sound stops: immediately or with a fade-out.
 */
namespace Oblezo.Core.Models;

public enum StopBehavior
{
    StopImmediately = 0,
    FadeOut = 1
}
