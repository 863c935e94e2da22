/*
 * Handles the track work, train symbol and turnout traversal records stored inside the
 * `operationalData` JSON text, along with small helpers for automation positions, industry sites
 * and consist splits. Each writer parses `operationalData`, sets one top-level property,
 * re-serializes it and checks that the result is at most 8 MiB of UTF-8. Only then does it replace
 * the text, increment `revision` and set `requiresSave`. Readers parse the same text and throw on
 * malformed content, while the protect check returns refusal codes. The train symbol and turnout
 * methods take `gate` themselves.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

internal sealed partial class NativePhysicalWorld
{
    /// <summary>
    /// Returns null when every requested block may be protected, otherwise a refusal code.
    /// Duplicate ids collapse in the hash set. The first failing test wins: an unknown block, then
    /// block state, then trains, then unlocked engineless cuts.
    /// </summary>
    private string? TrackWorkProtectRefusal(ImmutableArray<Guid> blockIds)
    {
        var requested = blockIds.ToHashSet();
        if (requested.Any(id => !TrackWorkBlockIds().Contains(id))) { return "simulation_track_work_block_unknown"; }
        var current = Capture();
        foreach (var blockId in requested)
        {
            // A block missing from the capture, or with unknown state, is refused the same way as
            // an occupied one.
            if (!current.Blocks.TryGetValue(blockId, out var state) || !state.Known || state.Occupied)
            { return "simulation_track_work_occupied"; }
        }
        foreach (var train in current.Trains.Values)
        {
            if (train.Placement.OccupiedBlockIds.Any(requested.Contains)) { return "simulation_track_work_occupied"; }
        }
        // Cuts with a default or empty footprint are filtered out here, so their current block is
        // not checked either.
        var cuts = EnginelessUnlocked().Where(cut => !cut.Footprint.IsDefaultOrEmpty).ToArray();
        if (cuts is { Length: > 0 })
        {
            var geometry = Geometry();
            foreach (var cut in cuts)
            {
                if (requested.Contains(cut.CurrentBlockId)) { return "simulation_track_work_occupied"; }
                // If a footprint cannot be resolved to occupancy, the cut is treated as touching
                // the requested blocks.
                try
                {
                    if (geometry.Occupancy(cut.Footprint).TouchedBlockIds.Any(requested.Contains))
                    { return "simulation_track_work_occupied"; }
                }
                catch (InvalidDataException) { return "simulation_track_work_occupied"; }
            }
        }
        return null;
    }

    /// <summary>
    /// Property names must be unique ignoring case. A case variant of the track work field name is
    /// rejected even when it is the only one. A missing field yields a fresh state with the value 1
    /// twice and an empty work list, rather than an error.
    /// </summary>
    private NativeSimulationTrackWorkState ReadTrackWorkState(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        { throw Invalid("simulation_track_work_state_invalid"); }
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in root.EnumerateObject())
        {
            if (!names.Add(property.Name))
            { throw Invalid("simulation_track_work_state_invalid"); }
            // A name matching `TrackWorkField` only when case is ignored throws, because an
            // ordinal lookup for the field would silently miss it.
            if (TrackWorkField.Equals(property.Name, StringComparison.OrdinalIgnoreCase) && property.Name != TrackWorkField)
            { throw Invalid("simulation_track_work_state_invalid"); }
        }
        return root.TryGetProperty(TrackWorkField, out var state)
            ? NativeSimulationTrackWorkState.Read(state.GetRawText(), scope.LayoutId)
            : new NativeSimulationTrackWorkState(1, scope.LayoutId, 1, []);
    }

    /// <summary>
    /// Unlike `ReadTrackWorkState`, this skips the duplicate-name and casing checks and returns
    /// only the revision, 1 when the field is absent.
    /// </summary>
    private long ReadSavedTrackWorkRevision(string json)
    {
        using var document = JsonDocument.Parse(json);
        return document.RootElement.TryGetProperty(TrackWorkField, out var state)
            ? NativeSimulationTrackWorkState.Read(state.GetRawText(), scope.LayoutId).Revision
            : 1;
    }

    /// <summary>
    /// The proposed state is checked twice, once alone and once inside the full serialized
    /// document. `operationalData` is assigned only after every check passes, so a throw leaves the
    /// stored text, `revision` and `requiresSave` untouched.
    /// </summary>
    private void WriteTrackWorkState(NativeSimulationTrackWorkState proposed)
    {
        NativeSimulationTrackWorkState.Validate(proposed, scope.LayoutId);
        var root = JsonNode.Parse(operationalData) as JsonObject;
        if (root is null) { throw Invalid("simulation_track_work_state_invalid"); }
        root[TrackWorkField] = JsonSerializer.SerializeToNode(proposed, AccountProtocol.Json)!;
        var next = root.ToJsonString(AccountProtocol.Json);
        // 8 * 1024 * 1024 is 8,388,608 bytes, counted in UTF-8 bytes rather than string
        // characters.
        if (Encoding.UTF8.GetByteCount(next) > 8 * 1024 * 1024)
        { throw Invalid("simulation_track_work_capacity_exceeded"); }
        ValidatePhysicalTrackWork(next);
        operationalData = next;
        revision++;
        requiresSave = true;
    }

    /// <summary>
    /// Reparses the candidate text through the same reader used for loading, so the stored form is
    /// held to the load-time rules. Every block named by a projected work row must be one of
    /// `TrackWorkBlockIds()`.
    /// </summary>
    private void ValidatePhysicalTrackWork(string json)
    {
        var state = ReadTrackWorkState(json);
        NativeSimulationTrackWorkState.Validate(state, scope.LayoutId);
        if (state.Work.IsDefaultOrEmpty) { return; }
        var blocks = TrackWorkBlockIds();
        if (NativeSimulationTrackWorkState.Project(state, scope.LayoutId)
            .Any(row => row.BlockIds.Any(id => !blocks.Contains(id))))
        { throw Invalid("simulation_track_work_block_unknown"); }
    }

    /// <summary>
    /// The dictionary is immutable, so the snapshot returned under the lock stays consistent after
    /// the lock is released.
    /// </summary>
    internal ImmutableDictionary<Guid, string> TrainSymbols()
    {
        lock (gate) { return trainSymbols; }
    }

    /// <summary>
    /// The symbol must already be in normalized form, so a symbol that `Normalize` would change is
    /// refused instead of rewritten. This check runs before taking the lock. Null means success,
    /// including the no-op case, and a failure from `NativeTrainSymbols.Write` is returned as its
    /// message.
    /// </summary>
    internal string? SetTrainSymbol(Guid trainId, string symbol)
    {
        if (TrainSymbolProtocol.Normalize(symbol) != symbol || !TrainSymbolProtocol.IsValid(symbol))
        { return "train_symbol_invalid"; }
        lock (gate)
        {
            if (retired) { return "native_physical_world_retired"; }
            if (!KnownTrainIdsLocked().Contains(trainId)) { return "train_symbol_train_unknown"; }
            // Re-setting the same symbol returns before any write, so `revision` and
            // `requiresSave` are left unchanged.
            if (trainSymbols.GetValueOrDefault(trainId) == symbol) { return null; }
            var changed = NativeTrainSymbols.With(trainSymbols, trainId, symbol);
            string next;
            try { next = NativeTrainSymbols.Write(operationalData, changed, 8 * 1024 * 1024); }
            catch (InvalidDataException error) { return error.Message; }
            // Both fields are assigned only after `Write` succeeded, keeping the JSON text and the
            // dictionary in step.
            operationalData = next;
            trainSymbols = changed;
            revision++;
            requiresSave = true;
            return null;
        }
    }

    /// <summary>
    /// Only symbols for trains currently present in `consists` are passed as known.
    /// </summary>
    private void InitializeTrainSymbols()
    {
        trainSymbols = NativeTrainSymbols.Read(operationalData, KnownTrainIdsLocked());
    }

    private HashSet<Guid> KnownTrainIdsLocked()
    { return consists.Values.Select(row => row.Binding.Definition.TrainId).ToHashSet(); }

    /// <summary>
    /// A missing property yields an empty array. Bad content throws rather than being skipped: a
    /// default array, more than 500 rows, a null row or an unparseable point id. Converted rows
    /// then pass the same rules that `RecordTurnoutTraversals` enforces.
    /// </summary>
    internal ImmutableArray<NativePhysicalTurnoutTraversal> ReadTurnoutTraversals()
    {
        lock (gate)
        {
            using var document = JsonDocument.Parse(operationalData);
            if (!document.RootElement.TryGetProperty("nativeTurnoutTraversals", out var element))
            { return []; }
            var rows = JsonSerializer.Deserialize<ImmutableArray<TurnoutTraversalRow>>(
                element.GetRawText(), AccountProtocol.Json);
            if (rows.IsDefault || rows.Length > 500 ||
                rows.Any(row => row is null || !TurnoutIdentity.TryParse(row.PointId, out _)))
            { throw Invalid("turnout_speed_history_invalid"); }
            var result = rows.Select(row =>
            {
                // The parse result is ignored because the guard above already proved every point
                // id parses.
                TurnoutIdentity.TryParse(row.PointId, out var point);
                return new NativePhysicalTurnoutTraversal(
                    row.TrainId, point, row.IncomingEdgeId, row.OutgoingEdgeId);
            }).ToImmutableArray();
            ValidateTurnoutTraversals(result);
            return result;
        }
    }

    internal void RecordTurnoutTraversals(ImmutableArray<NativePhysicalTurnoutTraversal> rows)
    {
        // Validation runs before the lock, so invalid input throws without touching shared state.
        ValidateTurnoutTraversals(rows);
        lock (gate)
        {
            RequireLive();
            var root = JsonNode.Parse(operationalData)!.AsObject();
            root["nativeTurnoutTraversals"] = JsonSerializer.SerializeToNode(rows.Select(row =>
                new TurnoutTraversalRow(
                    row.TrainId, row.Point.ToString(), row.IncomingEdgeId, row.OutgoingEdgeId)),
                AccountProtocol.Json);
            var next = root.ToJsonString(AccountProtocol.Json);
            if (Encoding.UTF8.GetByteCount(next) > 8 * 1024 * 1024)
            { throw Invalid("turnout_speed_history_capacity"); }
            // An identical serialization returns early, so recording the same history again does
            // not bump `revision` or request a save.
            if (next == operationalData) { return; }
            operationalData = next;
            revision++;
            requiresSave = true;
        }
    }

    private void ValidateTurnoutTraversals(
        ImmutableArray<NativePhysicalTurnoutTraversal> rows)
    {
        // For example, two rows with equal fields leave `Distinct().Count()` at 1 against a length
        // of 2, and the call throws. A row whose incoming and outgoing edge are the same also
        // fails.
        if (rows.IsDefault || rows.Length > 500 ||
            rows.Any(row => row is null || row.TrainId == Guid.Empty ||
                !row.Point.IsValid || row.IncomingEdgeId == Guid.Empty ||
                row.OutgoingEdgeId == Guid.Empty ||
                row.IncomingEdgeId == row.OutgoingEdgeId) ||
            rows.Distinct().Count() != rows.Length)
        { throw Invalid("turnout_speed_history_invalid"); }
    }

    private string ChangeRuleBlockEndLock(BlockEndSlot slot, bool locking, Guid ruleId, string ruleName, DateTimeOffset now, out bool changed)
    {
        // Passes "rule" as the actor kind and null for the extra argument, and otherwise delegates
        // unchanged.
        return ChangeBlockEndLock(slot, locking, "rule", ruleId, ruleName, null, now, out changed);
    }

    private NativeAutomationBlockFacts.TrainPosition AutomationTrainPosition(NativeWorldTrain row)
    {
        // `DriveRefusal` stays null when the registry has no definition for the train.
        return new(
            row.Placement.TrainId, true, row.Placement.CurrentBlockId, row.Placement.OccupiedBlockIds)
        {
            DriveRefusal = registry.FindByTrainId(row.Placement.TrainId)?.Definition is { } definition
                ? TrainDrivability.Refusal(definition)
                : null,
        };
    }

    internal static double? SumIfAllKnown(IEnumerable<double?> parts)
    {
        // Returns null if any part is null. For example, [1.5, 2.0] gives 3.5 and [1.5, null]
        // gives null, while an empty sequence gives 0. `parts` is enumerated twice.
        return parts.All(part => part.HasValue) ? parts.Sum() : null;
    }

    private SimulationIndustrySite IndustrySite(RuntimeGraphNode node)
    {
        // Takes only measured edges with either end at the node, ordered by id, so the edge list
        // is stable across calls. Labels are passed through `IndustryLabel` with limits 256 and
        // 512.
        return new SimulationIndustrySite(
        node.Id,
        IndustryLabel(node.Name, 256),
        input.Definition.Edges.Where(edge => edge.IsMeasured && (edge.SourceNodeId == node.Id || edge.TargetNodeId == node.Id))
            .OrderBy(edge => edge.Id)
            .Select(edge => new SimulationPlacementEdge(
                edge.Id,
                IndustryLabel(NodeName(edge.SourceNodeId) + " to " + NodeName(edge.TargetNodeId), 512),
                edge.LengthMm, edge.IsBidirectional))
            .ToImmutableArray())
        {
            // A layout without industry spot data produces an empty list rather than null.
            Spots = input.Definition.IndustrySpots?.Spots
                .Where(spot => spot.IndustryNodeId == node.Id).ToImmutableArray()
                ?? ImmutableArray<IndustrySpotDefinition>.Empty,
        };
    }

    /// <summary>
    /// Builds the same edge projection used in `IndustrySite`, but without the measured-edge
    /// filter.
    /// </summary>
    private SimulationPlacementEdge PlacementEdge(RuntimeGraphEdge edge) => new(
            edge.Id, IndustryLabel(NodeName(edge.SourceNodeId) + " to " + NodeName(edge.TargetNodeId), 512),
            edge.LengthMm, edge.IsBidirectional);

    private sealed partial record PhysicalSplit(
        Guid TrainId,
        Guid NewId,
        string Name,
        bool Engineless,
        bool IsSet,
        NativeCompositionState Composition,
        NativeSimulationFormationState Formation,
        SoftwareConsistDefinition KeptDefinition,
        SoftwareConsistDefinition LeavingDefinition,
        ImmutableArray<Guid> KeptBlocks,
        Guid KeptCurrent,
        ImmutableArray<Guid> LeavingBlocks,
        Guid LeavingCurrent,
        ImmutableArray<NativeSimulationTrackSpan> Retained,
        ImmutableArray<NativeSimulationTrackSpan> Detached,
        ImmutableArray<NativeSimulationTrackSpan> LeavingBody,
        ImmutableArray<Guid> LeavingVehicles,
        double LeavingLengthMm)
    {
        /// <summary>
        /// The kept and leaving definitions are appended after all others. When the split train is
        /// registered, the result has one more entry than `current`.
        /// </summary>
        internal SoftwareConsistDefinition[] Registered(ImmutableDictionary<Guid, NativeWorldConsist> current)
        {
            var values = new List<SoftwareConsistDefinition>();
            // The original train is replaced by the kept and leaving definitions.
            values.AddRange(current.Values.Select(row => row.Binding.Definition)
                .Where(row => row.TrainId != TrainId));
            values.Add(KeptDefinition);
            values.Add(LeavingDefinition);
            return values.ToArray();
        }
    }
}
