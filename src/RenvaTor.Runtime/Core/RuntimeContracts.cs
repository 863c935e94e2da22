using System.Buffers.Binary;
using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>One authored turnout instance, immutable after installation.</summary>
/// <param name="Id">Stable product-wide turnout identity. The turnout node UUID.</param>
/// <param name="ControlType">Powered when the turnout has bindings or a non-manual authored control; otherwise manual.</param>
/// <param name="Ownership">Authored ownership; dispatcher when no control is authored.</param>
/// <param name="CellId">Authored editor cell for image identity; null when the turnout has no cell.</param>
/// <param name="ConfigurationSha256">Runtime-install projection hash for the visual identity; null when the turnout has no cell.</param>
/// <param name="Control">Dedicated authored control model (null when none is authored).</param>
/// <param name="Bindings">Hardware bindings for this turnout (control, signal and indication roles).</param>
internal sealed record RuntimeTurnoutDefinition(
    TurnoutIdentity                Id,
    TurnoutControlType             ControlType,
    TurnoutOwnership               Ownership,
    Guid?                          CellId,
    string?                        ConfigurationSha256,
    TurnoutControlDefinition?      Control,
    IReadOnlyList<RuntimeHardwareBinding> Bindings);

internal static class RuntimeTurnoutDefinitions
{
    internal static IReadOnlyDictionary<TurnoutIdentity, RuntimeTurnoutDefinition> Build(
        LayoutRuntimeDefinition layout)
    {
        // Turnout identity is the union of authored controls, band-1 panel cells and, outside
        // draft or catalog sources, turnout binding targets. Any one of these makes a turnout.
        TurnoutControlCatalog controls = TurnoutControlProjection.Resolve(layout);
        var cells = TurnoutControlProjection.SelectTurnoutPanels(layout).Panels
            .SelectMany(p => p.Cells)
            .Where(c => c.Band == 1 && c.GraphNodeId is not null)
            .ToArray();
        // Each graph node may own at most one band-1 cell, so the SingleOrDefault lookup below
        // cannot find two.
        var byNode = cells.ToLookup(c => c.GraphNodeId!.Value);
        if (byNode.Any(g => g.Count() != 1))
            throw new InvalidDataException("Runtime turnout maps to multiple authored cells.");
        FrozenSet<Guid> graphNodes = layout.Nodes.Select(n => n.Id).ToFrozenSet();
        if (cells.Any(c => !graphNodes.Contains(c.GraphNodeId!.Value)))
            throw new InvalidDataException("Runtime turnout cell references an undeclared graph node.");
        Dictionary<Guid, RuntimePanelCell> cellById = cells.ToDictionary(c => c.CellId);
        var bindings = layout.HardwareBindings
            .Select((binding, ordinal) => (binding, ordinal))
            .Where(item => item.binding.Target == RuntimeHardwareTarget.Turnout)
            .ToArray();
        var bindingsByTarget = bindings.ToLookup(item => item.binding.TargetId);
        IReadOnlyDictionary<Guid, string> hashes =
            RuntimeDeviceFingerprints.Cells(layout, cells);
        bool diagnosticImages = layout.PanelDocument.Source is
            PanelDocumentSource.DraftSnapshot or PanelDocumentSource.TrustedCatalog;
        var ids = controls.Controls.Keys.Concat(cells.Select(c =>
            new TurnoutIdentity(c.GraphNodeId!.Value, 1))).ToHashSet();
        // Draft and catalog sources skip this, so their unresolved binding targets neither throw
        // nor add turnouts.
        if (!diagnosticImages)
            foreach (var b in bindings)
            {
                // A binding may target either a cell or a graph node directly. Cell targets are
                // resolved to their node.
                Guid node = cellById.GetValueOrDefault(b.binding.TargetId)?.GraphNodeId ??
                    b.binding.TargetId;
                if (!graphNodes.Contains(node)) throw new InvalidDataException(
                    "Turnout binding target is unresolved.");
                // Every identity built here uses revision 1.
                ids.Add(new TurnoutIdentity(node, 1));
            }
        return ids.ToFrozenDictionary(id => id, id =>
        {
            RuntimePanelCell? cell = byNode[id.NodeId].SingleOrDefault();
            TurnoutControlDefinition? control = controls.Find(id);
            // Bindings on the node and on its cell are merged. Duplicates are dropped by ordinal
            // and authored order is kept.
            RuntimeHardwareBinding[] controlBindings = bindingsByTarget[id.NodeId]
                .Concat(cell is null ? [] : bindingsByTarget[cell.CellId])
                .DistinctBy(item => item.ordinal)
                .OrderBy(item => item.ordinal)
                .Select(item => item.binding)
                .ToArray();
            // Powered only when the authored control is not Manual and there are bindings, or a
            // control is authored on a non-physical railroad. With no control but two bindings,
            // the result is Powered with Dispatcher ownership.
            TurnoutControlType control_type = control?.ControlType != TurnoutControlType.Manual &&
                (controlBindings.Length != 0 || (control is not null && !layout.PhysicalRailroad))
                    ? TurnoutControlType.Powered
                    : TurnoutControlType.Manual;
            return new RuntimeTurnoutDefinition(id, control_type,
                control?.Ownership ?? TurnoutOwnership.Dispatcher, cell?.CellId,
                cell is null ? null : hashes[cell.CellId], control, controlBindings.AsReadOnly());
        });
    }
}
