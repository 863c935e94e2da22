using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Record equality compares the ImmutableArray members by array reference, so matching contents in
/// separate arrays compare unequal.
/// </summary>
public sealed record PhysicalDispatchSignal(
    Guid SignalNodeId,
    string Name,
    string SystemCode,
    string Aspect,
    string AspectCode,
    string AspectName,
    int? MaximumSpeedMph,
    bool IsHeld,
    Guid? HoldOwnerOperatorId,
    bool CanHold,
    bool CanRelease,
    string OutputStatus,
    string OutputReason,
    string Reason)
{
    public string OutputAppearance { get; init; }
    public string AspectControl { get; init; }
    public string? AspectController { get; init; }
    /// <summary>
    /// Starts empty rather than default, so enumerating it does not throw when left unset.
    /// </summary>
    public ImmutableArray<string> AspectChoices { get; init; } = [];
    public string SignalLogic { get; init; }
    public SignalAttachmentObservation? Attachment { get; init; }
    public bool Virtual { get; init; }
    public Guid? MastId { get; init; }
    public ImmutableArray<Guid> CellIds { get; init; } = [];
    /// <summary>What powers the signal head (a command-station output or a hosted node); null when not reported.</summary>
    public string? PowerSource { get; init; }
    /// <summary>The workstation whose lockout must be held before this signal may be changed; null when none.</summary>
    public Guid? RequiredLockoutWorkstationId { get; init; }
}
