/*
 * Caches parsed operational data for each layout definition, tied weakly to the definition
 * instance, so repeated lookups with the same snapshot string reuse one parsed entry. For rejects
 * snapshots from another layout or with a restore failure, gets or creates the definition's
 * Holder, and returns the held Entry when its data is the same string reference. Otherwise it
 * parses a new Entry and stores it only if parsing succeeded. Each Entry builds its formation
 * reports lazily and keeps one Answers set per consists dictionary, whose concurrent maps start
 * empty.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal static class NativePhysicalOperatingEquipmentCache
{
    // Keep the parsed/indexed data and its answers with the immutable definition and operational data
    // instead of rebuilding them for each call.
    private static readonly ConditionalWeakTable<LayoutRuntimeDefinition, Holder> Holders = new();

    internal static Entry? For(
        LayoutRuntimeDefinition definition,
        NativePhysicalWorldSnapshot world)
    {
        // A layout mismatch or restore failure returns null before any holder is created or
        // touched.
        if (definition.LayoutId != world.Scope.LayoutId || world.RestoreFailure is not null)
            return null;
        var holder = Holders.GetValue(definition, static created => new Holder(created));
        var data = world.OperationalDataJson;
        var latest = holder.Latest;
        // This compares references, not text, so an equal string in a different instance still
        // causes a reparse.
        if (latest is not null && ReferenceEquals(latest.OperationalData, data))
            return latest;
        var entry = Entry.Read(holder, definition.LayoutId, data);
        // A failed parse leaves the previous Latest in place, so the same bad data is parsed again
        // on every call.
        if (entry is not null)
            holder.Latest = entry;
        return entry;
    }

    internal sealed class Holder
    {
        /// <summary>
        /// Volatile so other threads see the newest Entry; two concurrent parses can both write,
        /// and the last write wins.
        /// </summary>
        private volatile Entry? latest;

        public Holder(LayoutRuntimeDefinition definition)
        {
            var ids = definition.Roster.Inventory.Select(static row => row.Id).ToArray();
            // With ids A, B, A the distinct count is 2 against a length of 3, so the inventory map
            // is left empty, since ToDictionary would throw on the duplicate key.
            InventoryDistinct = ids.Distinct().Count() == ids.Length;
            Inventory = InventoryDistinct
                ? definition.Roster.Inventory.ToDictionary(static row => row.Id)
                : new Dictionary<Guid, RuntimeRollingStock>();
        }

        internal IReadOnlyDictionary<Guid, RuntimeRollingStock> Inventory { get; }
        internal bool InventoryDistinct { get; }
        internal Entry? Latest
        {
            get => latest;
            set => latest = value;
        }
    }

    internal sealed class Entry
    {
        private readonly Lazy<NativePhysicalFormationReportState?> reports;
        private volatile Answers? answers;
        private Entry(
            Holder holder,
            string data,
            NativeSimulationFormationState? formation,
            NativeCompositionState? composition)
        {
            Holder = holder;
            OperationalData = data;
            Formation = formation;
            Composition = composition;
            // ExecutionAndPublication runs the parse at most once, and a null result, whether from
            // a missing formation or a failure, is cached like any other value.
            reports = new Lazy<NativePhysicalFormationReportState?>(() =>
            {
                if (formation is null)
                    return null;
                try
                {
                    using var document = JsonDocument.Parse(data);
                    return NativePhysicalFormationReportState.Read(document.RootElement, formation);
                }
                catch (Exception)
                {
                    return null;
                }
            }, LazyThreadSafetyMode.ExecutionAndPublication);
        }

        internal Holder Holder { get; }
        internal string OperationalData { get; }
        internal NativeSimulationFormationState? Formation { get; }
        internal NativeCompositionState? Composition { get; }
        internal NativePhysicalFormationReportState? Reports => reports.Value;

        internal Answers For(System.Collections.Immutable.ImmutableDictionary<Guid, NativeWorldConsist> consists)
        {
            var latest = answers;
            // A single slot keyed by dictionary reference, so a different consists dictionary
            // replaces the answers and drops their filled maps.
            if (latest is not null && ReferenceEquals(latest.Consists, consists))
                return latest;
            return answers = new Answers(consists);
        }

        internal static Entry? Read(Holder holder, Guid layoutId, string data)
        {
            try
            {
                using var document = JsonDocument.Parse(data);
                // A non-object root gives null, but missing properties only leave Formation or
                // Composition null.
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                    return null;
                var formation = document.RootElement.TryGetProperty("nativeFormation", out var formationNode)
                    ? NativeSimulationFormationState.Read(formationNode.GetRawText(), layoutId)
                    : null;
                var composition = document.RootElement.TryGetProperty("nativeComposition", out var compositionNode)
                    ? NativeCompositionState.Read(compositionNode.GetRawText(), layoutId)
                    : null;
                return new Entry(holder, data, formation, composition);
            }
            catch (Exception)
            {
                // Malformed JSON and exceptions from either Read call both end here as null.
                return null;
            }
        }
    }

    internal sealed class Answers
    {
        public Answers(
            System.Collections.Immutable.ImmutableDictionary<Guid, NativeWorldConsist> consists)
        {
            Consists = consists;
            Equipment = new();
            Lengths = new();
        }
        internal System.Collections.Immutable.ImmutableDictionary<Guid, NativeWorldConsist> Consists { get; }
        internal ConcurrentDictionary<Guid, NativePhysicalOperatingEquipmentResult> Equipment { get; }
        internal ConcurrentDictionary<Guid, (decimal? Length, NativeTrainMovementLengthSource? Source)> Lengths { get; }
    }
}
