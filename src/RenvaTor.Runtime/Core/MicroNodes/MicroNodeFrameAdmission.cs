namespace RenvaTor.Runtime.Core.MicroNodes;

/// <summary>The monotonic admission verdict after envelope validation (reasons: CONFIG-CC-MN-NORMALIZE,
/// CONFIG-CC-MN-COMMAND-ACK).</summary>
internal enum MicroNodeFrameAdmission : byte
{
    /// <summary>
    /// Ordered as a monotonic verdict from best to worst; both Accepted and AcceptedWithGap admit
    /// the frame.
    /// </summary>
    Accepted = 0,
    AcceptedWithGap = 1,
    Duplicate = 2,
    Stale = 3,
    Invalid = 4,
}
