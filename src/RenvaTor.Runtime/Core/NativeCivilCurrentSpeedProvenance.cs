/*
 * Enumerates PhysicalModel and Simulation; a default value is PhysicalModel.
 */
namespace RenvaTor.Runtime.Core;

internal enum NativeCivilCurrentSpeedProvenance
{
    PhysicalModel,
    Simulation,
}
