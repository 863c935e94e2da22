/*
 * Immutable request to move an engineer, for one job assignment, between two points on track
 * segments.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// Each point is a track segment plus a distance in meters along it, and record equality compares
/// all nine values.
/// </summary>
internal sealed record NativePhysicalTravelDefinitionRequest(
    Guid DepartmentId,
    Guid EngineerId,
    Guid JobId,
    string Briefing,
    Guid AssignmentId,
    Guid FromTrackSegmentId,
    double FromDistanceMeters,
    Guid ToTrackSegmentId,
    double ToDistanceMeters);
