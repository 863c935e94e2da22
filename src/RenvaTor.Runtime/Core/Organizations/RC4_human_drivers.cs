/*
 * Bundles everything one automation action needs into an object: either setting a route for a
 * train under a hold claim, or throwing one turnout to Normal or Reverse. Each constructor rejects
 * null services, empty ids and mismatched authority by throwing InvalidDataException with a fixed
 * code, so a built object holds consistent ids. After construction, Consume or Invalidate set
 * one-way flags, and IsLive turns false once either is set. A record pairs end-stop units with an
 * exception's type and message.
 */
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Runtime.Contracts;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// Route-setting authority for one train and one rule, checked once at construction and then only
/// read.
/// </summary>
internal sealed class NativeAutomationRouteCall
{
    internal OrganizationSimulationDispatchRuntime Issuer { get; }
    internal InterlockingRouteRuntime Interlocking { get; }
    internal ManualTurnoutRuntime Manual { get; }
    internal OrganizationSimulationTrainEngine Trains { get; }
    internal Guid RuntimeEpoch { get; }
    internal Guid LayoutId { get; }
    internal SimulationTickContext Tick { get; }
    /// <summary>
    /// Kept as a delegate so its answer is read when invoked, not fixed at construction; nothing in
    /// this class calls it.
    /// </summary>
    internal Func<bool> ExecutionCurrent { get; }
    internal Guid RouteId { get; }
    internal string TrainId { get; }
    internal string ClaimKey { get; }
    internal Guid RuleId { get; }
    /// <summary>
    /// Optional; when null, no receipt checks run and the property stays null.
    /// </summary>
    internal NativeAutomationRouteClaim Receipt { get; }
    internal ManualSwitchActor Actor { get; }
    internal bool Consumed { get; private set; }
    internal bool Invalid { get; private set; }

    internal NativeAutomationRouteCall(
        OrganizationSimulationDispatchRuntime issuer,
        InterlockingRouteRuntime interlocking,
        ManualTurnoutRuntime manual,
        OrganizationSimulationTrainEngine trains,
        Guid runtimeEpoch,
        Guid layoutId,
        SimulationTickContext tick,
        Func<bool> executionCurrent,
        Guid routeId,
        string trainId,
        string claimKey,
        Guid ruleId,
        ManualSwitchActor actor,
        NativeAutomationRouteClaim receipt = null)
    {
        ArgumentNullException.ThrowIfNull(issuer);
        ArgumentNullException.ThrowIfNull(interlocking);
        ArgumentNullException.ThrowIfNull(manual);
        ArgumentNullException.ThrowIfNull(trains);
        ArgumentNullException.ThrowIfNull(tick);
        ArgumentNullException.ThrowIfNull(executionCurrent);
        ArgumentNullException.ThrowIfNull(actor);
        // The train id must parse to a non-empty Guid, so "abc" or an all-zero id throws. The
        // actor must have no dispatcher and may direct. It must be tied to this rule: its subject
        // id is ruleId in "D" form (hyphenated, lowercase), and its rule id and claim key match.
        // Its source kind must be exactly "Automation".
        if (runtimeEpoch == Guid.Empty || layoutId == Guid.Empty || routeId == Guid.Empty ||
            ruleId == Guid.Empty || string.IsNullOrWhiteSpace(trainId) ||
            !Guid.TryParse(trainId, out var parsedTrain) || parsedTrain == Guid.Empty ||
            !NativeAutomationRuleAction.IsHoldKey(claimKey) || actor.Dispatcher != null ||
            actor.SubjectId != ruleId.ToString("D") || !actor.MayDirect ||
            actor.AutomationRuleId != ruleId || actor.AutomationClaimKey != claimKey ||
            actor.SourceKind != "Automation")
            throw new InvalidDataException("automation_route_authority_invalid");
        // Owner and issuer are compared by reference, so a receipt from another interlocking or
        // issuer instance fails even if its ids match.
        if (receipt != null &&
            (!ReferenceEquals(receipt.Owner, interlocking) ||
             !ReferenceEquals(receipt.Issuer, issuer) ||
             receipt.RouteId != routeId || receipt.TrainId != trainId ||
             receipt.ClaimKey != claimKey || receipt.CorrelationId == Guid.Empty))
            throw new InvalidDataException("automation_route_authority_invalid");
        Issuer = issuer; Interlocking = interlocking; Manual = manual; Trains = trains;
        RuntimeEpoch = runtimeEpoch; LayoutId = layoutId; Tick = tick;
        ExecutionCurrent = executionCurrent; RouteId = routeId; TrainId = trainId;
        ClaimKey = claimKey; RuleId = ruleId; Receipt = receipt; Actor = actor;
    }

    /// <summary>
    /// True only while neither flag is set; nothing here clears a flag.
    /// </summary>
    internal bool IsLive => !Consumed && !Invalid;
    /// <summary>
    /// Does not check Invalid, so both flags can end up true.
    /// </summary>
    internal void Consume()
    { Consumed = true; }
    internal void Invalidate()
    { Invalid = true; }
}

/// <summary>
/// Authority to move one turnout, with the route state held as a snapshot rather than the live
/// interlocking.
/// </summary>
internal sealed class NativeAutomationVirtualPointCall
{
    internal OrganizationSimulationDispatchRuntime Issuer { get; }
    internal ManualTurnoutRuntime Points { get; }
    internal OrganizationSimulationTrainEngine Trains { get; }
    internal Guid RuntimeEpoch { get; }
    internal Guid LayoutId { get; }
    internal SimulationTickContext Tick { get; }
    /// <summary>
    /// Required non-null, unlike the optional receipt on the route call.
    /// </summary>
    internal InterlockingRouteSnapshot RouteSnapshot { get; }
    internal Func<bool> ExecutionCurrent { get; }
    internal TurnoutIdentity Target { get; }
    internal TurnoutPosition Position { get; }
    internal Guid RuleId { get; }
    internal ManualSwitchActor Actor { get; }
    internal bool Consumed { get; private set; }
    internal bool Invalid { get; private set; }

    internal NativeAutomationVirtualPointCall(
        OrganizationSimulationDispatchRuntime issuer,
        ManualTurnoutRuntime points,
        OrganizationSimulationTrainEngine trains,
        Guid runtimeEpoch,
        Guid layoutId,
        SimulationTickContext tick,
        InterlockingRouteSnapshot routeSnapshot,
        Func<bool> executionCurrent,
        TurnoutIdentity target,
        TurnoutPosition position,
        Guid ruleId,
        ManualSwitchActor actor)
    {
        ArgumentNullException.ThrowIfNull(issuer);
        ArgumentNullException.ThrowIfNull(points);
        ArgumentNullException.ThrowIfNull(trains);
        ArgumentNullException.ThrowIfNull(tick);
        ArgumentNullException.ThrowIfNull(routeSnapshot);
        ArgumentNullException.ThrowIfNull(executionCurrent);
        ArgumentNullException.ThrowIfNull(actor);
        // Fewer checks than the route call: the actor is only required to have no dispatcher, and
        // nothing ties it to ruleId. The position must be exactly Normal or Reverse.
        if (runtimeEpoch == Guid.Empty || layoutId == Guid.Empty ||
            ruleId == Guid.Empty || !target.IsValid ||
            position is not (TurnoutPosition.Normal or TurnoutPosition.Reverse) ||
            actor.Dispatcher != null)
            throw new InvalidDataException("automation_turnout_authority_invalid");
        Issuer = issuer; Points = points; Trains = trains;
        RuntimeEpoch = runtimeEpoch; LayoutId = layoutId; Tick = tick;
        RouteSnapshot = routeSnapshot; ExecutionCurrent = executionCurrent;
        Target = target; Position = position; RuleId = ruleId; Actor = actor;
    }

    /// <summary>
    /// Same one-way lifecycle as the route call, with no guard between the two flags.
    /// </summary>
    internal bool IsLive => !Consumed && !Invalid;
    internal void Consume()
    { Consumed = true; }
    internal void Invalidate()
    { Invalid = true; }
}

/// <summary>
/// Holds the end-stop units with an exception's type name and message as plain strings, not the
/// exception object.
/// </summary>
internal sealed record NativeCabContestStopObservation(
    ImmutableArray<NativeEndStopUnit> Units,
    string ExceptionType,
    string ExceptionMessage);

// NativeComposedTrain stands in NativeComposedTrain.cs, so it builds without the route and switch calls above.
