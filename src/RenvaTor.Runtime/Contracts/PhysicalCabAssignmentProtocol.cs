/*
 * Defines the contract for reading and changing which physical cab drives a train: assignment and
 * receipt records, plus the request paths, size limits and validators. ValidRequest checks a
 * request against its path in three steps: the shared startup check, the engineer-or-hostler job
 * fields, and then the fields that this path requires or forbids. IsMutation and Action work out
 * the kind of call from the path, and ThrottleName turns a valid cab ID into a display label.
 */
using System;
using System.Linq;

namespace RenvaTor.Runtime.Contracts;

public sealed record PhysicalCabAssignment(
    Guid TrainId,
    string TrainName,
    int VirtualAddress,
    Guid SourceConnectionId,
    string SourceConnectionName,
    string CabId,
    string State,
    bool AuthorityReady,
    string AuthorityReason,
    string CommandStatus,
    string CommandReason,
    Guid RegistrationId)
{
    /// <summary>
    /// This sits outside the positional parameters, so it stays null unless it is set with an
    /// object initializer.
    /// </summary>
    public int? LeadDccAddress { get; init; }
}

public sealed record PhysicalCabAssignmentReceipt(
    Guid CommandId,
    string Action,
    Guid OperatorId,
    Guid? TrainId,
    string Status,
    string Reason);

public static class PhysicalCabAssignmentProtocol
{
    public const string ReadPath = "/api/v1/organization-files/physical-cabs/read";
    public const string AssociatePath = "/api/v1/organization-files/physical-cabs/associate";
    public const string ReleasePath = "/api/v1/organization-files/physical-cabs/release";
    public const string TakeoverPath = "/api/v1/organization-files/physical-cabs/takeover";
    public const int MaximumRequestBytes = 4096;
    public const int MaximumResponseBytes = 262144;
    public const int MaximumCatalogEntries = 500;
    public const int MaximumCabIdLength = 64;
    public const int MaximumNameLength = 240;
    private const string LocoNetThrottlePrefix = "loconet-throttle-";
    /// <summary>
    /// Only the associate, release and takeover paths match, by exact, case-sensitive comparison,
    /// so the read path and any other string return false.
    /// </summary>
    public static bool IsMutation(string path) => path is AssociatePath or ReleasePath or TakeoverPath;
    /// <summary>
    /// Returns null for an invalid cab ID and removes the ordinal prefix once, so
    /// "loconet-throttle-7" becomes "Throttle 7" and "cab-A" becomes "Throttle cab-A".
    /// </summary>
    public static string? ThrottleName(string cabId) => ValidCabId(cabId)
        ? "Throttle " + (cabId.StartsWith(LocoNetThrottlePrefix, StringComparison.Ordinal)
            ? cabId[LocoNetThrottlePrefix.Length..]
            : cabId)
        : null;
    /// <summary>
    /// Takes the text after the last slash, so ReleasePath gives "release"; a string with no slash
    /// comes back whole because LastIndexOf returns -1.
    /// </summary>
    public static string Action(string path) => path[(path.LastIndexOf('/') + 1)..];
    /// <summary>
    /// Rejects null, empty, longer than 64 characters, leading or trailing whitespace, control
    /// characters, and any surrogate, which excludes characters outside the Basic Multilingual
    /// Plane.
    /// </summary>
    public static bool ValidCabId(string? value) => value is { Length: > 0 and <= MaximumCabIdLength }
        && value == value.Trim()
        && !value.Any(c => char.IsControl(c) || char.IsSurrogate(c));
    /// <summary>
    /// Same rules as ValidCabId, but with the 240-character limit.
    /// </summary>
    public static bool ValidName(string? value) => value is { Length: > 0 and <= MaximumNameLength }
        && value == value.Trim()
        && !value.Any(c => char.IsControl(c) || char.IsSurrogate(c));
    /// <summary>
    /// The startup part must carry an expected session ID and pass the startup validator as a
    /// startup read. Each job pair must be either all null or a non-empty ID with a generation from
    /// 1 to long.MaxValue minus 1. The engineer and hostler pairs cannot both be set, but both may
    /// be absent. The switch then decides which fields each path may carry; takeover needs a
    /// connection and a DCC address from 1 to 10239, and unknown paths fail.
    /// </summary>
    public static bool ValidRequest(PhysicalCabAssignmentRequest? value, string path)
        => value is { Startup.ExpectedSessionId: not null }
        && PhysicalStartupProtocol.ValidRequest(value.Startup, "/api/v1/organization-files/physical-startup/read")
        && value.TrainId != Guid.Empty
        && value.ObservationId != Guid.Empty
        && value.ConnectionId != Guid.Empty
        && ((value.EngineerJobId is null && value.EngineerAssignmentGeneration is null
            || value.EngineerJobId is not null && value.EngineerJobId != Guid.Empty
            && value.EngineerAssignmentGeneration is > 0 and < long.MaxValue)
            && value.HostlerJobId is null && value.HostlerAssignmentGeneration is null
            || value.EngineerJobId is null && value.EngineerAssignmentGeneration is null
            && value.HostlerJobId is not null && value.HostlerJobId != Guid.Empty
            && value.HostlerAssignmentGeneration is > 0 and < long.MaxValue)
        && (path switch
        {
            ReadPath => value.TrainId is null && value.ObservationId is null
                && value.ExpectedAssignmentRevision == 0
                && value.RealDccAddress is null
                && value.ConnectionId is null
                && !value.TakeoverContested,
            AssociatePath => value.TrainId is not null
                && value.ObservationId is not null
                && value.RealDccAddress is null
                && value.ConnectionId is null
                && value.ExpectedAssignmentRevision is > 0 and < long.MaxValue,
            ReleasePath => value.TrainId is not null
                && value.ObservationId is null
                && value.RealDccAddress is null
                && value.ConnectionId is null
                && !value.TakeoverContested
                && value.ExpectedAssignmentRevision is > 0 and < long.MaxValue,
            TakeoverPath => value.TrainId is not null && value.ObservationId is null
                && value.RealDccAddress is > 0 and <= 10239
                && value.ConnectionId is not null
                && !value.TakeoverContested
                && value.ExpectedAssignmentRevision is > 0 and < long.MaxValue,
            _ => false
        });
}
