using System.Collections.Frozen;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// Projects the live signal states of manual control onto directed signal passages: one row per
/// signal node, edge of approach and edge of departure. The departure edges are the first edges of
/// the signal's derived relations; the approach edges are the node's other edges. Each row carries
/// the shown speed, the hold, and the speed the signal-speed rules give for the shown aspect.
/// </summary>
internal sealed class NativePhysicalSignalSpeedProjection
{
    private readonly OrganizationRuntimeLayoutCapture input;
    private readonly NativeSignalSpeedRules rules;
    private readonly ImmutableArray<Passage> passages;
    private readonly FrozenDictionary<Guid, Guid?> cellIds;

    internal NativePhysicalSignalSpeedProjection(OrganizationRuntimeLayoutCapture input)
    {
        ArgumentNullException.ThrowIfNull(input);
        this.input = input;
        rules = new NativeSignalSpeedRules(input);
        var layout = input.Definition;
        // A signal's cell is the first panel cell drawn on its graph node.
        cellIds = layout.PanelDocument.TopologyPanels.SelectMany(panel => panel.Cells)
            .Where(cell => cell.GraphNodeId is { } node && node != Guid.Empty && cell.CellId != Guid.Empty)
            .GroupBy(cell => cell.GraphNodeId!.Value)
            .ToFrozenDictionary(group => group.Key, group => (Guid?)group.First().CellId);
        var builder = ImmutableArray.CreateBuilder<Passage>();
        foreach (var binding in layout.DeriveSignalTopology().Signals.OrderBy(row => row.SignalNodeId))
        {
            var node = binding.SignalNodeId;
            var incident = layout.Edges
                .Where(edge => edge.SourceNodeId == node || edge.TargetNodeId == node)
                .Select(edge => edge.Id)
                .ToArray();
            // The first edge of each relation's path is the edge a train leaves the signal by.
            var departures = binding.Relations
                .Select(relation => relation.ViaGraphEdgeIds.FirstOrDefault())
                .Select(text => Guid.TryParse(text, out var id) ? id : Guid.Empty)
                .Where(id => id != Guid.Empty && incident.Contains(id))
                .Distinct()
                .ToArray();
            foreach (var departure in departures)
                foreach (var approach in incident.Where(id => id != departure && !departures.Contains(id)))
                    builder.Add(new Passage(node, approach, departure, binding.Attachment));
        }
        passages = builder.ToImmutable();
    }

    internal ImmutableArray<NativePhysicalManualSignal> Capture(
        IReadOnlyDictionary<Guid, SignalEvaluationState> states,
        DateTimeOffset operatingTimeUtc)
    {
        ArgumentNullException.ThrowIfNull(states);
        var budget = new NativeRuleEvaluationBudget(1_000_000);
        var decisions = new Dictionary<Guid, NativeSignalSpeedDecision?>();
        var rows = ImmutableArray.CreateBuilder<NativePhysicalManualSignal>(passages.Length);
        foreach (var passage in passages)
        {
            // A signal without a state is unknown: no shown speed and no authored speed.
            var state = states.GetValueOrDefault(passage.NodeId);
            if (!decisions.TryGetValue(passage.NodeId, out var decision))
            {
                decision = state is null ? null : Decide(passage.NodeId, state, operatingTimeUtc, budget);
                decisions[passage.NodeId] = decision;
            }
            rows.Add(new NativePhysicalManualSignal(
                passage.NodeId,
                passage.IncomingEdgeId,
                state is not null,
                state?.Indication.Result.MaxSpeedMph,
                state is null || state.Indication.IsHeld || state.HoldReasons.Count > 0)
            {
                AuthoredSpeed = decision!,
                OutgoingEdgeId = passage.OutgoingEdgeId,
                Attachment = passage.Attachment,
            });
        }
        return rows.MoveToImmutable();
    }

    private NativeSignalSpeedDecision? Decide(
        Guid signalId,
        SignalEvaluationState state,
        DateTimeOffset operatingTimeUtc,
        NativeRuleEvaluationBudget budget)
    {
        try
        {
            var result = state.Indication.Result;
            var facts = new NativeSignalRuleFacts(
                signalId, result.AspectCode, result.AspectName,
                result.MaxSpeedMph is { } shown ? shown : null, result.IsStop,
                state.Indication.IsAbsolute, state.Indication.IsHeld, state.Indication.SystemCode);
            return rules.Evaluate(facts, operatingTimeUtc, Scope(signalId, operatingTimeUtc), signalId, budget);
        }
        catch (InvalidDataException)
        {
            // Facts the rules refuse leave the passage without an authored speed.
            return null;
        }
    }

    private NativeRuleScope Scope(Guid signalId, DateTimeOffset operatingTimeUtc)
    {
        var layout = input.Definition;
        Guid? division = null, subdivision = null;
        var territoryAvailable = false;
        if (layout.OperatingTerritories is { } territories)
        {
            var territory = territories.Resolve(signalId, layout.DefaultSignalingSystemCode);
            // Division and subdivision are taken only when territory resolution succeeds.
            if (territory.RefusalReason is null)
            {
                division = territory.DivisionId;
                subdivision = territory.SubdivisionId;
                territoryAvailable = true;
            }
        }
        return new NativeRuleScope(
            input.OrganizationId, layout.LayoutId, DateOnly.FromDateTime(operatingTimeUtc.UtcDateTime),
            division, subdivision, null, cellIds.GetValueOrDefault(signalId), signalId, null,
            territoryAvailable, territoryAvailable);
    }

    private sealed record Passage(
        Guid NodeId,
        Guid IncomingEdgeId,
        Guid OutgoingEdgeId,
        SignalAttachmentDefinition Attachment);
}
