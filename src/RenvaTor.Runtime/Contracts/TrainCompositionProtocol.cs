/*
 * Defines the action names and the validation rules for requests to the composition endpoint,
 * along with the request record they check. Valid first rejects unknown actions and then applies
 * one rule per action. Read and the confirmation steps require every other field to hold its
 * default value. Every other action must carry three revisions strictly between 0 and
 * long.MaxValue, have Confirmed set, and have no confirmation id before its own fields are
 * checked.
 */
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

/// <summary>Versioned protocol for the server-owned joining and splitting of rolling-stock Trains.</summary>
public static class TrainCompositionProtocol
{
    public const string SimulationPath = "/api/v1/simulation-session/composition";

    /// <summary>Protected, read-only view. It does not consume pending server state.</summary>
    public const string ReadAction = "read";

    /// <summary>Arms the next mainline occupancy event as an exact secondary to primary transfer.</summary>
    public const string ArmJoinAction = "arm-join";

    public const string DisarmAction = "disarm";

    /// <summary>Immediate attachment authored by an internal caller; the player-facing join is arm-join.</summary>
    public const string JoinAction = "join";

    /// <summary>Immediate separation authored by an internal caller.</summary>
    public const string SeparateAction = "separate";

    public static readonly TimeSpan ArmLifetime = TimeSpan.FromMinutes(15);
    public const int MaximumNameLength = 128;

    /// <summary>
    /// The confirm-step and decline-step names are accepted here as literals and have no named
    /// constant.
    /// </summary>
    public static bool IsAction(string action) => action is ReadAction
        or JoinAction or ArmJoinAction or SeparateAction or DisarmAction
        or "confirm-step" or "decline-step";

    /// <summary>Apply the exact optimistic-revision precondition implied by the action.</summary>
    public static bool Valid(string action, TrainCompositionRequest? request)
    {
        if (request is null || !IsAction(action)) return false;
        // Record equality also compares the init-only properties, so any other field that is set
        // fails the check. A null SecondaryTrainId passes because null differs from Guid.Empty, so
        // a read may name one Train or none.
        if (action == ReadAction) return request with { SecondaryTrainId = null }
            == new TrainCompositionRequest(0, 0, 0)
            && request.SecondaryTrainId != Guid.Empty;
        // The request must carry a non-empty ConfirmationId, with Confirmed true and every other
        // field at its default.
        if (action is "confirm-step" or "decline-step")
            return request.ConfirmationId is { } id && id != Guid.Empty
                && request with { ConfirmationId = null } == new TrainCompositionRequest(0, 0, 0, true);
        if (request.ConfirmationId is not null) return false;
        // A revision of 0, meaning it was left at its default, fails, and so does a negative one.
        if (request.ExpectedRevision is <= 0 or >= long.MaxValue
            || request.ExpectedFormationRevision is <= 0 or >= long.MaxValue
            || request.ExpectedFreightRevision is <= 0 or >= long.MaxValue
            || !request.Confirmed) return false;
        // Arm-join and join share this rule: a non-empty secondary Train is required and no
        // separation field may be present.
        bool arm = request.SecondaryTrainId is { } secondary && secondary != Guid.Empty
            && request.SeparateAt is null && request.NewId is null && request.NewTrainName is null
            && request.TailLengthMm is null && !request.MarkAsSet;
        // For a separation, SeparateAt must be between 1 and 512 and NewId must be non-empty. A
        // name is optional, but if given it must have 1 to 128 characters with no surrounding
        // whitespace, so " Yard" fails. A tail length is optional, but if given it must be finite
        // and between 0 and 1,000,000, both excluded.
        return action switch
        {
            ArmJoinAction or JoinAction => arm,
            DisarmAction => request.SecondaryTrainId is null && request.SeparateAt is null
                && request.NewId is null && request.NewTrainName is null && request.TailLengthMm is null
                && !request.MarkAsSet,
            SeparateAction => request.SecondaryTrainId is null
                && request.SeparateAt is > 0 and <= 512
                && request.NewId is { } newId && newId != Guid.Empty
                && (request.NewTrainName is not { } name
                    || name.Length is > 0 and <= MaximumNameLength && name == name.Trim())
                && (request.TailLengthMm is not { } tail
                    || double.IsFinite(tail) && tail is > 0 and < 1_000_000),
            _ => false,
        };
    }
}

/// <summary>Operator intent for the tested Journey composition consequence plus optional cars-set ownership.</summary>
public sealed record TrainCompositionRequest(
    long ExpectedRevision = 0,
    long ExpectedFormationRevision = 0,
    long ExpectedFreightRevision = 0,
    bool Confirmed = false)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Guid? SecondaryTrainId { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? SeparateAt { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Guid? NewId { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? NewTrainName { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? TailLengthMm { get; init; }
    /// <summary>
    /// MarkAsSet is left out of the JSON when it is false. Every mutating action shown rejects it
    /// when it is true.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool MarkAsSet { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Guid? ConfirmationId { get; init; }
}
