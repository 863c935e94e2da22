using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

/// <summary>One hardware block's descriptive feedback for the touch surface, resolved by the same matching the
/// actuator read uses so the named geometry shows the block the driver's command is actually commanding.</summary>
public sealed record HardwareBlockFeedback(
    Guid BlockId,
    string Name,
    string Kind,
    Guid? ConnectionId,
    string? DetectorAddress,
    string State,
    DateTimeOffset? LastChangedAtUtc)
{
    /// <summary>The short words printed beside this block on the lane track, when this equipment currently holds
    /// a track away act (or a session-level occupied hold for this piece) or a reverse consequence delay;
    /// absent during ordinary operation so the lane reads exactly as it does today.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? HoldText { get; init; }
}
