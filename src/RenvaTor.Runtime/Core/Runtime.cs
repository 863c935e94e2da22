/*
 * Defines records for signal routes, their directional views and observed phases, and reads a JSON
 * interlocking definition into a validated SignalRoutePlan. Read checks the route GUID first and
 * throws if it is bad. After that, malformed fields, unknown or duplicate blocks, bad turnout
 * settings or a self-conflict produce a plan with empty members and a refusal reason instead of an
 * exception. SignalRoutePolicy maps each route phase to whether signals may clear, whether the
 * route can conflict with others, and whether it counts as locked.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

internal sealed record DirectedSignalGate(
    Guid MastId,
    Guid NodeId,
    Guid OutgoingEdgeId);

internal sealed record SignalRouteDirectionalView(
    SignalRouteViewKey Key,
    string GeometrySha256,
    ImmutableArray<NativeSimulationTrackSpan> Corridor,
    ImmutableArray<Guid> OrderedBlocks,
    ImmutableArray<DirectedSignalGate> Gates)
{
    /// <summary>
    /// Defaults to an empty map, so a view created without this init property still holds a
    /// non-null dictionary.
    /// </summary>
    internal ImmutableDictionary<Guid, Guid> TerminalMasts { get; init; } =
        ImmutableDictionary<Guid, Guid>.Empty;
}

internal sealed record SignalRouteObservation(
    Guid RouteId,
    SignalRoutePhase Phase);

internal sealed record SignalRoutePlan(
    Guid Id,
    Guid EntranceMastId,
    Guid ExitMastId,
    IReadOnlySet<Guid> Blocks,
    IReadOnlyDictionary<TurnoutIdentity, string> Turnouts,
    IReadOnlySet<Guid> Conflicts,
    string? RefusalReason)
{
    /// <summary>
    /// Keeps the blockIds order from the JSON, while Blocks only records membership; refusal plans
    /// leave it empty.
    /// </summary>
    internal IReadOnlyList<Guid> OrderedBlocks { get; init; } = [];

    internal static SignalRoutePlan Read(
        SignalInterlockingDefinition definition,
        IReadOnlySet<Guid> blockIds)
    {
        // This check sits outside the try because the refusal plan still needs a route id, so a
        // bad or empty id throws to the caller instead.
        if (!Guid.TryParse(definition.Id, out var routeId) || routeId == Guid.Empty)
        {
            throw new InvalidDataException(
                "Runtime routes require GUID identities.");
        }
        try
        {
            var data = definition.Data;
            var entrance = RuntimeDefinitionJson.Id(
                data, "entranceSignalId");
            var exit = RuntimeDefinitionJson.Id(data, "exitSignalId");
            // A blank name or a route whose entrance and exit are the same mast is refused.
            if (string.IsNullOrWhiteSpace(
                    RuntimeDefinitionJson.Text(data, "name", "", true)) ||
                entrance == exit)
            {
                throw new InvalidDataException(
                    "Route identity is incomplete.");
            }
            var blocks = new HashSet<Guid>();
            var orderedBlocks = new List<Guid>();
            var blocksValue = RuntimeDefinitionJson.Field(data, "blockIds");
            if (blocksValue.ValueKind !=
                JsonValueKind.Array)
            {
                throw new InvalidDataException(
                    "Route block membership is absent.");
            }
            foreach (var item in blocksValue.EnumerateArray())
            {
                // Each entry must be a GUID string, must be one of the known blockIds and must not
                // repeat; for ["a","a"], the second Add returns false and the route is refused.
                if (item.ValueKind != JsonValueKind.String ||
                    !Guid.TryParse(item.GetString(), out var blockId) ||
                    !blockIds.Contains(blockId) ||
                    !blocks.Add(blockId))
                {
                    throw new InvalidDataException(
                        "Route block membership is invalid.");
                }
                orderedBlocks.Add(blockId);
            }
            // An empty block list is refused, and turnoutSettings must be an array, though it may
            // be empty.
            if (blocks.Count == 0 ||
                RuntimeDefinitionJson.Field(data, "turnoutSettings")
                    .ValueKind != JsonValueKind.Array)
            {
                throw new InvalidDataException(
                    "Route execution fields are incomplete.");
            }
            var turnouts = new Dictionary<TurnoutIdentity, string>();
            foreach (var row in RuntimeDefinitionJson.Rows(
                RuntimeDefinitionJson.Field(data, "turnoutSettings")))
            {
                // Position returns null for any text it does not recognise, which makes the whole
                // route invalid.
                var position = Position(RuntimeDefinitionJson.Text(
                    row, "position", "", true));
                // TryAdd rejects the same turnout listed twice, even when both rows give the same
                // position.
                if (position is null ||
                    !TurnoutIdentity.TryParse(
                        RuntimeDefinitionJson.Text(
                            row, "turnoutId", "", true),
                        out var turnoutId) ||
                    !turnouts.TryAdd(turnoutId, position))
                {
                    throw new InvalidDataException(
                        "Route turnout setting is invalid.");
                }
            }
            // A conflicting id that is not a GUID makes Guid.Parse throw FormatException, which
            // the filter below turns into a refusal.
            var conflicts = definition.ConflictingRouteIds
                .Select(Guid.Parse).ToFrozenSet();
            if (conflicts.Contains(routeId))
            {
                throw new InvalidDataException(
                    "Route conflicts with itself.");
            }
            return new SignalRoutePlan(
                routeId,
                entrance,
                exit,
                blocks.ToFrozenSet(),
                turnouts.ToFrozenDictionary(),
                conflicts,
                null) { OrderedBlocks = orderedBlocks.AsReadOnly() };
        }
        catch (Exception exception) when (
            exception is InvalidDataException or FormatException or
                JsonException)
        {
            // Only InvalidDataException, FormatException and JsonException are caught here; any
            // other exception propagates.
            return new SignalRoutePlan(
                routeId,
                Guid.Empty,
                Guid.Empty,
                FrozenSet<Guid>.Empty,
                FrozenDictionary<TurnoutIdentity, string>.Empty,
                FrozenSet<Guid>.Empty,
                "signal_route_definition_invalid");
        }
    }

    /// <summary>
    /// Matching ignores case, so "closed" becomes "Normal" and "Thrown" becomes "Reverse"; a null
    /// or unknown value gives null.
    /// </summary>
    internal static string? Position(string? value) =>
        value?.ToUpperInvariant() switch
        {
            "NORMAL" or "CLOSED" => "Normal",
            "REVERSE" or "THROWN" => "Reverse",
            _ => null
        };
}

internal static class SignalRoutePolicy
{
    /// <summary>
    /// Only Locked and Active let a signal show a proceed aspect; a phase not listed here makes the
    /// switch throw.
    /// </summary>
    internal static bool AllowsSignalMovement(SignalRoutePhase phase) =>
        phase switch
        {
            SignalRoutePhase.Idle or
                SignalRoutePhase.Requesting or
                SignalRoutePhase.HeldPendingManual or
                SignalRoutePhase.ReleasePending or
                SignalRoutePhase.Retained or
                SignalRoutePhase.Releasing => false,
            SignalRoutePhase.Locked or
                SignalRoutePhase.Active => true
        };

    /// <summary>
    /// Every listed phase except Idle takes part in conflict checks, including Requesting and
    /// Releasing.
    /// </summary>
    internal static bool MayConflict(SignalRoutePhase phase) =>
        phase switch
        {
            SignalRoutePhase.Idle => false,
            SignalRoutePhase.Requesting or
                SignalRoutePhase.HeldPendingManual or
                SignalRoutePhase.Locked or
                SignalRoutePhase.Active or
                SignalRoutePhase.ReleasePending or
                SignalRoutePhase.Retained or
                SignalRoutePhase.Releasing => true
        };

    /// <summary>
    /// ReleasePending and Retained still count as locked, but Releasing does not.
    /// </summary>
    internal static bool IsLockedForRule(SignalRoutePhase phase) =>
        phase switch
        {
            SignalRoutePhase.Idle or
                SignalRoutePhase.Requesting or
                SignalRoutePhase.HeldPendingManual or
                SignalRoutePhase.Releasing => false,
            SignalRoutePhase.Locked or
                SignalRoutePhase.Active or
                SignalRoutePhase.ReleasePending or
                SignalRoutePhase.Retained => true
        };
}
