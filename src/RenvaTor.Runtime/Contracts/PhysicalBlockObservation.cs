using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>Current physical occupancy and detector evidence for one track block.</summary>
/// <param name="BlockId">Stable track block instance identifier.</param>
/// <param name="OccupancyKnown">False when the block occupancy is unknown.</param>
/// <param name="Occupied">True when the block is occupied.</param>
public sealed record PhysicalBlockObservation(
    Guid BlockId,
    bool OccupancyKnown,
    bool Occupied)
{
    /// <summary>Trains recognized in this block.</summary>
    public ImmutableArray<Guid> OccupantTrainIds { get; init; } = ImmutableArray<Guid>.Empty;

    /// <summary>True when the block's detectors read clear.</summary>
    public bool DetectorReadsClear { get; init; }

    /// <inheritdoc />
    public bool Equals(PhysicalBlockObservation? other) =>
        other is not null
        && BlockId == other.BlockId
        && OccupancyKnown == other.OccupancyKnown
        && Occupied == other.Occupied
        && DetectorReadsClear == other.DetectorReadsClear
        && OccupantTrainIds.AsSpan().SequenceEqual(other.OccupantTrainIds.AsSpan());

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // Every field that Equals compares is added here, so equal observations always produce
        // equal hash codes.
        HashCode hash = new();
        hash.Add(BlockId);
        hash.Add(OccupancyKnown);
        hash.Add(Occupied);
        hash.Add(DetectorReadsClear);
        // Hash each occupant in order so the hash matches the order-sensitive sequence comparison
        // in Equals. Hashing the array itself would follow its reference and give equal
        // observations different hash codes.
        foreach (Guid occupant in OccupantTrainIds.AsSpan())
        {
            hash.Add(occupant);
        }

        return hash.ToHashCode();
    }

    /// <inheritdoc />
    public override string ToString() =>
        $$"""
        PhysicalBlockObservation { BlockId = {{BlockId}}, OccupancyKnown = {{OccupancyKnown}}, Occupied = {{Occupied}}, OccupantTrainIds = [{{string.Join(", ", OccupantTrainIds.AsSpan().ToArray())}}], DetectorReadsClear = {{DetectorReadsClear}} }
        """;
}
