namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// An operator reasserts that a dark placeholder block really is
/// empty, when its recorded hold has no train to release it.
/// Marking it clear ends the hold. It must be refused, as a typed word,
/// while a train still sits in the block or a train's own route or run still
/// goes through it.
/// </summary>
public static class DarkBlockClearProtocol
{
    /// <summary>The physical station-consent path, beside the other yard
    /// commands.</summary>
    public const string PhysicalPath = "/api/v1/organization-files/physical-dispatch/dark-block-clear";
    public const string ReceiptAction = "dark-block-clear";
    public const int MaximumReasonLength = 200;

    /// <summary>
    /// These tokens are the typed refusal words. Each one needs a matching arm in Words.
    /// </summary>
    public const string NotDark = "dark_block_clear_not_dark";
    public const string NotHeld = "dark_block_clear_not_held";
    public const string TrainPresent = "dark_block_clear_train_present";
    public const string OnRoute = "dark_block_clear_on_route";
    public const string ReasonInvalid = "dark_block_clear_reason_invalid";
    public const string Unavailable = "dark_block_clear_unavailable";

    /// <summary>
    /// A null reason is accepted, and so is an empty one. Otherwise the reason must be at most 200
    /// characters, carry no leading or trailing whitespace, and contain no control or surrogate
    /// characters, which rules out characters outside the basic plane.
    /// </summary>
    public static bool ValidReason(string? value) =>
        value is null || (value.Length <= MaximumReasonLength
            && value == value.Trim()
            && !value.Any(static c => char.IsControl(c) || char.IsSurrogate(c)));

    /// <summary>
    /// An unknown token yields null, so callers must cope with a refusal that has no text.
    /// </summary>
    public static string? Words(string? token) => token switch
    {
        NotDark => "That block is not dark track.",
        NotHeld => "No train holds that dark block now, so there is nothing to mark clear.",
        TrainPresent => "A train is placed in that block. Move its placement out of the block first.",
        OnRoute => "The train that holds that block has not gone into it yet: its own route or run still goes through it. Cancel the route or the run instead.",
        ReasonInvalid => "The reason is too long or has characters that cannot be shown.",
        Unavailable => "Dark blocks cannot be marked clear right now. Start the session or physical control first.",
        _ => null
    };
}

/// <summary>What a marking ceremony reads about one dark block hold: whose it
/// is, whether that train has entered the block, and whether the train has
/// committed to move on from where it sits.</summary>
public sealed record DarkBlockHoldObservation(
    Guid BlockId,
    string TrainId,
    string TrainName,
    bool Entered,
    bool Committed);
