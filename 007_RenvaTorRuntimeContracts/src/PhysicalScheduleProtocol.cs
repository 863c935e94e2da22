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
    /// Omitted from JSON when zero.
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
    /// Omitted only when null; index 0 is still written.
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
    /// 1,310,720 bytes, that is 1.25 MiB.
    /// </summary>
    public const int MaximumResponseBytes = 1024 * 1024 + 256 * 1024;

    /// <summary>
    /// Exact, case-sensitive comparison, so a trailing slash or query string is not treated as a
    /// mutation.
    /// </summary>
    public static bool IsMutation(string path)
        => path == StartPath || path == ResumePath || path == CancelPath
           || path == "/api/v1/organization-files/physical-schedules/run-to";

    /// <summary>
    /// Returns the text after the last slash, so StartPath gives "start"; a path without a slash
    /// comes back whole.
    /// </summary>
    public static string Action(string path) => path[(path.LastIndexOf('/') + 1)..];
}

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
