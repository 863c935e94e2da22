/*
 * Produces a detached copy of a layout runtime definition for restoring movable state. Each row
 * list is copied into a fresh immutable array by Rows, each rebuilt record gets its JsonElement
 * payload cloned by the local Data, and strings are checked by the local Text. Records are rebuilt
 * with with-expressions, so properties not listed carry over as they are. A null list or row, a
 * row count mismatch, an undefined or disposed JSON payload, or an empty or repeated edge id
 * raises an InvalidDataException, and the token is checked between rows.
 */
using System.Collections.Immutable;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Copies movable restore records into detached arrays and clones every JSON
/// payload, rejecting null or inconsistent rows.
/// </summary>
internal static class MovableRuntimeDefinitionCapture
{
    /// <summary>
    /// Copies every row list of the definition and clones the JSON-bearing
    /// rows. Malformed elements are rejected with an InvalidDataException.
    /// </summary>
    internal static LayoutRuntimeDefinition Capture(
        LayoutRuntimeDefinition source,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked before the null check, so a cancelled token wins even when
        // source is null.
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(source);
        // The panel document and hardware configuration are dereferenced below; the raw movable
        // devices and turnout controls only have to be non-null and pass through the final
        // with-expression unchanged.
        if (source.PanelDocument is null || source.HardwareConfiguration is null ||
            source.RawMovableDevices is null || source.TurnoutControls is null)
        {
            throw Invalid();
        }

        ImmutableArray<BlockOccupancyDefinition> blocks =
            Rows(source.Blocks, cancellationToken);
        ImmutableArray<SignalMastDefinition> masts =
            [.. Rows(source.SignalMasts, cancellationToken)
                .Select(mast => mast with
                {
                    FacingPort = Text(mast.FacingPort),
                    Role = Text(mast.Role),
                    Data = Data(mast.Data),
                })];
        // Each route's conflict id list goes through Rows as well, so one null id inside it fails
        // the whole capture.
        ImmutableArray<SignalInterlockingDefinition> routes =
        [.. Rows(source.SignalInterlockingRoutes, cancellationToken)
            .Select(route =>
            {
                ImmutableArray<string> conflicts =
                    [.. Rows(route.ConflictingRouteIds, cancellationToken)
                        .Select(Text)];
                return route with
                {
                    Id = Text(route.Id),
                    EntranceSignalId = Text(route.EntranceSignalId),
                    ExitSignalId = Text(route.ExitSignalId),
                    ConflictingRouteIds = conflicts,
                    Data = Data(route.Data),
                };
            })];
        ImmutableArray<RuntimeGraphNode> nodes =
            [.. Rows(source.Nodes, cancellationToken)
                .Select(node => node with { Data = Data(node.Data) })];
        ImmutableArray<RuntimeGraphEdge> edges =
            [.. Rows(source.Edges, cancellationToken)
                .Select(edge =>
                {
                    ImmutableArray<RuntimeTurnoutConstraint> constraints =
                        Rows(edge.RequiredTurnoutStates, cancellationToken);
                    return edge with
                    {
                        RequiredTurnoutStates = constraints,
                        Data = Data(edge.Data),
                    };
                })];
        // Edge ids must be non-empty and unique: two edges sharing one id give a Distinct count of
        // 1 against a Length of 2, which throws.
        if (edges.Any(edge => edge.Id == Guid.Empty) ||
            edges.Select(edge => edge.Id).Distinct().Count() != edges.Length)
        {
            throw Invalid();
        }
        ImmutableArray<RuntimeHardwareBinding> bindings =
            [.. Rows(source.HardwareBindings, cancellationToken)
                .Select(binding => binding with { Data = Data(binding.Data) })];
        ImmutableArray<RuntimePanel> panels =
        [.. Rows(source.PanelDocument.Panels, cancellationToken)
            .Select(panel => panel with
            {
                Cells = [.. Rows(panel.Cells, cancellationToken)
                    .Select(cell => cell with { Data = Data(cell.Data) })],
                Data = Data(panel.Data),
            })];
        ImmutableArray<HardwareConnectionConfiguration> connections =
            Rows(source.HardwareConfiguration.Connections, cancellationToken);

        // PanelDocument and HardwareConfiguration are rebuilt around their new lists, and every
        // other property of source is kept.
        return source with
        {
            Nodes = nodes,
            Edges = edges,
            HardwareBindings = bindings,
            Blocks = blocks,
            SignalMasts = masts,
            SignalInterlockingRoutes = routes,
            PanelDocument = source.PanelDocument with { Panels = panels },
            HardwareConfiguration = source.HardwareConfiguration with { Connections = connections },
        };

        // Clone yields an element that no longer depends on the source JsonDocument. A default
        // element reports Undefined and is rejected. Reading an element whose document was already
        // disposed raises ObjectDisposedException, which becomes the same InvalidDataException
        // with the original kept as the inner exception.
        JsonElement Data(JsonElement data)
        {
            try
            {
                if (data.ValueKind == JsonValueKind.Undefined)
                {
                    throw Invalid();
                }
                cancellationToken.ThrowIfCancellationRequested();
                return data.Clone();
            }
            catch (ObjectDisposedException ex)
            {
                throw new InvalidDataException("movable_restore_input_invalid", ex);
            }
        }

        // The same reference is returned after the null check; empty text passes.
        string Text(string value)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (value is null)
            {
                throw Invalid();
            }
            return value;
        }
    }

    /// <summary>
    /// Count is read first and compared with what enumeration actually yields, so a list that
    /// yields more or fewer rows than it reports is rejected. For example, with Count 3 and four
    /// rows enumerated, the fourth throws before it is added.
    /// </summary>
    internal static ImmutableArray<T> Rows<T>(
        IReadOnlyList<T> source,
        CancellationToken cancellationToken)
        where T : class
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A default ImmutableArray boxed as a list has no backing array, so it is rejected before
        // Count is read.
        if (source is null || source is ImmutableArray<T> { IsDefault: true })
        {
            throw Invalid();
        }
        int expected = source.Count;
        if (expected < 0)
        {
            throw Invalid();
        }
        ImmutableArray<T>.Builder builder = ImmutableArray.CreateBuilder<T>();
        foreach (T row in source)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (row is null || builder.Count == expected)
            {
                throw Invalid();
            }
            builder.Add(row);
        }
        cancellationToken.ThrowIfCancellationRequested();
        if (builder.Count != expected)
        {
            throw Invalid();
        }
        return builder.ToImmutable();
    }

    private static InvalidDataException Invalid() =>
        new("movable_restore_input_invalid");
}
