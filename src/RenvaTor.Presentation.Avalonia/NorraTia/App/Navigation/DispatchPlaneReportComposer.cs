/*
 * Turns one snapshot of a live board into a dispatch-plane report. Compose copies the identifiers
 * and times it is given, and sets the freshness deadline. An unavailable board gets a short report
 * that carries only those fields, its source and its clock. Otherwise the occupied blocks are
 * matched against the head tags found by HeadTags, and every dictionary passes through Bounded,
 * which drops empty keys, sorts by key and keeps at most 4096 rows. Text values must pass Word.
 * Switch requests are filtered field by field and capped at the protocol maximum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;

namespace NorraTia.App.Navigation;

/// <summary>
/// Projects an operating session's live board (CtcLiveState) into a
/// CloudDispatchPlaneReport. Collections are bounded and ordered by key. A
/// board that could not be read yields an Unavailable report.
/// </summary>
public static class DispatchPlaneReportComposer
{
    public static CloudDispatchPlaneReport Compose(
        Guid sessionId, Guid layoutId, long stateSequence,
        CtcLiveState state, DateTimeOffset createdAtUtc)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Both report shapes share this deadline: the creation time plus the protocol's Freshness
        // span.
        var deadline = createdAtUtc + CloudDispatchPlaneProtocol.Freshness;
        // The unavailable report leaves every collection at the report type's defaults.
        if (state.IsUnavailable)
        {
            return new CloudDispatchPlaneReport
            {
                SessionId = sessionId, LayoutId = layoutId, StateSequence = stateSequence,
                CreatedAtUtc = createdAtUtc, FreshnessDeadlineUtc = deadline,
                Source = CloudDispatchPlaneProtocol.SourcePhysicalUnavailable,
                Clock = ReportedClock(state.Clock),
            };
        }
        // The head tags are computed once, before the block loop, so each block finds its tag by
        // block id.
        var heads = HeadTags(state);
        var blocks = new Dictionary<Guid, CloudDispatchBlockState>();
        foreach (var (blockId, block) in Bounded(state.BlockStates))
        {
            // Null block entries are dropped, so the report can hold fewer blocks than the bounded
            // input.
            if (block is null) continue;
            // A block with unknown occupancy is reported as unoccupied, with no name, no train and
            // no tag, and carries only the flag.
            if (block.OccupancyUnknown)
            {
                blocks[blockId] = new CloudDispatchBlockState(false, null, null)
                {
                    OccupancyUnknown = true,
                };
                continue;
            }
            // An occupied block whose train id is missing or empty still reports occupied with its
            // name, but gets no occupier and so no tag.
            Guid? occupier = block.IsOccupied && block.OccupyingTrainId is { } train
                && train != Guid.Empty ? train : null;
            // A tag is attached only when the head map has an entry for this block whose train
            // equals the occupier. For example, if block B is occupied by train T but the head tag
            // for B came from train U, TrainTag stays null.
            blocks[blockId] = new CloudDispatchBlockState(
                block.IsOccupied,
                block.IsOccupied ? Name(block.OccupyingTrainName) : null,
                occupier)
            {
                TrainTag = occupier is { } identity
                    && heads.TryGetValue(blockId, out var advertised) && advertised.train == identity
                    ? advertised.tag : null,
            };
        }

        // Any source other than PhysicalLive is reported as local sim. Pending turnout requests
        // with an empty Guid value are dropped. Every sensor is wrapped as (true, value). Switch
        // requests skip Bounded, so they keep their source order. A null route becomes an empty
        // string and is allowed.
        return new CloudDispatchPlaneReport
        {
            SessionId = sessionId,
            Clock = ReportedClock(state.Clock),
            LayoutId = layoutId,
            StateSequence = stateSequence,
            CreatedAtUtc = createdAtUtc,
            FreshnessDeadlineUtc = deadline,
            Source = state.Source == CtcLiveStateKind.PhysicalLive
                ? CloudDispatchPlaneProtocol.SourcePhysicalLive
                : CloudDispatchPlaneProtocol.SourceLocalSim,
            SignalAspects = Words(state.SignalAspects),
            TurnoutPositions = Words(state.TurnoutPositions),
            TurnoutControlTypes = Words(state.TurnoutControlTypes),
            TurnoutPendingRequests = Bounded(state.TurnoutPendingRequests)
                .Where(row => row.Value != Guid.Empty)
                .ToDictionary(row => row.Key, row => row.Value),
            BlockStates = blocks,
            SensorStates = Bounded(state.SensorStates)
                .ToDictionary(row => row.Key, row => new CloudDispatchSensorState(true, row.Value)),
            SwitchRequests = state.SwitchRequests
                .Where(request =>
                    request is not null
                    && request.RequestId != Guid.Empty
                    && Word(request.NodeGuid) && Word(request.TargetPosition)
                    && Word(request.State) && Word(request.RequestedByRole)
                    && (request.RouteId ?? "").Length <= CloudDispatchPlaneProtocol.MaximumWordLength)
                .Take(CloudDispatchPlaneProtocol.MaximumSwitchRequests)
                .Select(request => new CloudDispatchSwitchRequest(
                    request.RequestId, request.NodeGuid, request.TargetPosition,
                    request.State, request.RequestedByRole,
                    request.RouteId ?? "", request.ExpiresAt))
                .ToList(),
        };
    }

    /// <summary>The board's railroad clock, or null when the board reports none.</summary>
    private static CloudDispatchRailroadClock? ReportedClock(DispatchRailroadClock? clock) => clock is null
        ? null
        : new CloudDispatchRailroadClock { Time = clock.Time, Ratio = clock.Ratio, Running = clock.Running };

    /// <summary>
    /// The train tag advertised by each train's first mark when it is a
    /// <c>head</c> mark, keyed by that mark's block together with the train's id.
    /// A tag with no valid field is skipped; the first tag for a block wins.
    /// </summary>
    private static Dictionary<Guid, (Guid train, CloudDispatchTrainTag tag)> HeadTags(CtcLiveState state)
    {
        // Maps each block id to the train that advertised it and the tag it advertised.
        var result = new Dictionary<Guid, (Guid, CloudDispatchTrainTag)>();
        foreach (var tag in state.TrainTags)
        {
            var observation = tag?.Tag;
            if (observation is null) continue;
            // Publish only the identifying block-end head advertisement (end head).
            if (observation.Marks.IsDefaultOrEmpty) continue;
            // Only the first mark counts, so a train whose first mark is not a head contributes
            // nothing, even if a later mark is a head.
            var head = observation.Marks[0];
            if (head is null || head.End != "head" || head.BlockId == Guid.Empty) continue;
            // Each field is checked on its own and set to null if invalid, so one bad field does
            // not discard the others.
            var advertised = new CloudDispatchTrainTag(
                TrainTagProtocol.IsBlockEnd(head.TravelEnd) ? head.TravelEnd : null,
                TrainTagProtocol.IsBlockEnd(head.FrontEnd) ? head.FrontEnd : null,
                TrainTagProtocol.IsMotion(observation.Motion) ? observation.Motion : null,
                TrainTagProtocol.IsEngines(observation.Engines) ? observation.Engines : null);
            if (advertised.TravelEnd is null && advertised.FrontEnd is null
                && advertised.Motion is null && advertised.Engines is null) continue;
            // TryAdd keeps the first train listed for a block. The tag is non-null here because
            // its Tag was non-null.
            result.TryAdd(head.BlockId, (tag!.TrainId, advertised));
        }
        return result;
    }

    private static IReadOnlyDictionary<Guid, string> Words(IReadOnlyDictionary<Guid, string> rows) =>
        Bounded(rows).Where(row => Word(row.Value)).ToDictionary(row => row.Key, row => row.Value);

    /// <summary>
    /// Accepts 1 to 64 characters, with whitespace counted, so " " passes.
    /// </summary>
    private static bool Word(string? value) =>
        value is not null && value.Length > 0
            && value.Length <= 64;

    /// <summary>
    /// A blank name becomes null, and a longer name keeps its first 200 characters; for example,
    /// 250 characters become 200.
    /// </summary>
    private static string? Name(string? value) => string.IsNullOrWhiteSpace(value)
        ? null
        : (value.Length > 200 ? value[..200] : value);

    /// <summary>
    /// A null dictionary counts as empty. Rows are cut after ordering by key, so which rows survive
    /// past 4096 depends on key order, not source order.
    /// </summary>
    private static IEnumerable<KeyValuePair<Guid, T>> Bounded<T>(
        IReadOnlyDictionary<Guid, T> rows) =>
        (rows ?? new Dictionary<Guid, T>()).Where(row => row.Key != Guid.Empty)
            .OrderBy(row => row.Key).Take(4096);
}
