namespace RenvaTor.Runtime.Core;

using System;

/// <summary>
/// Read result: availability, the node id when available, otherwise a failure reason.
/// </summary>
internal sealed record NodeIdentitySnapshot(
    NodeIdentityAvailability Availability,
    Guid? NodeId,
    string? FailureReason);
