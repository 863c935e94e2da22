/*
 * Immutable records hold a train's saved block occupancy, facing and commanded direction, and each
 * turnout's position and confirmation.
 */
using System.Collections.Immutable;
using System.Text.Json;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

internal sealed record SavedTrainState(
    string TrainId,
    string DisplayName,
    int DccAddress,
    string CurrentBlockId,
    ImmutableArray<string> OccupiedBlockIds,
    TrainFacingOrientation Facing,
    bool ForwardCommanded,
    Guid ConnectionId)
{
    /// <summary>
    /// This sits outside the positional parameters, so it stays null unless an object initializer
    /// sets it.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("facingConvention")]
    internal SavedFacingConvention? FacingConvention { get; init; }
}

internal sealed record SavedTurnoutState(
    string TurnoutId,
    TurnoutPosition Position,
    bool Confirmed);
