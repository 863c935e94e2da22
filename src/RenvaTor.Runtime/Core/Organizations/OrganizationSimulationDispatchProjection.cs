/*
 * Turns a layout definition into a simulation-only copy where every turnout in the given positions
 * is manual and unbound. It builds a synthetic turnout control catalog from JSON and rewrites each
 * matching panel cell's turnoutBehavior config. It also clears hardware bindings and block
 * detectors. It then rebuilds the turnout definitions from the copy and throws unless every
 * original or positioned turnout survives as manual with no bindings.
 */
using System.Collections.Immutable;
using NorraTia.Domain.Enums.RenvaTor;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenvaTor.Runtime.Core.Organizations;

static class OrganizationSimulationDispatchProjection
{
    internal static LayoutRuntimeDefinition Create(
        LayoutRuntimeDefinition definition,
        IReadOnlyDictionary<TurnoutIdentity, TurnoutPosition> positions)
    {
        // Turnout definitions of the unmodified layout, used for ownership lookup and the final
        // survival check.
        var original = RuntimeTurnoutDefinitions.Build(definition);
        // Positioned identities are grouped by node, so each node yields one catalog entry. For
        // example, (N,1) and (N,2) give one entry for N typed turnout-three-way.
        var virtualControlState = TurnoutControlCatalog.Read(
            JsonSerializer.SerializeToUtf8Bytes(positions.Keys
                .GroupBy(id => id.NodeId)
                .Select(group => new
                {
                    nodeGuid = group.Key,
                    controlType = "manual",
                    ownership = original.GetValueOrDefault(new TurnoutIdentity(group.Key, 1))?.Ownership == TurnoutOwnership.Local
                        ? "local"
                        : "dispatcher",
                    elementType = group.Any(id => id.Points == 2) ? "turnout-three-way" : "turnout",
                    dccAddress = (int?)null,
                    dccAddress2 = (int?)null
                })
                .ToArray()),
            definition.Nodes.Select(node => node.Id));
        var projectedCells = definition.PanelDocument.Panels
            .Select(panel => panel with { Cells = panel.Cells.Select(cell =>
            {
                // Cells with no graph node, or whose node has no point-1 position, are returned
                // unchanged.
                if (cell.GraphNodeId is not { } nodeId
                    || !positions.ContainsKey(new TurnoutIdentity(nodeId, 1))) return cell;
                // A blank config starts as an empty object, while JSON that is not an object
                // throws.
                var config = string.IsNullOrWhiteSpace(cell.ConfigJson)
                    ? new JsonObject()
                    : JsonNode.Parse(cell.ConfigJson!) as JsonObject
                      ?? throw new InvalidDataException("simulation_turnout_configuration_invalid");
                // Other keys already in turnoutBehavior are kept; only control type, ownership and
                // both addresses are overwritten.
                var behavior = config["turnoutBehavior"] as JsonObject ?? new JsonObject();
                behavior["controlType"] = "manual";
                behavior["ownership"] = original.GetValueOrDefault(new TurnoutIdentity(nodeId, 1))?.Ownership ==
                                        TurnoutOwnership.Local
                    ? "local"
                    : "dispatcher";
                behavior["dccAddress"] = null; behavior["dccAddress2"] = null; config["turnoutBehavior"] = behavior;
                // Address 0 on the cell matches the nulled addresses in its JSON.
                return cell with { DccAddress = 0, ConfigJson = config.ToJsonString() };
            }).ToArray() }).ToArray();
        var projected = definition with
        {
            // The source remains the structural graph but not a real runtime. Movements and
            // signals which require or validate physical controllers therefore cannot open.
            HardwareBindings = [],
            Blocks = definition.Blocks.Select(block => block with { Detectors = ImmutableArray<SensorAddress>.Empty }).ToArray(),
            PanelDocument = definition.PanelDocument with
            {
                Source = PanelDocumentSource.ExportSeed,
                Panels = projectedCells
            },
            TurnoutControls = virtualControlState
        };
        // Rebuilding from the projected copy checks that the catalog and panel rewrites yield the
        // intended turnouts.
        var captured = RuntimeTurnoutDefinitions.Build(projected);
        if (original.Keys.Any(id => !captured.ContainsKey(id))
            || positions.Keys.Any(id => !captured.ContainsKey(id))
            || captured.Values.Any(row =>
                row.ControlType != TurnoutControlType.Manual || row.Bindings.Count != 0))
            throw new InvalidDataException("simulation_virtual_turnout_projection_invalid");
        return projected;
    }
}
