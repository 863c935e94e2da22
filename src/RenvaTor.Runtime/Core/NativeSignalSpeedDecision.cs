/*
 * Holds the result of a signal speed rule; the derived properties combine its actions, and
 * ForLifetime narrows them to either a turnout or a straight route, returning null if nothing
 * applies.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json.Nodes;

namespace RenvaTor.Runtime.Core;

internal sealed record NativeSignalSpeedDecision(
    bool? Matched, string Reason, NativeSignalSpeedSourceProvenance Provenance,
    NativeSignalRuleFacts Facts, DateTimeOffset OperatingTimeUtc,
    ImmutableArray<NativeOperatingRuleEvidence> Evidence,
    ImmutableArray<NativeSignalSpeedAction> Actions,
    int? MechanicalMaximumStep, NativeOperatingRuleInvocation Invocation, int Work)
{
    internal bool PrepareToStopAtNextSignal =>
        Actions.Any(action => action.PrepareToStopAtNextSignal);

    internal bool ThroughTurnout =>
        Actions.Any(action => action.ThroughTurnout);

    /// <summary>
    /// Min over nullable decimals skips nulls, so this is null only when no action gives a speed.
    /// </summary>
    internal decimal? MaximumSpeedMph =>
        Actions.Select(action => action.MaximumSpeedMph).Min();

    internal NativeSignalSpeedDecision? ForLifetime(bool turnout)
    {
        // False and null matches are returned unchanged.
        if (Matched != true)
            return this;
        if (Actions.IsDefaultOrEmpty)
            return turnout ? null : this;

        // A straight route also keeps through-turnout actions that warn to stop, so
        // {ThroughTurnout, Prepare} becomes {straight, Prepare}, while a turnout route drops the
        // warning.
        var selectedActions = Actions
            .Where(action => turnout
                ? action.ThroughTurnout
                : !action.ThroughTurnout || action.PrepareToStopAtNextSignal)
            .Select(action => action with
            {
                ThroughTurnout = turnout,
                PrepareToStopAtNextSignal = !turnout && action.PrepareToStopAtNextSignal
            })
            .ToImmutableArray();
        // The step limit is recomputed as the lowest step among the kept actions.
        return selectedActions.IsEmpty
            ? null
            : this with
            {
                Actions = selectedActions,
                MechanicalMaximumStep = selectedActions.Min(action => action.Step)
            };
    }
}
