namespace NorraTia.App.Services;

/// <summary>
/// Operator words for the placement board: the confirmations it asks before
/// placing or removing a train, and the placement owner's own refusals that
/// name the train.
/// </summary>
public static class TrainPlacementWords
{
    /// <summary>
    /// The removal confirmation. Unless the detector is known to read clear,
    /// signals and routes keep the block occupied until it clears.
    /// </summary>
    public static string RemoveConfirm(string train, string block, bool? detectorReadsClear)
    {
        // A null detector reading is treated like occupied, so the prompt only promises an empty
        // block when the detector is known to read clear.
        return detectorReadsClear != true
            ? $"Remove {train} from {block}? Its detector reads occupied, so signals and routes will "
              + "keep the block occupied until it clears."
            : $"Remove {train} from {block}? Its detector reads clear. Signals and routes will treat "
              + "the block as empty.";
    }

    public static string PlaceConfirm(string train, string block)
    {
        // The placement prompt always says occupied, whatever the detector reads.
        return $"Place {train} in {block}? Signals and routes will treat the block as occupied by "
              + $"{train}.";
    }

    /// <summary>
    /// The past-tense verb for a placement action, used in the refusal
    /// sentences whatever the operation.
    /// </summary>
    public static string Verb(string action)
    {
        // The match is exact and case-sensitive. Any action other than "remove" or "turn",
        // including "move" or null, reads as "placed".
        switch (action)
        {
            case "remove":
                return "removed";
            case "turn":
                return "turned";
            default:
                return "placed";
        }
    }

    /// <summary>
    /// A placement mutation's refusal reason as worded operator prose, or null
    /// when the reason is none of the placement owner's own guards.
    /// </summary>
    public static string? Refusal(string? reason, string train, string action, string? subject)
    {
        // The verb is worked out even for reasons that give null, because the guard arms need it.
        var verb = Verb(action);
        // Arms are tried in order. The scheduled arm that names a subject must stay ahead of the
        // general one, or a named schedule would read as a Run to.
        var worded = reason switch
        {
            "train_placement_train_moving" => $"{train} is moving. Stop it first.",
            "train_placement_train_scheduled" when !string.IsNullOrWhiteSpace(subject) =>
                $"The schedule {subject} is running {train}. It can be {verb} once the schedule "
                + $"ends or is stopped.",
            "train_placement_train_scheduled" =>
                $"A Run to is taking {train} to its block. It can be {verb} once it arrives or is "
                + $"stopped.",
            "train_placement_train_driven_by_you" =>
                $"You have {train} on a throttle. It can be {verb} once you release it or control ends.",
            "train_placement_train_driven" =>
                $"Another operator has {train} on a throttle. It can be {verb} once they release "
                + $"it or control ends.",
            _ => null,
        };
        // Null means none of these guards applied, and the caller falls back to the mutation
        // table.
        return worded;
    }
}
