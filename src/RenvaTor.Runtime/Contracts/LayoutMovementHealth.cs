using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;

namespace RenvaTor.Runtime.Contracts;

/// <summary>Movement diagnosis for the current layout state revision.</summary>
public sealed record LayoutMovementHealth(
    Guid LayoutId,
    string Source,
    long Revision,
    DateTimeOffset AtUtc,
    ImmutableArray<TrainMovementDiagnosis> Trains,
    int TrainCount,
    string Summary,
    string Reason)
{
    /// <summary>Slot facts reported when fleet consensus was unavailable or failed.</summary>
    public ImmutableArray<LayoutSlotNotice> Slots { get; init; } = ImmutableArray<LayoutSlotNotice>.Empty;

    /// <summary>Roster facts reported when fleet artwork consensus was unavailable or failed.</summary>
    public ImmutableArray<LayoutRosterNotice> Roster { get; init; } = ImmutableArray<LayoutRosterNotice>.Empty;
}
