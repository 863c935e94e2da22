namespace RenvaTor.Runtime.Contracts;

/// <summary>
///     What the Editor sends to close a pass: which mount the measurement was taken from, the pass it belongs to,
///     and the revision the Editor was last shown this column at.
/// </summary>
public sealed record MarkBrakingCaptureRequest(
    /// <summary>The mount whose column is being edited (the one the Editor opened).</summary>
    Guid MountId,
    /// <summary>The pass the capture belongs to.</summary>
    Guid RunId,
    /// <summary>The revision the Editor holds.</summary>
    long ExpectedRevision);
