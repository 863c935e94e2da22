/*
 * Immutable records carry cloud gameplay state: whether a layout is locked by an active session,
 * and a summary of one operating session.
 */
using System;

namespace RenvaTor.Runtime.Contracts;

public sealed record CloudLayoutSessionLock(
    bool IsActive,
    string? Sentence,
    bool CanEnd,
    Guid? SessionId,
    Guid? OpsSessionId,
    Guid? GameplaySessionId,
    string? SessionName,
    string? SessionState,
    string? StartedByName,
    string? StartedAtUtc)
{
    /// <summary>
    /// Shared instance with both flags false and every optional field null.
    /// </summary>
    public static CloudLayoutSessionLock Unlocked { get; } =
        new(false, null, false, null, null, null, null, null, null, null);
}

/// <summary>
/// Richness and CanEnd default to null when not supplied.
/// </summary>
public sealed record CloudOperatingSession(
    Guid Id,
    Guid LayoutId,
    string LayoutName,
    string Name,
    int Status,
    int ActiveParticipantCount,
    int MaxParticipants,
    int CurrentShift,
    int? Richness = null,
    bool? CanEnd = null);
