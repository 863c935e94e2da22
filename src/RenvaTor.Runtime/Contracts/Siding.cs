using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Optional fields are omitted from JSON when null or false, so a plain outcome serializes as just
/// Action and TrainId.
/// </summary>
public sealed record TrainCompositionOutcome(string Action, Guid TrainId)
{
    /// <summary>The train absorbed into an <c>absorb</c> command.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? AbsorbedTrainId { get; init; }

    /// <summary>A train <c>uncouple</c> or operator creation made active.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? CreatedTrainId { get; init; }

    /// <summary>Creation reserved its identity without a servable session.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool CreatedTrainSessionOnly { get; init; }

    /// <summary>Creation stopped at the required no-locomotive consist.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool CreatedTrainEngineless { get; init; }

    /// <summary>
    /// Pre-existing clients omit the new field in successful responses;
    /// only freight set-down and the combined mixed mutation need it.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool CreatedTrainIsSet { get; init; }
}

/// <summary>
/// The lap counter's three physical control actions. They share the
/// resource's one injection knob; neither the start nor stop boundary is
/// client-controlled.
/// </summary>
public static class TrainLapProtocol
{
    /// <summary>
    /// Action names equal the last segment of their physical path, for example "lap-start" for
    /// PhysicalStartPath.
    /// </summary>
    public const string StartAction = "lap-start";
    public const string ResetAction = "lap-reset";
    public const string StopAction = "lap-stop";

    public const string PhysicalStartPath =
        "/api/v1/organization-files/physical-control/lap-start";
    public const string PhysicalResetPath =
        "/api/v1/organization-files/physical-control/lap-reset";
    public const string PhysicalStopPath =
        "/api/v1/organization-files/physical-control/lap-stop";

    public const string TrainUnknown = "lap_train_unknown";
    public const string TrainNotInBlock = "lap_train_not_in_block";
    public const string NotCounting = "lap_not_counting";

    /// <summary>
    /// Upper bound on trains tracked for lap counting.
    /// </summary>
    public const int MaximumTrains = 500;
    /// <summary>
    /// Fits in an int; one billion is below int.MaxValue of 2,147,483,647.
    /// </summary>
    public const int MaximumLaps = 1_000_000_000;

    public static bool IsAction(string action) =>
        action == StartAction || action == ResetAction || action == StopAction;

    public static bool IsPhysicalPath(string path) =>
        path == PhysicalStartPath || path == PhysicalResetPath || path == PhysicalStopPath;

    /// <summary>
    /// Inverse of PhysicalPathOf; the two switches must list the same three pairs or a round trip
    /// throws ArgumentOutOfRangeException.
    /// </summary>
    public static string ActionOf(string physicalPath) => physicalPath switch
    {
        PhysicalStartPath => StartAction,
        PhysicalResetPath => ResetAction,
        PhysicalStopPath => StopAction,
        _ => throw new ArgumentOutOfRangeException(nameof(physicalPath))
    };

    public static string PhysicalPathOf(string action) => action switch
    {
        StartAction => PhysicalStartPath,
        ResetAction => PhysicalResetPath,
        StopAction => PhysicalStopPath,
        _ => throw new ArgumentOutOfRangeException(nameof(action))
    };

    /// <summary>
    /// Exactly the three refusal codes above; any other string, including an unrelated error code,
    /// is not treated as a lap refusal.
    /// </summary>
    public static bool IsRefusal(string reason) =>
        reason == TrainUnknown || reason == TrainNotInBlock || reason == NotCounting;

    /// <summary>
    /// Only action, session and a non-empty train may be set; a command carrying any edge, speed,
    /// formation, freight or engineer field is rejected, so a lap action cannot piggyback a
    /// movement or composition change.
    /// </summary>
    public static bool ValidSimulationCommand(SimulationSessionCommand command) =>
        command is not null
        && IsAction(command.Action)
        && command.SessionId != Guid.Empty
        && command.TrainId is { } train
        && train != Guid.Empty
        && command.EdgeId is null
        && command.OffsetMm is null
        && command.Forward is null
        && command.SpeedStep is null
        && command.LengthMm is null
        && command.EngineerJobId is null
        && command.EngineerAssignmentGeneration is null
        && command.RestrictedReport is null
        && command.Formation is null
        && command.Freight is null;

    /// <summary>
    /// A null observation passes, since a train may have none. Otherwise the block name must be 1
    /// to 512 characters with no surrounding whitespace or control characters, and laps must stay
    /// within 0..MaximumLaps.
    /// </summary>
    public static bool ValidObservation(TrainLapObservation? value) =>
        value is null
        || (value.BlockId != Guid.Empty
            && value.Laps is >= 0 and <= MaximumLaps
            && value.LastLapMilliseconds is null or >= 0
            && value.BlockName is { Length: > 0 and <= 512 } name
            && name.Trim().Length == name.Length
            && !name.Any(char.IsControl));
}

/// <summary>
/// A lap count derived by the server's own tower clock; never accepted from a
/// client. It leaves exactly when the physical lap lamp is injected.
/// </summary>
public sealed record TrainLapObservation(
    Guid BlockId,
    string BlockName,
    int Laps,
    long? LastLapMilliseconds);

/// <summary>
/// Every context property below is optional and set only when relevant to the check, for example
/// LimitMph only with a speed restriction.
/// </summary>
public sealed record TrainMovementCheck(
    string Code,
    string Title,
    string Verdict,
    string Cause,
    string Text,
    TrainMovementNextStep Next)
{
    public Guid? BlockId { get; init; }

    public string? BlockName { get; init; }

    public Guid? SignalId { get; init; }

    public string? SignalName { get; init; }

    public string? AspectName { get; init; }

    public decimal? LimitMph { get; init; }

    public string? RuleNumber { get; init; }

    public string? RuleName { get; init; }

    public int? VirtualAddress { get; init; }

    public string? ConnectionName { get; init; }

    public int? ConsistMemberAddress { get; init; }

    public int? ConsistTopSlot { get; init; }

    public int? ConsistTopAddress { get; init; }
}
