using System.Collections.Immutable;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// What the runtime knows of one movable device: its kind and controller, its accessory address
/// range (and whether a Märklin 7686 is programmed), current and startup positions, how alignment is
/// confirmed, its step and turn times, its feedback address range, positions, tracks and feedback
/// contacts, the generic operations section (if any) and the device object it was read from.
/// </summary>
internal sealed record MovableDeviceDescriptor(
    string Kind,
    MovableControllerType Controller,
    int BaseAddress,
    int AddressCount,
    bool Programmed,
    int CurrentPositionIndex,
    int StartupPositionIndex,
    string ConfirmationMode,
    int StepTimeMs,
    int TurnTimeMs,
    int FeedbackAddress,
    int FeedbackAddressCount,
    ImmutableArray<MovablePositionDefinition> Positions,
    ImmutableArray<MovableTrackDefinition> Tracks,
    ImmutableArray<MovableFeedbackContact> FeedbackContacts,
    JsonElement? GenericOperations,
    JsonElement Data)
{
    internal int SwitchTimeMs { get; init; }

    /// <summary>Exit-to-track map; null when the device declares none.</summary>
    internal ImmutableArray<MovableExitMapping>? ExitMap { get; init; }

    /// <summary>Transfer-table position count, when it could be derived.</summary>
    internal int? TcPositionCount { get; init; }

    /// <summary>Why transfer-table timing could not be derived, or null.</summary>
    internal string? TcTimingRefusal { get; init; }
}
