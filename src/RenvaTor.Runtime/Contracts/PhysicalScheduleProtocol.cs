/*
 * Defines the wire records and checks for the physical schedule endpoints. Definitions and marker
 * notes describe schedules, receipts record commands, and the static class holds the paths, size
 * caps and request validation. ValidRequest first requires a startup scope with an expected
 * session that passes the startup read check. It then rejects malformed fields, and only after
 * that decides by path which ids must be present.
 */
using System;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

public sealed record PhysicalScheduleDefinition(
    Guid ScheduleId,
    string Name,
    string Type,
    int RepeatCount,
    int LegCount,
    Guid? StartBlockId,
    string StartName,
    Guid? DestinationBlockId,
    string DestinationName,
    string Reason)
{
    /// <summary>
    /// A QueuedStarts of zero is the int default, so it is left out of the JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int QueuedStarts { get; init; }
}

public sealed record PhysicalScheduleMarkerNote(
    string Type,
    Guid? SensorId,
    string Reason)
{
    /// <summary>
    /// MarkerIndex is omitted from the JSON when it is null, so such a note carries only its three
    /// positional members.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? MarkerIndex { get; init; }
}

public static class PhysicalScheduleProtocol
{
    public const string ReadPath = "/api/v1/organization-files/physical-schedules/read";
    public const string StartPath = "/api/v1/organization-files/physical-schedules/start";
    public const string ResumePath = "/api/v1/organization-files/physical-schedules/resume";
    public const string CancelPath = "/api/v1/organization-files/physical-schedules/cancel";
    public const int MaximumSchedules = 500;
    public const int MaximumRuns = 128;
    public const int MaximumLegs = 4096;
    public const int MaximumMarkerNotes = 64;
    public const int MaximumRequestBytes = 4096;
    /// <summary>
    /// This cap is 1.25 MiB: 1048576 + 262144 = 1310720 bytes.
    /// </summary>
    public const int MaximumResponseBytes = 1024 * 1024 + 256 * 1024;

    /// <summary>
    /// The run-to path counts as a mutation even though it has no named constant; of the listed
    /// paths, only read is not a mutation.
    /// </summary>
    public static bool IsMutation(string path)
        => path == StartPath || path == ResumePath || path == CancelPath
           || path == "/api/v1/organization-files/physical-schedules/run-to";

    /// <summary>
    /// Takes the text after the last slash, so StartPath gives "start". A path with no slash
    /// returns whole, since LastIndexOf gives -1 and the slice starts at 0.
    /// </summary>
    public static string Action(string path) => path[(path.LastIndexOf('/') + 1)..];

    /// <summary>
    /// A schedule request rides on a startup scope with a session and names what its path acts on:
    /// read nothing more; start a schedule and a train; resume and cancel a run; run-to a train and
    /// a destination block. Speed steps are 0..126, a revision is never negative, an explicit
    /// position carries its edge, a non-negative finite offset and a facing.
    /// </summary>
    public static bool ValidRequest(PhysicalScheduleRequest? request, string path)
    {
        // An empty Guid is rejected only when present; a null id passes here and is required per
        // path below. A given edge demands a finite, non-negative offset and a facing.
        if (request?.Startup is not { ExpectedSessionId: not null } startup ||
            !PhysicalStartupProtocol.ValidRequest(startup, "/api/v1/organization-files/physical-startup/read") ||
            request.ExpectedRevision < 0 || request.SpeedStep is < 0 or > 126 ||
            request.ScheduleId == Guid.Empty || request.TrainId == Guid.Empty || request.RunId == Guid.Empty ||
            request.DestinationBlockId == Guid.Empty ||
            request.EdgeId is { } edge && (edge == Guid.Empty || request.OffsetMm is not { } offset ||
                !double.IsFinite(offset) || offset < 0 || request.FacingIncreasing is null))
            return false;
        // An unknown path yields false even when every field is well formed.
        return path switch
        {
            ReadPath => true,
            StartPath => request.ScheduleId is not null && request.TrainId is not null,
            ResumePath or CancelPath => request.RunId is not null,
            "/api/v1/organization-files/physical-schedules/run-to" =>
                request.TrainId is not null && request.DestinationBlockId is not null,
            _ => false,
        };
    }
}

/// <summary>
/// The ids are nullable, matching requests in which each path requires only some of them.
/// </summary>
public sealed record PhysicalScheduleReceipt(
    Guid CommandId,
    string Action,
    Guid OperatorId,
    Guid? RunId,
    Guid? ScheduleId,
    Guid? TrainId,
    int? RequestedSpeedStep,
    string Status,
    string Reason);
