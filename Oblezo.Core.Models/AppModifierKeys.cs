/*
 * Bit-flag modifier keys whose values add, so Control plus Shift gives 6.
 */
namespace Oblezo.Core.Models;

[Flags]
public enum AppModifierKeys
{
    None = 0,
    Alt = 1,
    Control = 2,
    Shift = 4,
    Windows = 8
}
