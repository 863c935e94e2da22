using System;

namespace RenvaTor.Runtime.Core;

/// <summary>What the admission needs to know about a train before it is placed.</summary>
internal sealed record TrainPlacementFacts(bool Moving, string? ScheduleName, Guid? DriverId);

/// <summary>A refusal's reason code and, where one applies, its subject.</summary>
internal sealed record TrainPlacementRefusal(string Reason, string? Subject);

/// <summary>
/// May a player place a train? A train that is moving, running a schedule or being driven
/// is refused.
/// </summary>
internal static class TrainPlacementAdmission
{
    /// <summary>Reason for a moving-train refusal. No subject.</summary>
    internal const string TrainMoving = "train_placement_train_moving";

    /// <summary>Reason for a scheduled-train refusal. The schedule NAME is the subject.</summary>
    internal const string TrainScheduled = "train_placement_train_scheduled";

    /// <summary>Reason for a train-being-driven-by-the-requester refusal.</summary>
    internal const string TrainDrivenByYou = "train_placement_train_driven_by_you";

    /// <summary>Reason for a train-being-driven-by-a-DIFFERENT-player refusal. Neither id appears.</summary>
    internal const string TrainDriven = "train_placement_train_driven";

    /// <summary>Admit or name the refusal. Moving, then scheduled, then driven; the first
    /// that applies is the one the player is told about.</summary>
    internal static TrainPlacementRefusal? Decide(TrainPlacementFacts facts, Guid requester)
    {
        // A null facts record throws rather than being read as an admissible train.
        ArgumentNullException.ThrowIfNull(facts);

        // Moving first, and it carries no subject.
        if (facts.Moving) return new(TrainMoving, null);

        // The schedule name before any driver; a driver's id is never the subject.
        if (facts.ScheduleName is { } scheduleName) return new TrainPlacementRefusal(TrainScheduled, scheduleName);

        // Reached only when the train is neither moving nor scheduled; the requester decides which
        // of the two driven reasons applies, and neither carries an id.
        if (facts.DriverId is { } driver)
            return new TrainPlacementRefusal(
                driver == requester ? TrainDrivenByYou : TrainDriven,
                null);

        // Null means admitted: no refusal applies.
        return null;
    }
}

/// <summary>Thrown when the admission refuses a placement. Carries the refusal.</summary>
internal sealed class TrainPlacementRefusedException : InvalidOperationException
{
    /// <summary>
    /// The refusal a caller reports to the player; reason is one of the TrainPlacementAdmission
    /// constants.
    /// </summary>
    internal TrainPlacementRefusal Refusal { get; }

    /// <summary>The message is the refusal's reason code.</summary>
    internal TrainPlacementRefusedException(TrainPlacementRefusal refusal)
        : base((refusal ?? throw new ArgumentNullException(nameof(refusal))).Reason)
    {
        Refusal = refusal;
    }
}
