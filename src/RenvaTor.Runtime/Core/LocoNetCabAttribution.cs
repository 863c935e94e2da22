/*
 * Six attribution kinds, of which LocoNetCabInput keeps a cab id only for ExactCabSlot and
 * SharedConsistCommand.
 */
namespace RenvaTor.Runtime.Core;

public enum LocoNetCabAttribution
{
    Correlated,
    ExactCabSlot,
    Inferred,
    Reported,
    SharedConsistCommand,
    Unattributed,
}
