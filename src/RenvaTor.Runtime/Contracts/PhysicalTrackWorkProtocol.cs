/*
 * Defines the request, result and snapshot records for reading and changing physical track work,
 * plus a validator that checks a request against its endpoint path. Every valid request carries a
 * startup request with an expected session id. The read path accepts no command, while the command
 * path needs a non-read command bound to that session.
 */
using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

public sealed record PhysicalStartupTrain(
    Guid TrainId,
    string Name,
    Guid? CurrentBlockId,
    ImmutableArray<Guid> OccupiedBlockIds,
    bool FacingForward,
    bool ForwardCommanded,
    Guid OutputConnectionId);

public static class PhysicalTrackWorkProtocol
{
    public const string ReadPath =
        "/api/v1/organization-files/physical-track-work/read";

    public const string CommandPath =
        "/api/v1/organization-files/physical-track-work/command";

    /// <summary>
    /// Request limit is 64 KiB and response limit is 4 MiB.
    /// </summary>
    public const int MaximumRequestBytes = 65_536;
    public const int MaximumResponseBytes = 4_194_304;

    public static bool ValidRequest(
        PhysicalTrackWorkRequest request,
        string path)
    {
        // A null request, or a startup without an expected session id, fails before the startup
        // validator runs, which is always given the startup read path rather than the path
        // argument.
        if (request?.Startup is not { ExpectedSessionId: Guid }
            || !PhysicalStartupProtocol.ValidRequest(
                request.Startup,
                "/api/v1/organization-files/physical-startup/read"))
            return false;

        if (path == ReadPath)
            return request.Command is null;

        // Any path other than the two constants yields false, so a read action is only accepted
        // through ReadPath.
        return path == CommandPath
            && request.Command is { } command
            && command.SessionId == request.Startup.ExpectedSessionId
            && command.Action != "read"
            && SimulationTrackWorkProtocol.ValidCommand(command);
    }
}

public sealed record PhysicalTrackWorkRequest(
    PhysicalStartupRequest Startup,
    SimulationTrackWorkCommand? Command = null);

public sealed record PhysicalTrackWorkResult(
    bool Success,
    PhysicalTrackWorkSnapshot? TrackWork,
    string? ErrorMessage);

public sealed record PhysicalTrackWorkSnapshot(
    PhysicalStartupRequest Scope,
    Guid OrganizationId,
    SimulationTrackWorkSnapshot TrackWork,
    bool CanChange,
    string? ChangeReason = null);
