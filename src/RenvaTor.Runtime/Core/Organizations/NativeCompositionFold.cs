/*
 * Folds a fixed set of starting trains and a recorded composition state into the current train
 * set, and builds the next state for joins, splits, conversions, standing trains and coupling-pair
 * changes. Apply does the folding and the checking: identities must be unambiguous, every
 * locomotive must be conserved, and every pair must name a live train. Each mutating method first
 * runs Apply on the current state, builds new rows, then hands them to Next. Next bumps the
 * revision, sorts the rows, recomputes the schema version, validates, and runs Apply again, so a
 * bad successor throws instead of being returned. State rows refer to starting trains only by
 * TrainId and ConsistId, so the same starting set has to be passed on every call.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations
{
    internal static class NativeCompositionFold
    {
        /// <summary>
        /// Returns the folded trains keyed by TrainId, plus three id sets: persisted rows (those
        /// not SessionOnly), session-created rows, and retired trains. Any inconsistency throws
        /// InvalidDataException with a fixed code string.
        /// </summary>
        internal static NativeCompositionResult Apply(
            IEnumerable<NativeCompositionTrain> startingTrains,
            NativeCompositionState state)
        {
            ArgumentNullException.ThrowIfNull(startingTrains);
            ArgumentNullException.ThrowIfNull(state);

            var trains = new Dictionary<Guid, NativeCompositionTrain>();
            var consists = new HashSet<Guid>();
            foreach (var train in startingTrains)
            {
                // Each starting train needs non-empty ids and an initialized Units array, and both
                // TrainId and ConsistId must be unique across the set; a duplicate of either fails
                // the TryAdd/Add.
                if (train is null || train.TrainId == Guid.Empty || train.ConsistId == Guid.Empty
                    || train.Units.IsDefault || !trains.TryAdd(train.TrainId, train)
                    || !consists.Add(train.ConsistId))
                {
                    throw new InvalidDataException("native_composition_train_identity_ambiguous");
                }
            }

            var actual = new List<NativeCompositionTrain>();
            // A retired row must point at a starting train with the same consist, so only trains
            // from the starting set can be retired.
            foreach (var row in state.Retired)
            {
                if (!trains.TryGetValue(row.TrainId, out var train)
                    || train.ConsistId != row.ConsistId)
                {
                    throw new InvalidDataException("native_composition_train_missing");
                }

                actual.Add(train);
            }

            foreach (var row in state.Trains)
            {
                if (row.SessionOnly)
                {
                    // A session-created row must not collide with any starting TrainId or
                    // ConsistId, even one that is retired.
                    if (trains.ContainsKey(row.TrainId) || consists.Contains(row.ConsistId))
                        throw new InvalidDataException("native_composition_identity_reused");
                    continue;
                }

                // A persisted row must match a starting train and consist, and must not also be
                // retired.
                if (!trains.TryGetValue(row.TrainId, out var train)
                    || train.ConsistId != row.ConsistId
                    || state.Retired.Any(other => other.TrainId == row.TrainId))
                {
                    throw new InvalidDataException("native_composition_train_missing");
                }

                actual.Add(train);
            }
            // The "before" side holds the units of every starting train that a row touches or that
            // is retired. The "after" side holds every row's units, including session-created
            // ones. Starting trains that no row mentions are outside this check.
            var beforeUnits = actual
                .SelectMany(train => train.Units)
                .Select(unit => unit.LocomotiveId)
                .ToArray();
            var afterUnits = state.Trains
                .SelectMany(train => train.Units)
                .Select(unit => unit.LocomotiveId)
                .ToArray();
            // Equal lengths, no duplicates before, and equal sets together force the after side to
            // be duplicate-free too. For example, before {A,B} and after {A,A} fail the set check,
            // while after {B,A} passes.
            if (beforeUnits.Length != afterUnits.Length
                || beforeUnits.Distinct().Count() != beforeUnits.Length
                || !beforeUnits.ToHashSet().SetEquals(afterUnits))
            {
                throw new InvalidDataException("native_composition_power_not_conserved");
            }

            // Retired trains are removed before the rows are applied. A train that was both
            // retired and listed as a row has already been rejected above.
            foreach (var retired in state.Retired)
                trains.Remove(retired.TrainId);
            foreach (var row in state.Trains)
            {
                // A session-created row builds a fresh train. A persisted row overwrites Units and
                // Lead on the starting train, but keeps the old VirtualAddress unless the row
                // carries a positive one.
                trains[row.TrainId] = row.SessionOnly
                    ? new(
                        row.TrainId,
                        row.ConsistId,
                        row.Name,
                        row.VirtualAddress,
                        row.Units) { Lead = row.Lead }
                    : trains[row.TrainId] with
                    {
                        Units = row.Units,
                        Lead = row.Lead,
                        VirtualAddress = row.VirtualAddress > 0
                            ? row.VirtualAddress
                            : trains[row.TrainId].VirtualAddress
                    };
            }
            // Pairs are checked only after retirements and rows are applied, so a pair naming a
            // retired or absorbed train is rejected.
            if (state.Pairs.Any(pair =>
                !trains.ContainsKey(pair.PrimaryTrainId) || !trains.ContainsKey(pair.SecondaryTrainId)))
            {
                throw new InvalidDataException("native_composition_pair_train_missing");
            }

            return new(
                trains.ToImmutableDictionary(),
                state.Trains.Where(row => !row.SessionOnly)
                    .Select(row => row.TrainId).ToImmutableHashSet(),
                state.Trains.Where(row => row.SessionOnly)
                    .Select(row => row.TrainId).ToImmutableHashSet(),
                state.Retired.Select(row => row.TrainId).ToImmutableHashSet());
        }

        /// <summary>
        /// Merges the absorbed train into the survivor, which takes the given units. Locomotive
        /// conservation in Apply means those units must cover both trains' former units.
        /// </summary>
        internal static NativeCompositionState Join(
            IEnumerable<NativeCompositionTrain> startingTrains,
            NativeCompositionState state,
            Guid survivorTrainId,
            Guid absorbedTrainId,
            ImmutableArray<NativeCompositionUnit> units,
            int? survivorDial = null,
            Guid? lead = null)
        {
            var starting = startingTrains.ToArray();
            var result = Apply(starting, state);
            // Apply runs first, so both ids are resolved against the folded state, and a train
            // created earlier in the session can take part.
            if (survivorTrainId == absorbedTrainId
                || !result.Trains.TryGetValue(survivorTrainId, out var survivor)
                || !result.Trains.TryGetValue(absorbedTrainId, out var absorbed))
            {
                throw new InvalidDataException("native_composition_train_missing");
            }
            var rows = state.Trains
                .Where(row => row.TrainId != survivorTrainId && row.TrainId != absorbedTrainId)
                .Append(Composed(survivor, result, units, Row(state, survivorTrainId),
                    survivorDial, lead) with
                    {
                        IsSet = false,
                        Body = ImmutableArray<NativeSimulationTrackSpan>.Empty
                    });
            // A session-created absorbed train is just dropped from the rows. Apply only accepts
            // retired entries that match a starting train, so retiring it would throw.
            var retired = result.Created.Contains(absorbedTrainId)
                ? state.Retired
                : state.Retired.Add(new(absorbedTrainId, absorbed.ConsistId));
            // Any earlier removal record for the absorbed train is replaced by one pointing at the
            // survivor, which leaves at most one record per absorbed id.
            var removed = state.Removed
                .Where(row => row.TrainId != absorbedTrainId)
                .Append(new NativeDesktopTrainRemoval(absorbedTrainId, survivorTrainId))
                .OrderBy(row => row.TrainId)
                .ToImmutableArray();
            // Pairs naming either train are discarded. The survivor's row is rebuilt with IsSet
            // false and an empty body.
            return Next(starting, state with
            {
                Pairs = ImmutableCollectionsMarshal.AsImmutableArray(state.Pairs
                    .Where(pair => !pair.Names(survivorTrainId)
                        && !pair.Names(absorbedTrainId))
                    .ToArray()),
                Removed = removed
            }, rows, retired);
        }

        /// <summary>
        /// Moves part of the source train's units into a new session-only train. Conservation in
        /// Apply requires staying plus leaving units to equal the source's units.
        /// </summary>
        internal static NativeCompositionState Split(
            IEnumerable<NativeCompositionTrain> startingTrains,
            NativeCompositionState state,
            Guid sourceTrainId,
            ImmutableArray<NativeCompositionUnit> staying,
            NativeComposedTrain leaving,
            ImmutableArray<NativeSimulationTrackSpan> stayingBody = default,
            Guid? stayingLead = null)
        {
            ArgumentNullException.ThrowIfNull(leaving);

            var starting = startingTrains.ToArray();
            var result = Apply(starting, state);
            if (!result.Trains.TryGetValue(sourceTrainId, out var source))
                throw new InvalidDataException("native_composition_train_missing");
            // The leaving train must be new: not a current train id, and its TrainId and ConsistId
            // unused by any current or retired train.
            if (!leaving.SessionOnly
                || result.Trains.ContainsKey(leaving.TrainId)
                || state.Retired.Any(row => row.TrainId == leaving.TrainId
                    || row.ConsistId == leaving.ConsistId)
                || result.Trains.Values.Any(row => row.ConsistId == leaving.ConsistId))
            {
                throw new InvalidDataException("native_composition_identity_reused");
            }

            // The source row is replaced by one holding the staying units. A default stayingBody
            // is stored as an empty array.
            var trainRows = state.Trains
                .Where(row => row.TrainId != sourceTrainId)
                .Append(Composed(source, result, staying,
                    Row(state, sourceTrainId), lead: stayingLead) with
                    {
                        Body = stayingBody.IsDefault
                            ? ImmutableArray<NativeSimulationTrackSpan>.Empty
                            : stayingBody
                    })
                .Append(leaving);

            return Next(
                starting,
                state with
                {
                    Removed = state.Removed
                        .Where(row => row.TrainId != leaving.TrainId)
                        .ToImmutableArray()
                },
                trainRows,
                state.Retired);
        }

        /// <summary>
        /// Returns the existing row for the train, or null when the train has no row yet.
        /// </summary>
        private static NativeComposedTrain? Row(NativeCompositionState state, Guid trainId)
        {
            return state.Trains.FirstOrDefault(row => row.TrainId == trainId);
        }

        /// <summary>
        /// Builds the row for a train whose units are being replaced. The third constructor
        /// argument is false for starting trains and true for session-created ones.
        /// </summary>
        private static NativeComposedTrain Composed(
            NativeCompositionTrain train,
            NativeCompositionResult current,
            ImmutableArray<NativeCompositionUnit> units,
            NativeComposedTrain? previous,
            int? dial = null,
            Guid? lead = null)
        {
            // LeftBy carries over from the previous row only when the train is left with no units.
            var leftBy = units.IsEmpty ? previous?.LeftBy : null;
            // A lead equal to the first unit is stored as null, and so is any lead on an empty
            // train.
            Guid? preferredLead = lead is { } value
                && !units.IsEmpty && value != units[0].LocomotiveId
                    ? value
                    : null;
            // For a starting train, the row keeps an empty name. Its address is 0 when the train
            // has no units; otherwise it is the dial, then the previous row's address, then 0.
            if (!current.Created.Contains(train.TrainId))
            {
                return new(
                    train.TrainId,
                    train.ConsistId,
                    false,
                    "",
                    units.IsEmpty ? 0 : dial ?? previous?.VirtualAddress ?? 0,
                    units)
                {
                    LeftBy = leftBy,
                    Lead = preferredLead
                };
            }

            // A session-created train with units keeps its own positive address; otherwise it
            // needs a dial. For example, address 0 with dial 3 gives 3, while address 0 with no
            // dial throws.
            var address = units.IsEmpty
                ? 0
                : train.VirtualAddress > 0
                    ? train.VirtualAddress
                    : dial ?? throw new InvalidDataException("native_composition_dial_required");
            return new(
                train.TrainId,
                train.ConsistId,
                true,
                train.Name,
                address,
                units)
            {
                NameOrigin = previous?.NameOrigin ?? TrainNameOrigin.Initial,
                LeftBy = leftBy,
                IsSet = units.IsEmpty && previous?.IsSet == true,
                Lead = preferredLead
            };
        }

        /// <summary>
        /// Adds a new session-only train with no units and fresh identities.
        /// </summary>
        internal static NativeCompositionState Converted(
            IEnumerable<NativeCompositionTrain> startingTrains,
            NativeCompositionState state,
            NativeComposedTrain converted)
        {
            ArgumentNullException.ThrowIfNull(converted);

            var starting = startingTrains.ToArray();
            var result = Apply(starting, state);
            if (!converted.SessionOnly
                || !converted.Units.IsEmpty
                || result.Trains.ContainsKey(converted.TrainId)
                || result.Trains.Values.Any(row => row.ConsistId == converted.ConsistId)
                || state.Retired.Any(row => row.TrainId == converted.TrainId
                    || row.ConsistId == converted.ConsistId))
            {
                throw new InvalidDataException("native_composition_identity_reused");
            }

            return Next(
                starting,
                state,
                state.Trains.Append(converted),
                state.Retired);
        }

        /// <summary>
        /// Rewrites a unitless train's row to record LeftBy and its body. A train that still has
        /// units is rejected.
        /// </summary>
        internal static NativeCompositionState Standing(
            IEnumerable<NativeCompositionTrain> startingTrains,
            NativeCompositionState state,
            Guid trainId,
            Guid? leftBy,
            ImmutableArray<NativeSimulationTrackSpan> body)
        {
            var starting = startingTrains.ToArray();
            var result = Apply(starting, state);
            if (!result.Trains.TryGetValue(trainId, out var train) || !train.Units.IsEmpty)
                throw new InvalidDataException("native_composition_train_missing");

            var row = Composed(
                train,
                result,
                ImmutableArray<NativeCompositionUnit>.Empty,
                Row(state, trainId)) with { LeftBy = leftBy, Body = body.IsDefault
                    ? ImmutableArray<NativeSimulationTrackSpan>.Empty
                    : body };
            return Next(starting, state,
                state.Trains.Where(other => other.TrainId != trainId).Append(row), state.Retired);
        }

        /// <summary>
        /// Replaces all coupling pairs, sorted by PrimaryTrainId. The Apply run inside Next rejects
        /// any pair naming a missing train.
        /// </summary>
        internal static NativeCompositionState WithPairs(
            IEnumerable<NativeCompositionTrain> startingTrains,
            NativeCompositionState state,
            IEnumerable<NativeCouplingPair> pairs)
        {
            return Next(
                startingTrains.ToArray(),
                state with
                {
                    Pairs = ImmutableCollectionsMarshal.AsImmutableArray(
                        pairs.OrderBy(pair => pair.PrimaryTrainId).ToArray())
                },
                state.Trains,
                state.Retired);
        }

        private static NativeCompositionState Next(
            NativeCompositionTrain[] starting,
            NativeCompositionState state,
            IEnumerable<NativeComposedTrain> trains,
            ImmutableArray<NativeRetiredTrain> retired)
        {
            // Revision is incremented in a checked context, so overflow throws OverflowException.
            // Rows are sorted by TrainId, so the stored order does not depend on how the caller
            // built them.
            var next = state with
            {
                Revision = checked(state.Revision + 1),
                Trains = ImmutableCollectionsMarshal.AsImmutableArray(
                    trains.OrderBy(row => row.TrainId).ToArray()),
                Retired = ImmutableCollectionsMarshal.AsImmutableArray(
                    retired.OrderBy(row => row.TrainId).ToArray())
            };
            // The schema version is derived from next.Trains, so it must be computed after the
            // sorted trains are set.
            next = next with
            {
                SchemaVersion = NativeCompositionState.SchemaFor(next.Trains)
            };
            // The validation uses the layout id of the incoming state. The replay of Apply
            // discards its result and only ensures the successor folds without throwing.
            NativeCompositionState.Validate(next, state.LayoutId);
            Apply(starting, next);
            return next;
        }
    }
}
