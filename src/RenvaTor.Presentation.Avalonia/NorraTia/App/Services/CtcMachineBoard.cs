using System;
using System.Linq;
using RenvaTor.Runtime.Contracts;
using NorraTia.Domain.RenvaTor.ConfigJson;
using NorraTia.RenvaTor.Rendering;
using NorraTia.App.TrackEditor.Model;

namespace NorraTia.App.Services;

/// <summary>
/// Builds the dispatcher's CTC machine board from the live layout and the
/// interlocking engine's route definitions — the same definitions the engine
/// evaluates, so a board route's lever reads exactly what the engine would
/// derive from the same physical state. Assembly only: geometry and the
/// "locked by another route" fact are the draw's.
/// </summary>
public static class CtcMachineBoard
{
    /// <summary>
    /// Throws ArgumentNullException when any argument is null, before reading the panel.
    /// </summary>
    public static UsCtcMachineLayout Build(EditorPanelModel panel,
        InterlockingRouteDefinitions definitions,
        CloudEditorCtcMachine settings)
    {
        ArgumentNullException.ThrowIfNull(panel);
        ArgumentNullException.ThrowIfNull(definitions);
        ArgumentNullException.ThrowIfNull(settings);

        // Only cells tied to a graph node count; plain "turnout" and "turnout-three-way" both
        // become turnouts, and the flag marks the three-way kind. Code matching is ordinal, so
        // case differences are not matched.
        var turnouts = panel.Cells
            .Where(c => c.GraphNodeId is not null
                && (string.Equals(c.Code, "turnout", StringComparison.Ordinal)
                    || string.Equals(c.Code, "turnout-three-way", StringComparison.Ordinal)))
            .Select(c => new UsCtcMachineTurnout(
                c.GraphNodeId!.Value, c.Col, c.Row,
                string.Equals(c.Code, "turnout-three-way", StringComparison.Ordinal)))
            .ToList();
        var signals = panel.Cells
            .Where(c => c.GraphNodeId is not null
                && string.Equals(c.Code, "block-signal", StringComparison.Ordinal))
            .Select(c => new UsCtcMachineSignal(c.GraphNodeId!.Value, c.Col))
            .ToList();
        // Routes lacking a control point or an entrance signal never reach the board. Routes
        // sharing one control point become its levers, in the order the definitions list them.
        var controlPoints = definitions.Routes
            .Where(r => r.ControlPoint is not null
                && r.EntranceSignalId is not null)
            .GroupBy(r => r.ControlPoint!)
            .Select(g => new UsCtcMachineControlPoint(
                g.Key.Id, g.Key.Name,
                g.Select(r => new UsCtcMachineRoute(
                    r.RouteId,
                    r.EntranceSignalId!.Value,
                    r.ExitSignalId,
                    r.TurnoutSettings
                        .GroupBy(t => t.TurnoutId)
                        .ToDictionary(t => t.Key, t => t.First().Position),
                    // The route's end segment: re-claiming the locked exit must
                    // not count the component's own already-reserved commons.
                    r.ExitSignalId is null ? null : r.PathBlockIds.Length)).ToList()))
            .ToList();

        // Names are copied into a fresh ordinal dictionary; a duplicate key in the settings throws
        // here.
        var config = new CtcMachineConfig
        {
            CodeButton = settings.CodeButton,
            Names = settings.Names.ToDictionary(n => n.Key, n => n.Value, StringComparer.Ordinal)
        };
        return UsCtcMachine.Build(turnouts, signals, controlPoints, config);
    }
}
