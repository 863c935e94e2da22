/*
 * Seven hardware targets numbered 0 to 6 alphabetically, so Accessory is the default value.
 */
namespace RenvaTor.Runtime.Core;

public enum RuntimeHardwareTarget
{
    Accessory,
    Block,
    Light,
    PowerDistrict,
    Sensor,
    Signal,
    Turnout,
}
