/*
 * Two records compared by value: a movement pairs a geometry hash with occurrence counts, and a
 * cycle plan pairs one with a first leg, lap count and circumference.
 */
namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record NativeSimulationScheduleCycleMovement(
    string GeometrySha256,
    long HeadOccurrence,
    long ObjectiveOccurrence);

internal sealed record NativeSimulationScheduleCyclePlan(
    NativeSimulationScheduleLegPath FirstLeg,
    long PlannedLaps,
    double CircumferenceMm,
    string GeometrySha256);
