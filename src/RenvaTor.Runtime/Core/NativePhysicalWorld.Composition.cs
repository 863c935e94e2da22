/*
 * Reads the committed composition state stored under "nativeComposition" for the current layout.
 * Folding applies that state to the starting trains built from adopted definitions, and returns
 * null when nothing is committed. The id query collects consist ids from both the active and the
 * retired rows. The capacity override is stored under the gate.
 */
using System.Collections.Immutable;
using System.Text.Json.Nodes;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

internal sealed partial class NativePhysicalWorld
{
    internal void SetCompositeCapacitySeam(int? bytes)
    {
        lock (gate)
        {
            compositeCapacitySeamBytes = bytes;
        }
    }

    private NativeCompositionResult? FoldComposition(
        ImmutableArray<SoftwareConsistDefinition> adopted)
    {
        NativeCompositionState committed = NativeCompositionState.ReadField(
            operationalData, "nativeComposition", scope.LayoutId);
        // Null tells the caller there is no committed composition to fold.
        return committed.IsEmpty
            ? null
            : NativeCompositionFold.Apply(
                StartingDefinitions(adopted).Select(StartingTrain), committed);
    }

    private ImmutableHashSet<Guid> CompositionConsistIds()
    {
        NativeCompositionState state = NativeCompositionState.ReadField(
            operationalData, "nativeComposition", scope.LayoutId);
        // Retired ids are included, so a consist that left the composition is still counted as
        // composition-owned.
        return state.Trains.Select(row => row.ConsistId)
            .Concat(state.Retired.Select(row => row.ConsistId))
            .ToImmutableHashSet();
    }
}
