/*
 * Record grouping route, train and schedule ids with a member id list.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record RouteReleaseDispatch(
    Guid RouteId,
    string TrainId,
    Guid ScheduleId,
    IReadOnlyList<string> MemberIds);
