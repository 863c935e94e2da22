using System;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The outcome of the read an operational surface makes of its own rows, kept
/// distinct from the rows themselves.
///
/// A surface whose collection comes back empty because its read threw is not
/// reporting that the yard has nothing to say — it has nothing it can read.
/// Represented as a boolean alongside the collection, these are the same state;
/// as a value that cannot be constructed without a reason, an unavailable
/// reading cannot be mistaken for a quiet yard.
/// </summary>
public readonly record struct SurfaceReadOutcome
{
    private SurfaceReadOutcome(bool readSucceeded, string? reason)
    {
        ReadSucceeded = readSucceeded;
        Reason = reason;
    }

    /// <summary>
    /// Default leaves ReadSucceeded false and Reason null, so a pending read is neither succeeded
    /// nor unavailable, and MaySayNone stays false.
    /// </summary>
    public static SurfaceReadOutcome Pending => default;

    public static SurfaceReadOutcome Succeeded() => new(true, null);

    public static SurfaceReadOutcome Unavailable(string reason)
    {
        // A blank reason is rejected, so IsUnavailable always comes with text the operator can
        // read.
        if (string.IsNullOrWhiteSpace(reason))
        {
            throw new ArgumentException(
                "An unavailable read must carry a reason the operator can act on.",
                nameof(reason));
        }

        return new SurfaceReadOutcome(false, reason);
    }

    public bool ReadSucceeded { get; }

    public string? Reason { get; }

    /// <summary>
    /// With a private constructor, only Unavailable() yields false with a reason, so Pending never
    /// reports as unavailable.
    /// </summary>
    public bool IsUnavailable => !ReadSucceeded && Reason is not null;

    /// <summary>
    /// Whether the surface may state that there is nothing — only a read that
    /// succeeded and found no rows allows it.
    /// </summary>
    public bool MaySayNone(int count) => ReadSucceeded && count == 0;
}
