/*
 * Names five levels of LocoNet expanded-protocol support; a default-initialised value reads as
 * Unknown.
 */
namespace RenvaTor.Runtime.Core;

public enum LocoNetExpandedSupport
{
    Unknown,
    Expanded,
    LegacyOnly,
    ManagedAndDccNativeMainPower,
    ManagedAndDccProgrammingOnMain,
}
