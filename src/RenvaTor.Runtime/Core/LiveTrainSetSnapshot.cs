using System.Collections.Immutable;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Building-local block identity and occupancy state.
/// </summary>
/// <param name="BlockId">Block identity.</param>
/// <param name="Occupied">Whether the block is occupied.</param>
/// <param name="OccupancyKnown">Whether occupancy is known.</param>
/// <param name="OccupyingTrainIds">Trains attributed to this block.</param>
internal sealed record RestoredBlockPlacement(
    Guid BlockId,
    bool Occupied,
    bool OccupancyKnown,
    ImmutableArray<Guid> OccupyingTrainIds)
{
    /// <summary>Restored block placements are never locked.</summary>
    internal bool Locked => false;

    /// <summary>Compares scalar state and the train identities element by element.</summary>
    public bool Equals(RestoredBlockPlacement? other) =>
        other is not null
        && BlockId == other.BlockId
        && Occupied == other.Occupied
        && OccupancyKnown == other.OccupancyKnown
        && OccupyingTrainIds.AsSpan().SequenceEqual(other.OccupyingTrainIds.AsSpan());

    /// <summary>
    /// Folds every train id in order, so placements that Equals treats as equal also hash equally.
    /// A default array and an empty array both give an empty span.
    /// </summary>
    public override int GetHashCode()
    {
        HashCode hash = default;
        hash.Add(BlockId);
        hash.Add(Occupied);
        hash.Add(OccupancyKnown);
        foreach (Guid trainId in OccupyingTrainIds.AsSpan())
        {
            hash.Add(trainId);
        }
        return hash.ToHashCode();
    }

    /// <summary>
    /// Lists the train ids themselves instead of the array's own text. A default array prints as
    /// [].
    /// </summary>
    public override string ToString() =>
        $"RestoredBlockPlacement {{ BlockId = {BlockId}, Occupied = {Occupied}, OccupancyKnown = {OccupancyKnown}, OccupyingTrainIds = [{string.Join(", ", OccupyingTrainIds.AsSpan().ToArray())}] }}";
}

/// <summary>
/// Building-local train placement.
/// </summary>
/// <param name="TrainId">Train identity.</param>
/// <param name="DisplayName">Display name.</param>
/// <param name="DccAddress">DCC/controller address.</param>
/// <param name="CurrentBlockId">Current block.</param>
/// <param name="OccupiedBlockIds">Blocks occupied by the train.</param>
/// <param name="Facing">Operator-visible orientation.</param>
/// <param name="ForwardCommanded">Last known controller direction.</param>
/// <param name="ConnectionId">Owning connection identity.</param>
internal sealed record RestoredTrainPlacement(
    Guid TrainId,
    string DisplayName,
    int DccAddress,
    Guid CurrentBlockId,
    ImmutableArray<Guid> OccupiedBlockIds,
    TrainFacingOrientation Facing,
    bool ForwardCommanded,
    Guid ConnectionId)
{
    /// <summary>Restored runtime speed is stopped.</summary>
    internal int SpeedStep => 0;
}

/// <summary>Building-local turnout position.</summary>
/// <param name="Id">Turnout identity.</param>
/// <param name="Position">Restored position value.</param>
internal sealed record RestoredTurnoutPlacement(TurnoutIdentity Id, TurnoutPosition Position)
{
    /// <summary>Restored turnout positions are not confirmed.</summary>
    internal bool Confirmed => false;
}
