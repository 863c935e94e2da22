/*
 * Immutable value holding an edge position, direction, observation time and latency distance.
 */
namespace RenvaTor.Runtime.Core.Organizations;
internal sealed record NativePhysicalScheduleAnchor(Guid EdgeId,double ReferenceOffsetMm,bool ForwardAlongEdge,DateTimeOffset ObservedAtUtc,double LatencyDistanceMm,bool HasMeasuredReference);
