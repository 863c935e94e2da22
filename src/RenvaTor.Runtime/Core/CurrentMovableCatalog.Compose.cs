using System.Collections.Immutable;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal sealed partial class CurrentMovableCatalog
{
    /// <summary>
    /// Captures the definition (every row list detached, every JSON payload cloned) and composes
    /// the catalog from that snapshot.
    /// </summary>
    internal static CurrentMovableCatalog Compose(LayoutRuntimeDefinition definition) =>
        Compose(MovableRuntimeDefinitionCapture.Capture(definition), CancellationToken.None);

    /// <summary>
    /// Builds the catalog of the layout's current movable devices. A device is any movable graph
    /// node, any exported movable row and any node a panel cell authors a turntable behavior for.
    /// Each device carries its exported row, its authored descriptor, the authoring cell, its
    /// reconciled accessory binding and the turnout claims its address range collides with; what
    /// does not line up is recorded as a problem code on the device. Authoring cells that name no
    /// movable node, or share one node with another authoring cell, are reported as unattributed.
    /// Malformed input throws InvalidDataException.
    /// </summary>
    internal static CurrentMovableCatalog Compose(
        LayoutRuntimeDefinition captured,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var layout = Capture(captured, cancellationToken);
        var nodes = layout.Nodes.ToDictionary(static node => node.Id);
        var exported = layout.RawMovableDevices.Devices;

        // Authoring cells: a cell whose config holds a turntableBehavior property, well formed or
        // not. They are grouped by the graph node they name; a cell without a movable node is
        // unattributed.
        var unattributed = ImmutableArray.CreateBuilder<CurrentMovableAuthoringIssue>();
        var authors = new Dictionary<Guid, List<(Guid Panel, RuntimePanelCell Cell, JsonElement? Value, bool Invalid)>>();
        foreach (var panel in layout.PanelDocument.Panels)
        {
            foreach (var cell in panel.Cells)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var (present, value, invalid) = Probe(cell.ConfigJson);
                if (!present) continue;
                if (cell.GraphNodeId is not { } node || node == Guid.Empty)
                {
                    unattributed.Add(new(panel.PanelId, cell.CellId, null, "movable_author_node_missing"));
                    continue;
                }
                if (!nodes.TryGetValue(node, out var graph) || !IsMovable(graph.Kind))
                {
                    unattributed.Add(new(panel.PanelId, cell.CellId, node, "movable_author_node_unresolved"));
                    continue;
                }
                if (!authors.TryGetValue(node, out var rows)) authors.Add(node, rows = []);
                rows.Add((panel.PanelId, cell, value, invalid));
            }
        }

        // Device identity is the union of movable graph nodes, exported rows and attributed
        // authoring cells.
        var state = (ids: new HashSet<Guid>(), cancellationToken);
        foreach (var node in layout.Nodes)
        {
            if (IsMovable(node.Kind)) Identity(node.Id, ref state);
        }
        foreach (var id in exported.Keys) Identity(id, ref state);
        foreach (var id in authors.Keys) Identity(id, ref state);

        // Movable bindings are accessory bindings on the device's node or on its authoring cell.
        var bindings = layout.HardwareBindings
            .Where(static binding => binding.Target == RuntimeHardwareTarget.Accessory)
            .ToLookup(static binding => binding.TargetId);
        var connections = layout.HardwareConfiguration.Connections
            .Select(static connection => (connection, id: Guid.TryParse(connection.ConnectionId, out var id) ? id : Guid.Empty))
            .Where(static row => row.id != Guid.Empty)
            .ToLookup(static row => row.id, static row => row.connection);
        ImmutableArray<TurnoutAccessoryClaim>? claims = null;

        var devices = ImmutableDictionary.CreateBuilder<Guid, CurrentMovableDevice>();
        foreach (var id in state.ids.Order())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var problems = new HashSet<string>(StringComparer.Ordinal);
            var row = exported.GetValueOrDefault(id);
            if (!nodes.TryGetValue(id, out var node)) problems.Add("graph_node_missing");
            else if (!IsMovable(node.Kind)) problems.Add("graph_node_not_movable");
            if (row is null) problems.Add("exported_definition_missing");

            Guid? authorPanel = null;
            RuntimePanelCell? authorCell = null;
            AuthoredMovableDescriptor? authored = null;
            if (!authors.TryGetValue(id, out var cells))
            {
                problems.Add("authored_definition_missing");
            }
            else if (cells.Count != 1)
            {
                // Two cells authoring one node: neither is taken, and each is reported with the
                // node, so the node is still known as movable.
                problems.Add("authored_definition_ambiguous");
                foreach (var ambiguous in cells)
                {
                    unattributed.Add(new(ambiguous.Panel, ambiguous.Cell.CellId, id, "movable_author_ambiguous"));
                }
            }
            else
            {
                var (panel, cell, value, invalid) = cells[0];
                authorPanel = panel;
                authorCell = cell;
                if (invalid || value is not { } behavior)
                {
                    problems.Add("authored_definition_invalid");
                }
                else
                {
                    try
                    {
                        authored = AuthoredMovableDescriptor.Read(
                            System.Text.Encoding.UTF8.GetBytes(behavior.GetRawText()));
                    }
                    catch (InvalidDataException)
                    {
                        problems.Add("authored_definition_invalid");
                    }
                }
            }
            var descriptor = authored?.Descriptor;
            if (row is not null && descriptor is not null)
            {
                if (!string.Equals(row.Device.Kind, descriptor.Kind, StringComparison.OrdinalIgnoreCase))
                    problems.Add("exported_kind_mismatch");
                if (row.Device.Controller != descriptor.Controller)
                    problems.Add("exported_controller_mismatch");
            }

            var own = bindings[id]
                .Concat(authorCell is null ? [] : bindings[authorCell.CellId])
                .DistinctBy(static binding => binding.Id)
                .ToArray();
            // A device intends physical control when it is bound, or when its exported row names
            // a connection or a protocol address.
            bool physical = own.Length != 0 || row?.ConnectionId is not null || row?.ProtocolAddress is not null;
            var binding = ReconcileBinding(layout, descriptor, own, connections, physical, problems);
            if (binding is not null && row is not null)
            {
                if (row.ConnectionId is { } connection && connection != binding.ConnectionId)
                    problems.Add("exported_connection_mismatch");
                if (row.ProtocolAddress is { } address && address != binding.Address)
                    problems.Add("exported_address_mismatch");
            }

            var collisions = ImmutableArray<TurnoutAccessoryClaim>.Empty;
            if (binding is not null && descriptor is not null)
            {
                claims ??= CaptureTurnoutClaims(layout, cancellationToken);
                collisions = Collide(claims.Value, binding, descriptor, id, cancellationToken);
            }

            devices.Add(id, new CurrentMovableDevice(
                id,
                row,
                authored,
                authorPanel,
                authorCell?.CellId,
                binding,
                physical,
                problems.Order(StringComparer.Ordinal).ToImmutableArray(),
                collisions));
        }

        return new CurrentMovableCatalog(
            layout.LayoutId,
            layout.PanelDocument.Source,
            devices.ToImmutable(),
            unattributed
                .OrderBy(static issue => issue.PanelId)
                .ThenBy(static issue => issue.CellId)
                .ThenBy(static issue => issue.Reason, StringComparer.Ordinal)
                .ToImmutableArray());
    }

    /// <summary>
    /// The turnout claims on the binding's connection whose address falls inside the device's
    /// accessory addresses: the decoder-numbered position addresses of a Walthers ACM, otherwise
    /// the range from the base address over the address count (at least one address).
    /// </summary>
    private static ImmutableArray<TurnoutAccessoryClaim> Collide(
        ImmutableArray<TurnoutAccessoryClaim> claims,
        CurrentMovableBinding binding,
        MovableDeviceDescriptor descriptor,
        Guid device,
        CancellationToken cancellationToken)
    {
        IEnumerable<(int First, int Last)> ranges = descriptor.Controller == MovableControllerType.WalthersAcm
            ? descriptor.Positions
                .Where(static position => position.IsDecoderNumbered && position.DccAddress is > 0)
                .Select(static position => (position.DccAddress!.Value, position.DccAddress!.Value))
            : [(binding.Address, (int)Math.Min(int.MaxValue, (long)binding.Address + Math.Max(1, descriptor.AddressCount) - 1))];
        var found = new HashSet<TurnoutAccessoryClaim>();
        foreach (var (first, last) in ranges)
        {
            for (var index = LowerBound(claims, first); index < claims.Length && claims[index].Address <= last; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var claim = claims[index];
                if (claim.ConnectionId == binding.ConnectionId && claim.Id.NodeId != device) found.Add(claim);
            }
        }
        // Claims are already ordered by address, node and points; keep that order.
        return claims.Where(found.Contains).ToImmutableArray();
    }
}
