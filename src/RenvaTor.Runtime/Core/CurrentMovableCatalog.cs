/*
 * Holds the movable-device view of one layout: its id, panel source, devices keyed by Guid and
 * cells reported as unattributed authoring issues. Static helpers validate and snapshot a layout
 * definition and read a "turntableBehavior" object from a cell's JSON config. They also check that
 * a device's single hardware binding points to one usable connection in the same layout with a
 * matching address, and collect turnout accessory claims sorted by address so they can be
 * binary-searched. Structurally malformed input throws InvalidDataException, while reconciliation
 * problems are added as string codes to a caller-supplied set.
 */
using System.Collections.Immutable;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal sealed partial class CurrentMovableCatalog
{
    internal Guid LayoutId { get; }

    internal PanelDocumentSource PanelSource { get; }

    internal ImmutableDictionary<Guid, CurrentMovableDevice> Devices { get; }

    /// <summary>
    /// Authoring issues for cells that this catalog could not attach to a device.
    /// </summary>
    internal ImmutableArray<CurrentMovableAuthoringIssue> UnattributedCells { get; }

    private CurrentMovableCatalog(
        Guid layout,
        PanelDocumentSource source,
        ImmutableDictionary<Guid, CurrentMovableDevice> devices,
        ImmutableArray<CurrentMovableAuthoringIssue> issues)
    {
        LayoutId = layout;
        PanelSource = source;
        Devices = devices;
        UnattributedCells = issues;
    }

    private static LayoutRuntimeDefinition Capture(
        LayoutRuntimeDefinition input,
        CancellationToken cancellationToken)
    {
        // Any of these failures gets one generic code, and passing them lets every later step
        // dereference these parts without further null checks.
        if (input is null || input.LayoutId == Guid.Empty ||
            input.PanelDocument is null || input.HardwareConfiguration is null ||
            input.PanelDocument.LayoutId != input.LayoutId ||
            input.HardwareConfiguration.LayoutId != input.LayoutId ||
            !Enum.IsDefined(input.PanelDocument.Source) ||
            input.Nodes is null || input.HardwareBindings is null ||
            input.RawMovableDevices is null || input.PanelDocument.Panels is null ||
            input.HardwareConfiguration.Connections is null)
        {
            throw new InvalidDataException("current_movable_input_invalid");
        }
        var nodes = MovableRuntimeDefinitionCapture.Rows(input.Nodes, cancellationToken);
        var bindings = MovableRuntimeDefinitionCapture.Rows(input.HardwareBindings, cancellationToken);
        // Ids must be non-empty and unique, e.g. two nodes sharing one id make the Distinct count
        // smaller than Length.
        if (nodes.Any(static node => node is null || node.Id == Guid.Empty) ||
            nodes.Select(static node => node.Id).Distinct().Count() != nodes.Length ||
            bindings.Any(static binding => binding is null || binding.Id == Guid.Empty ||
                binding.TargetId == Guid.Empty || binding.Input is null) ||
            bindings.Select(static binding => binding.Id).Distinct().Count() != bindings.Length)
        {
            throw new InvalidDataException("current_movable_identity_invalid");
        }
        var panels = ImmutableArray.CreateBuilder<RuntimePanel>();
        var panelIds = new HashSet<Guid>();
        // Shared across the panel loop, so cell ids must be unique across the whole document, not
        // only within one panel.
        var cellIds = new HashSet<Guid>();
        foreach (var panel in MovableRuntimeDefinitionCapture.Rows(
            input.PanelDocument.Panels, cancellationToken))
        {
            if (panel is null || panel.LayoutId != input.LayoutId ||
                panel.PanelId == Guid.Empty || !panelIds.Add(panel.PanelId) ||
                panel.Cells is null)
            {
                throw new InvalidDataException("current_movable_panel_identity_invalid");
            }
            var cells = MovableRuntimeDefinitionCapture.Rows(panel.Cells, cancellationToken);
            foreach (var cell in cells)
            {
                if (cell is null || cell.CellId == Guid.Empty || !cellIds.Add(cell.CellId) ||
                    cell.ConfigJson is null)
                {
                    throw new InvalidDataException("current_movable_cell_identity_invalid");
                }
            }
            // The panel keeps the captured cell rows rather than its original collection, so later
            // readers see exactly what was checked here.
            panels.Add(panel with { Cells = cells });
        }
        var connections = MovableRuntimeDefinitionCapture.Rows(
            input.HardwareConfiguration.Connections, cancellationToken);
        if (connections.Any(static row => row is null))
            throw new InvalidDataException("current_movable_connection_invalid");
        // A new record is returned with every captured collection swapped in, and the input itself
        // is left unchanged.
        return input with
        {
            Nodes = nodes,
            HardwareBindings = bindings,
            PanelDocument = input.PanelDocument with
            {
                Panels = panels.ToImmutable()
            },
            HardwareConfiguration = input.HardwareConfiguration with
            {
                Connections = connections
            }
        };
    }

    /// <summary>
    /// Only transfer tables and turntables count as movable.
    /// </summary>
    private static bool IsMovable(RuntimeGraphNodeKind kind) =>
        kind is RuntimeGraphNodeKind.TransferTable or RuntimeGraphNodeKind.Turntable;

    private static (bool PropertyPresent, JsonElement? Value, bool Invalid) Probe(string config)
    {
        // A blank config is treated as having no behavior rather than a broken one.
        if (string.IsNullOrWhiteSpace(config)) return (false, null, false);
        try
        {
            var root = RuntimeDefinitionJson.Parse(
                System.Text.Encoding.UTF8.GetBytes(config), 33_554_432);
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("turntableBehavior", out var value))
                return (false, null, false);
            // A "turntableBehavior" property that is not a JSON object is reported as present but
            // invalid.
            return value.ValueKind == JsonValueKind.Object
                ? (true, value, false)
                : (true, null, true);
        }
        catch (Exception e) when (e is JsonException or InvalidDataException)
        {
            // Unparseable config is reported as present and invalid, so a broken document cannot
            // pass as one without a behavior.
            return (true, null, true);
        }
    }

    /// <summary>
    /// Checks run in a fixed order and stop at the first failure, adding one problem code and
    /// returning null, so at most one code is added per call.
    /// </summary>
    private static CurrentMovableBinding? ReconcileBinding(
        LayoutRuntimeDefinition layout,
        MovableDeviceDescriptor? device,
        RuntimeHardwareBinding[] bindings,
        ILookup<Guid, HardwareConnectionConfiguration> connections,
        bool physical,
        HashSet<string> problems)
    {
        if (bindings.Length == 0)
        {
            // No binding is only a problem for a physical device, otherwise it just yields null.
            if (physical) problems.Add("physical_binding_missing");
            return null;
        }
        if (bindings.Length != 1)
        {
            problems.Add("binding_count_invalid");
            return null;
        }
        var binding = bindings[0];
        // Only a positive numeric address is accepted, and both a symbolic address and an input
        // node id disqualify the binding.
        if (binding.NumericAddress is not { } address || address <= 0 ||
            binding.SymbolicAddress is not null || binding.Input.NodeId is not null)
        {
            problems.Add("protocol_address_invalid");
            return null;
        }
        // Connections are looked up by id, so zero matches and duplicate ids get distinct codes.
        var matches = connections[binding.Input.ConnectionId].ToArray();
        if (matches.Length != 1)
        {
            problems.Add(matches.Length == 0 ? "connection_dangling" : "connection_count_invalid");
            return null;
        }
        var connection = matches[0];
        // The connection's layout id is a string, and one that does not parse as a Guid counts as
        // a scope mismatch.
        if (!Guid.TryParse(connection.LayoutId, out var scope) || scope != layout.LayoutId)
        {
            problems.Add("connection_scope_mismatch");
            return null;
        }
        if (!connection.IsEnabled) { problems.Add("connection_disabled"); return null; }
        if (!connection.CanTurnoutControl) { problems.Add("connection_incapable"); return null; }
        if (string.IsNullOrWhiteSpace(connection.DriverType) ||
            (string.IsNullOrWhiteSpace(connection.ConnectionString) &&
             string.IsNullOrWhiteSpace(connection.Port)))
        {
            problems.Add("connection_metadata_empty");
            return null;
        }
        // All connection checks come first, so their problems are recorded even without a
        // descriptor, and a missing descriptor then returns null with no code.
        if (device is null) return null;
        int derived;
        if (device.Controller == MovableControllerType.GenericDirect)
        {
            problems.Add("generic_direct_binding_invalid");
            return null;
        }
        else if (device.Controller == MovableControllerType.WalthersAcm)
        {
            // Walthers ACM devices derive their address from decoder-numbered positions, e.g.
            // positions at 12, 10 and 14 give 10 via Min, and the binding address must then be 10.
            var numbered = device.Positions.Where(static position => position.IsDecoderNumbered).ToArray();
            if (numbered.Length == 0 || numbered.Any(static position => position.DccAddress is not > 0))
            {
                problems.Add("walthers_position_address_missing");
                return null;
            }
            var values = numbered.Select(static position => position.DccAddress!.Value).ToArray();
            if (values.Distinct().Count() != values.Length)
            {
                problems.Add("walthers_position_address_duplicate");
                return null;
            }
            derived = values.Min();
        }
        else
        {
            // Other controllers use the device's base address, which must be positive.
            derived = device.BaseAddress;
            if (derived <= 0)
            {
                problems.Add("base_address_missing");
                return null;
            }
        }
        if (derived != binding.NumericAddress)
        {
            problems.Add("protocol_address_mismatch");
            return null;
        }
        // The result carries the hardware configuration's Sha256, tying it to the configuration it
        // was checked against.
        return new CurrentMovableBinding(
            binding.Id, binding.Input.ConnectionId, derived,
            connection.DriverType, layout.HardwareConfiguration.Sha256);
    }

    private static ImmutableArray<TurnoutAccessoryClaim> CaptureTurnoutClaims(
        LayoutRuntimeDefinition layout,
        CancellationToken cancellationToken)
    {
        // In band 1 only cells whose element type code starts with "turnout" are kept, and cells
        // in other bands pass unchanged, so turnout definitions are built from a reduced copy of
        // the layout.
        var panels = layout.PanelDocument.Panels.Select(panel => panel with
        {
            Cells = panel.Cells
                .Where(cell => cell.Band != 1 ||
                    cell.ElementTypeCode.StartsWith("turnout", StringComparison.OrdinalIgnoreCase))
                .ToImmutableArray()
        }).ToImmutableArray();
        var view = layout with { PanelDocument = layout.PanelDocument with { Panels = panels } };
        var values = new HashSet<TurnoutAccessoryClaim>();
        foreach (var definition in RuntimeTurnoutDefinitions.Build(view).Values)
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var binding in definition.Bindings)
            {
                // A single-point turnout claims each binding's own address, while multi-point
                // turnouts claim the control's DccAddress for every binding.
                var address = definition.Id.Points == 1
                    ? binding.NumericAddress
                    : definition.Control?.DccAddress;
                // Missing or non-positive addresses make no claim.
                if (address is > 0)
                {
                    values.Add(new TurnoutAccessoryClaim(definition.Id, binding.Input.ConnectionId, address.Value));
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }
        }
        // Sorting by address first is what LowerBound relies on, and the later keys give claims
        // sharing an address a fixed order.
        return values.OrderBy(static claim => claim.Address)
            .ThenBy(static claim => claim.Id.NodeId)
            .ThenBy(static claim => claim.Id.Points)
            .ThenBy(static claim => claim.ConnectionId).ToImmutableArray();
    }

    /// <summary>
    /// Binary search for the first claim whose Address is at least the given address, or Length if
    /// none is. E.g. addresses [3,5,5,8] with 5: middle 2 keeps upper 2, middle 1 keeps upper 1,
    /// middle 0 moves lower to 1, returning 1. With 9 it returns 4.
    /// </summary>
    private static int LowerBound(ImmutableArray<TurnoutAccessoryClaim> claims, int address)
    {
        var lower = 0; var upper = claims.Length;
        while (lower < upper)
        {
            var middle = lower + ((upper - lower) / 2);
            if (claims[middle].Address < address) lower = middle + 1;
            else upper = middle;
        }
        return lower;
    }

    /// <summary>
    /// Rejects an empty id, records any other id in the shared set, where a duplicate is silently
    /// kept once, and checks for cancellation after each id.
    /// </summary>
    private static void Identity(
        Guid id, ref (HashSet<Guid> ids, CancellationToken cancellationToken) state)
    {
        if (id == Guid.Empty)
        {
            throw new InvalidDataException("current_movable_identity_invalid");
        }
        state.ids.Add(id);
        state.cancellationToken.ThrowIfCancellationRequested();
    }
}
