namespace RenvaTor.Runtime.Core;

/// <summary>
/// The spellings the native sound steps share, kept off the interpreter
/// loop so focused suites read the same truth the loop dispatches on.
/// </summary>
public static class SoundActions
{
    /// <summary>
    /// The configuration schema that holds the sound step verbs.
    /// </summary>
    public const int SchemaVersion = 32;

    /// <summary>Begin a sound.</summary>
    public const string PlaySound = "PlaySound";

    /// <summary>Stop the sound a play step began.</summary>
    public const string StopSound = "StopSound";

    /// <summary>
    /// Whether the action names one of the two sound steps, compared
    /// ordinally and ignoring case.
    /// </summary>
    public static bool IsSoundAction(string? action)
    {
        // Null is never a sound action; case is ignored, so "playsound" matches.
        return action is not null
            && (action.Equals(PlaySound, StringComparison.OrdinalIgnoreCase)
                || action.Equals(StopSound, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Whether the target is the native literal shape: a non-empty Guid.
    /// Literal targets are recognized by shape.
    /// </summary>
    public static bool IsLiteralTarget(string target)
    {
        // The all-zero Guid parses but is refused as a target.
        return Guid.TryParse(target, out Guid id) && id != Guid.Empty;
    }
}
