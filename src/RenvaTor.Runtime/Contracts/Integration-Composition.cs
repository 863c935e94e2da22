/*
 * Defines the request and result records for reading or changing a train's physical composition,
 * plus a validator for those requests. ValidRequest first requires a startup request with a
 * session id that passes the startup check against the physical-startup read path, a non-empty
 * train id, and an action and change pair that TrainCompositionProtocol accepts.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

public sealed record PhysicalCabConsist(
    Guid TrainId,
    Guid ConsistId,
    string TrainName,
    int VirtualAddress);

public sealed record PhysicalCabContestedUnit(
    Guid ConnectionId,
    string? CabId,
    int RealDccAddress,
    Guid? TrainId,
    string Reason);

public sealed record PhysicalCabObservation(
    Guid ObservationId,
    Guid ConnectionId,
    string ConnectionName,
    string? CabId,
    int VirtualAddress,
    DateTimeOffset ObservedAtUtc,
    Guid? MatchingTrainId);

public static class PhysicalCompositionProtocol
{
    public const string Path = "/api/v1/organization-files/physical-composition";
    /// <summary>
    /// The request limit is 32768 bytes, and the response limit is eight times that, 262144 bytes.
    /// </summary>
    public const int MaximumRequestBytes = 32 * 1024;
    public const int MaximumResponseBytes = 256 * 1024;

    /// <summary>
    /// Read, confirm-step and decline-step need no position and a zero revision. Other actions need
    /// a revision from 1 to long.MaxValue minus 1. Only join and separate take a position, with a
    /// non-empty edge and an offset from 0 to 1,000,000 mm. For example, a join with revision 5 and
    /// an offset of 1000000.5 fails.
    /// </summary>
    public static bool ValidRequest(PhysicalCompositionRequest? request) =>
        request?.Startup is { ExpectedSessionId: not null } startup &&
        PhysicalStartupProtocol.ValidRequest(startup, "/api/v1/organization-files/physical-startup/read") &&
        request.TrainId != Guid.Empty &&
        TrainCompositionProtocol.Valid(request.Action, request.Change) &&
        (request.Action == "read"
            ? request.Position is null && request.ExpectedControlRevision == 0
            : request.Action is "confirm-step" or "decline-step"
                ? request.Position is null && request.ExpectedControlRevision == 0
                : request.ExpectedControlRevision is > 0 and < long.MaxValue &&
                (request.Action is not ("join" or "separate")
                    ? request.Position is null
                    : request.Position is { } position &&
                      position.EdgeId != Guid.Empty &&
                      double.IsFinite(position.OffsetMm) && position.OffsetMm is >= 0.0 and <= 1_000_000.0));
}

/// <summary>
/// The defaults of a zero revision and no position suit only the read, confirm-step and
/// decline-step actions.
/// </summary>
public sealed record PhysicalCompositionRequest(
    PhysicalStartupRequest Startup,
    Guid TrainId,
    string Action,
    TrainCompositionRequest? Change,
    long ExpectedControlRevision = 0,
    PhysicalFreightPosition? Position = null);

public sealed record PhysicalCompositionResult(
    bool Success,
    TrainCompositionSnapshot? Composition,
    string? ErrorMessage);
