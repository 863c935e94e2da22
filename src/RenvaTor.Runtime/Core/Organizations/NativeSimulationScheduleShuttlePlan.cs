/*
 * Plan for a shuttle running back and forth, giving the trip template for each trip number.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record NativeSimulationScheduleShuttlePlan(
    NativeSimulationScheduleTripTemplate Initial,
    NativeSimulationScheduleTripTemplate Reverse,
    NativeSimulationScheduleTripTemplate Forward,
    long PlannedTrips,
    bool InitialForward,
    string GeometrySha256,
    ImmutableArray<SignalRouteDirectionalView> RouteViews)
{
    /// <summary>
    /// Trip 1 uses Initial, even numbers use Reverse, other odd numbers use Forward: 2 is Reverse,
    /// 3 is Forward.
    /// </summary>
    internal NativeSimulationScheduleTripTemplate Trip(long number) => number switch
    {
        1 => Initial,
        _ when number % 2 == 0 => Reverse,
        _ => Forward
    };
}
