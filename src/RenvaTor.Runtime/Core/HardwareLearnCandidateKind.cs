/*
 * Public kinds a hardware learn candidate can be: sensor, turnout, locomotive, signal or
 * accessory.
 */
namespace RenvaTor.Runtime.Core;

public enum HardwareLearnCandidateKind
{
    Sensor = 0,
    Turnout = 1,
    Locomotive = 2,
    Signal = 3,
    Accessory = 4,
}
