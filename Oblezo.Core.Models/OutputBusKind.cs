/*
 * Names the two output buses, with fixed values 0 and 1.
 */
namespace Oblezo.Core.Models;

public enum OutputBusKind
{
    Speakers = 0,
    VirtualCable = 1
}
