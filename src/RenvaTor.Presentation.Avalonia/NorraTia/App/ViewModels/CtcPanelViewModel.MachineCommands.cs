/*
 * Builds the set of callbacks a US CTC machine panel uses to read turnout and signal state and to
 * act on the layout through lever throws, route requests and column or board stops. Each action
 * returns null when it succeeds, or a sentence for the dispatcher when it is refused or fails, and
 * logs the same outcome. Route and column commands go through the machine catalog passed in, while
 * lever throws use LiveTurnoutThrow with the view model's own catalog and layout id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Domain.Enums.RenvaTor;
using NorraTia.RenvaTor.Rendering;

namespace NorraTia.App.ViewModels;

/// <summary>The guided CTC tour: click an origin block, Set Route, and the board names why the
/// interlocking will or will not set it.</summary>
public sealed partial class CtcPanelViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Route names and board signals are read once, when the commands are built. The signal list is
    /// materialised with ToList, so cells added to the panel later are not part of the board's All
    /// Red.
    /// </summary>
    private UsCtcMachineCommands MachineCommands(
        ICtcMachineCatalog machines, EditorPanelModel panel, InterlockingRouteDefinitions definitions)
    {
        var names = definitions.Routes.ToDictionary(route => route.RouteId, route => route.Name);

        var boardSignals = panel.Cells
            .Where(cell => cell.Band == SwitchboardBand.Signal && cell.GraphNodeId is not null)
            .Select(cell => cell.GraphNodeId!.Value)
            .Distinct()
            .ToList();
                
        // A turnout node with no entry in _machineTurnouts gives null to ConfirmedOf; the trailing
        // ! only silences the nullable warning.
        return new UsCtcMachineCommands(
            ConfirmedPosition: identity => UsCtcMachine.ConfirmedOf(
                identity, node => _machineTurnouts.TryGetValue(node, out var position) ? position : null)!,
            SignalClear: MachineSignalClear,
            ThrowLever: MachineThrowLeverAsync,
            RequestRoute: route => MachineRequestRouteAsync(
                machines, route, names.TryGetValue(route.RouteId, out var name) ? name : "a route"),
            StopColumn: column => MachineStopColumnAsync(machines, column, "Stop"),
            AllRedColumn: column => MachineStopColumnAsync(machines, column, "All Red"),
            AllRedBoard: () => MachineAllRedBoardAsync(machines, boardSignals),
            Rename: (_, _) => Task.FromResult(StatedMachineText),
            SetCodeButton: _ => Task.FromResult(StatedMachineText));
    }

    /// <summary>The panel shows the machine the layout states; its names and Code button are
    /// changed where they are stated, not from the dispatcher's board.</summary>
    private const string StatedMachineText =
        "The machine's column names and Code button are stated in the layout. Change them in the layout editor.";

    /// <summary>
    /// Gives true when the recorded aspect parses and is not Stop, and false for Stop ("stop"
    /// counts too, since case is ignored). It gives null when no aspect is recorded or the text is
    /// not a SignalAspect.
    /// </summary>
    private bool? MachineSignalClear(Guid signalNodeId)
        => _machineSignals.TryGetValue(signalNodeId, out var aspect)
           && Enum.TryParse<SignalAspect>(aspect, ignoreCase: true, out var parsed)
            ? parsed != SignalAspect.Stop
            : null;

    private async Task<string?> MachineThrowLeverAsync(UsCtcMachineLever lever, string position)
    {
        // An unknown position is answered here and never reaches the thrower.
        if (!Enum.TryParse<TurnoutPosition>(position, ignoreCase: true, out var requested))
        {
            return "That lever position is not one this turnout takes.";
        }

        // The plan knows the block and the name the board paints over the lever; the catalog goes by
        // the turnout, because that is what the thrower answers to.
        var cell = Scene.AllCells().FirstOrDefault(c => c.GraphNodeId == lever.Turnout.NodeId);
        // An empty CellId means the lever's turnout has no cell on the plan, so the label falls
        // back to the lever number, for example "Lever 3".
        var label = cell.CellId == Guid.Empty
            ? $"Lever {lever.Number}"
            : LiveTurnoutThrow.Label(cell, lever.Turnout.NodeId);
        var outcome = await LiveTurnoutThrow
            .ExecuteAsync(_catalog, _layoutId, label, lever.Turnout.NodeId, requested, CancellationToken.None);
        AddLog(outcome.Sentence);
        // A refused throw hands its sentence back to the panel and skips the refresh, because
        // nothing changed.
        if (!outcome.Accepted)
        {
            return outcome.Sentence;
        }

        RequestRefresh();
        return null;
    }

    private async Task<string?> MachineRequestRouteAsync(
        ICtcMachineCatalog machines, UsCtcMachineRoute route, string name)
    {
        try
        {
            // Any exception from the request is turned into dispatcher text by the catch below
            // instead of reaching the panel.
            var outcome = await machines.RequestRouteByIdAsync(_layoutId, route.RouteId, CancellationToken.None);
            if (!outcome.Accepted)
            {
                // The refusal reason becomes one sentence, which is both logged and returned.
                var why = CtcBoardRefusalText.Route(outcome.Reason);
                AddLog(why);
                return why;
            }

            AddLog($"Route requested from the machine: {name}");
            RequestRefresh();
            return null;
        }
        catch (Exception exception)
        {
            _logger?.LogWarning(exception, "The machine's route request for {RouteId} failed.", route.RouteId);
            var text = CtcBoardRefusalText.RouteRequestFailed(exception);
            AddLog(text);
            return text;
        }
    }

    /// <summary>
    /// The what argument only changes the log wording, so Stop and All Red run the same cancel and
    /// hold.
    /// </summary>
    private async Task<string?> MachineStopColumnAsync(
        ICtcMachineCatalog machines, UsCtcMachineColumn column, string what)
    {
        // A column's entrances are several routes apiece: every one has to come off and every entrance
        // signal frozen, or the next request a moment later would clear a signal the column just held.
        var routes = column.Routes.Values.SelectMany(r => r).ToList();
        // A route listed under several entrances collapses in the HashSet, and each entrance
        // signal is held once.
        var trouble = await CancelAndHoldAsync(
            machines,
            routes.Select(r => r.RouteId).ToHashSet(),
            routes.Select(r => r.EntranceSignalNodeId).Distinct().ToList());
        AddLog(trouble is null ? $"{what} at {column.Name}: its signals held at stop" : $"{what} at {column.Name}: {trouble}");
        RequestRefresh();
        return trouble;
    }


    /// <summary>
    /// Cancels first, then holds every signal in turn, one awaited call at a time, even when the
    /// cancel was refused. A failed hold outranks a refused cancel in the returned text; for
    /// example, two failures out of five give "2 of 5 signals could not be held at stop" with the
    /// first reason. An exception stops any remaining holds and reports that the outcome is
    /// unknown.
    /// </summary>
    private async Task<string?> CancelAndHoldAsync(
        ICtcMachineCatalog machines, IReadOnlyCollection<Guid> routeIds, IReadOnlyList<Guid> signals)
    {
        string? cancelled = null;
        try
        {
            var cancel = await machines.CancelRoutesAsync(_layoutId, routeIds, CancellationToken.None);
            if (!cancel.Accepted)
            {                                                    
                cancelled = cancel.Reason;
            }

            var unheld = new List<string>();
            foreach (var signal in signals)
            {
                var hold = await machines.HoldSignalAsync(_layoutId, signal, CancellationToken.None);
                if (!hold.Accepted)
                {
                    // A refusal without a reason still counts, and a fixed code stands in its
                    // place.
                    unheld.Add(hold.Reason ?? "native_ctc_refused_without_reason");
                }
            }

            if (unheld.Count > 0)
            {
                return $"{unheld.Count} of {signals.Count} signals could not be held at stop ({unheld[0]}). Hold them from the signal on the board.";
            }

            return cancelled is null ? null : $"Signals held at stop, but a route could not be cancelled yet: {RouteCancelText(cancelled)}";
        }
        catch (Exception exception)
        {
            _logger?.LogWarning(exception, "The machine's All Red for layout {LayoutId} failed.", _layoutId);
            return $"RenvaTor cannot tell whether the signals were held at stop ({exception.GetType().Name}). Read the board before you run trains.";
        }
    }

    /// <summary>
    /// Turns known cancel-refusal codes into a short cause and keeps the raw code in parentheses;
    /// any other code reads as a plain refusal.
    /// </summary>
    private static string RouteCancelText(string reason) => reason switch
    {
        "native_physical_route_release_occupied_or_unknown" => $"a train is on it, or its track is not reported ({reason}).",
        "dispatcher_human_takeover_required" => $"another dispatcher holds it ({reason}).",
        "automation_route_takeover_required" => $"automation holds it ({reason}).",
        "native_physical_schedule_route_owned" => $"a schedule holds it ({reason}).",
        _ => $"the railroad refused ({reason}).",
    };















}
