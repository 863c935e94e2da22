/*
 * Turns saved freight cuts into engineless train rows in one pass that moves the freight state to
 * schema version 4 and empties its cut list. Convert returns the new state together with each cut
 * paired with the row made from it, so a caller can report each pair through Log with a refusal
 * reason or null.
 */
using RenvaTor.Runtime.Contracts;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>Converts saved freight cut records to engineless-train records.</summary>
internal static class NativeFreightConversion
{
    internal static (NativeSimulationFreightState State, ImmutableArray<Converted> Changed) Convert(
        NativeSimulationFreightState state,
        IReadOnlyDictionary<Guid, RuntimeRollingStock> inventory,
        Func<Guid, bool> onRailroad,
        bool keepBody)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(inventory);
        ArgumentNullException.ThrowIfNull(onRailroad);
        // A state already at version 4 comes back unchanged with no pairs, so running Convert
        // again on its own output does nothing.
        if (state.SchemaVersion == 4)
            return (state, ImmutableArray<Converted>.Empty);
        // Identity order keeps the one-time train identity assignment deterministic and repeatable.
        ImmutableArray<Converted> changed = [.. state.Cuts
            .OrderBy(cut => cut.CutId)
            .Select(cut =>
            {
                NativeSimulationFreightCut removed = cut;
                // LeftBy is set only when the cut came from another train that onRailroad still
                // reports; a cut whose SourceTrainId equals its own CutId gets null. A missing
                // name becomes an empty string, and Body stays empty unless keepBody is set.
                var row = new NativeComposedTrain(
                    cut.CutId,
                    cut.CutId,
                    true,
                    TrainCouplingDecider.EnginelessPartName(cut.CarIds, inventory) ?? string.Empty,
                    0,
                    ImmutableArray<NativeCompositionUnit>.Empty)
                {
                    LeftBy = cut.SourceTrainId != cut.CutId && onRailroad(cut.SourceTrainId)
                        ? cut.SourceTrainId
                        : null,
                    IsSet = cut.IsSet,
                    Body = keepBody ? cut.Footprint : [],
                };
                return new Converted(removed, row);
            })];
        // The cuts can be dropped from the state here because each one now lives on as a returned
        // row.
        return (state with
        {
            SchemaVersion = 4,
            Cuts = ImmutableArray<NativeSimulationFreightCut>.Empty,
        }, changed);
    }

    /// <summary>Traces the outcome of one cut's conversion.</summary>
    internal static void Log(
        Converted converted,
        Guid layoutId,
        string? refusal)
    {
        // A null refusal means the conversion went through, and the train name is passed through
        // RuntimeTrace.Bounded before it is written.
        string message = refusal is null
            ? $"saved freight cut {converted.Cut.CutId:D} ({converted.Cut.CarIds.Length} car(s)) is now the engineless train " +
                $"\"{RuntimeTrace.Bounded(converted.Row.Name)}\" in block {converted.Cut.CurrentBlockId:D} layout {layoutId:D}"
            : $"saved freight cut {converted.Cut.CutId:D} ({converted.Cut.CarIds.Length} car(s)) in block {converted.Cut.CurrentBlockId:D} " +
                $"could not become an engineless train: {refusal} layout {layoutId:D}";
        RuntimeTrace.Write(message);
    }

    internal sealed record Converted(
        NativeSimulationFreightCut Cut,
        NativeComposedTrain Row);
}
