/*
 * Decides whether yardmaster work on a physically simulated train may go ahead. It checks that the
 * engineer job is at its origin block, that inspection, power and length evidence is current, that
 * no protection or hostler hold applies, and that a planned consist matches the equipment on the
 * track. Most checks read a fresh world.Capture() and the live controls and conductor state, so
 * each result reflects the moment of the call. YardmasterEvent appends numbered audit records,
 * while YardmasterRoom and YardmasterCapacity test beforehand whether a proposed next state still
 * fits the event cap, validation and persisted-size limits.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Security.Cryptography;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    private static readonly TimeSpan CabObservationTtl = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Built once by RetiredProof when the type initialises, then shared by every use.
    /// </summary>
    private static readonly SourceTenureProof CivilFactsPending = RetiredProof();
    private static readonly TimeSpan BusyRetryDelay = TimeSpan.FromMilliseconds(25);
    private static readonly NativeAutomationRuleActionOutcome UncoupleDeferred =
        new("pending", "uncouple_train_waiting_to_stand", Guid.Empty);

    /// <summary>
    /// Passing a snapshot lets a caller run several checks against one capture; otherwise a fresh
    /// capture is taken. A train missing from the snapshot, or standing anywhere but the first
    /// leg's origin block, fails at once.
    /// </summary>
    private bool YardmasterAtOrigin(PhysicalEngineerJob job, NativePhysicalWorldSnapshot? state = null)
    {
        if (!ConductorAtOrigin(job)) return false;
        if (!(state ?? world.Capture()).Trains.TryGetValue(job.State.Plan.TrainId, out var train) ||
            train.Placement.CurrentBlockId != job.State.Plan.Legs[0].OriginBlockId)
            return false;
        var freight = physicalConductors.CaptureState().FirstOrDefault(
            row => row.EngineerJobId == job.State.JobId && !JobTerminal(row.Stage))?.Freight;
        // A job with no live conductor row passes: null freight satisfies the first clause, and
        // null Returning is not true. With a row, the freight must have no active leg, must not be
        // returning, and no origin step may be pending.
        return (freight is null || freight.ActiveLegIndex is null) && freight?.Returning != true &&
            !physicalConductors.OriginPending(job.State.JobId);
    }

    /// <summary>
    /// Acceptance is stale once the engineer's assignment generation moves past the one recorded at
    /// acceptance, or when no actor is assigned.
    /// </summary>
    private bool YardmasterAcceptanceCurrent(PhysicalYardmasterJob work, PhysicalEngineerJob job) =>
        job.Actor is not null && work.AcceptedEngineerGeneration == job.State.AssignmentGeneration;

    /// <summary>
    /// A null Reason means departure evidence is satisfied. On a failed power capture, equipment
    /// comes back empty and length comes back as zero, while formation, stop and position flags are
    /// still reported.
    /// </summary>
    private (ImmutableArray<SimulationConductorEquipment> Power, double Length, long Formation, bool Stopped,
        bool Position, Guid? Latest, string? Reason) CaptureYardmasterCondition(
        PhysicalYardmasterJob work, Guid? inspectionId)
    {
        var trainId = work.State.TrainId;
        var state = world.Capture();
        var power = NativePhysicalOperatingEquipment.Capture(input.Definition, state, trainId);
        var length = NativePhysicalOperatingEquipment.MeasuredLengthMm(input.Definition, state, trainId) ?? 0;
        var formation = NativePhysicalOperatingEquipment.FormationRevision(input.Definition, state);
        var context = InspectionTrain(trainId, state);
        var latest = world.LatestInspectionWork(trainId);
        var stopped = YardmasterTrainStopped(trainId);
        var position = YardmasterPositionContext(trainId);
        if (!power.Success)
            return (ImmutableArray<SimulationConductorEquipment>.Empty, 0, formation, stopped, position,
                latest?.InspectionId, power.Reason);
        // The world's departure refusal wins. Otherwise the checks run in order: no latest
        // inspection or no caller id gives inspection_required. A caller id different from the
        // latest gives latest_inspection_required. A latest inspection that is not completed, or
        // whose source no longer matches the train, gives inspection_required again.
        var reason = world.InspectionDepartureRefusal(context) ?? (latest is null || inspectionId is null
            ? "simulation_yardmaster_inspection_required"
            : latest.InspectionId != inspectionId
              ? "simulation_yardmaster_latest_inspection_required"
              : latest.Status != "completed" || !world.InspectionSourceMatches(latest, context)
                ? "simulation_yardmaster_inspection_required"
                : null);
        return (power.Equipment, length, formation, stopped, position, latest?.InspectionId, reason);
    }

    /// <summary>
    /// No hold is reported when protection is not configured or the train has no control. Otherwise
    /// a protection reason takes precedence over the bare denied flag, and the hostler hold is
    /// checked last.
    /// </summary>
    private string? IndependentYardmasterHold(PhysicalYardmasterJob work)
    {
        if (controlProtection is null || !controls.TryGetValue(work.State.TrainId, out var control))
            return null;
        // Runs before the per-train protection query so that query is evaluated after it.
        ApplyLiveInspectionProtection();
        var protection = controlProtection.ForTrain(
            control.Definition, CurrentCarIds(control.Definition.TrainId));
        if (protection.Reason is not null) return protection.Reason;
        if (protection.Denied) return "native_physical_manual_worker_protection";
        return PhysicalHostlerHold(work.State.TrainId);
    }

    /// <summary>
    /// A Requested value above 1 makes the train count as not stopped even when
    /// PhysicalTrainStopped reports it stopped.
    /// </summary>
    private bool YardmasterTrainStopped(Guid trainId) =>
        controls.TryGetValue(trainId, out var control) && PhysicalTrainStopped(control) && !(control.Requested > 1);

    /// <summary>
    /// A placement on Guid.Empty is treated as no position, the same as a control position reason
    /// or a train absent from the snapshot.
    /// </summary>
    private bool YardmasterPositionContext(Guid trainId) =>
        controls.TryGetValue(trainId, out var control) && control.Position.Reason is null &&
        world.Capture().Trains.TryGetValue(trainId, out var train) &&
        train.Placement.CurrentBlockId != Guid.Empty;

    /// <summary>
    /// Power comes first, followed by the plan's cars in plan order, each marked non-locomotive and
    /// indexed after the power. With 2 power units and 3 cars, the cars get positions 2, 3 and 4. A
    /// plan car missing from the roster makes the dictionary lookup throw.
    /// </summary>
    private ImmutableArray<SimulationConductorEquipment> YardmasterTarget(OrganizationYardmasterJobState state)
    {
        var byId = input.Definition.Roster.Inventory.ToDictionary(car => car.Id);
        return [.. state.Power.Concat(state.Plan.CarIds.Select((id, index) =>
        {
            var car = byId[id];
            return new SimulationConductorEquipment(car.Id, car.Name, car.RoadName, car.RoadNumber,
                car.RollingStockType, false, state.Power.Length + index);
        }))];
    }

    /// <summary>
    /// Locomotives and cars are compared as two separate ordered sequences, so only the order
    /// within each group matters. Length must agree within 1e-6 mm. Empty or default equipment
    /// never matches.
    /// </summary>
    private static bool YardmasterTargetMatches(
        OrganizationYardmasterJobState state, ImmutableArray<SimulationConductorEquipment> actual, double length) =>
        !actual.IsDefaultOrEmpty &&
        state.Power.Select(car => car.RollingStockId)
            .SequenceEqual(actual.Where(car => car.IsLocomotive).Select(car => car.RollingStockId)) &&
        state.Plan.CarIds.SequenceEqual(actual.Where(car => !car.IsLocomotive).Select(car => car.RollingStockId)) &&
        Math.Abs(state.Plan.LengthMm - length) <= .000001;

    /// <summary>
    /// Structural refusal against the roster and trip stops is checked first. Yard rules are
    /// created on first use and cached in physicalYardRules. Their generic yard_rule_denied is
    /// reported as a consist limit; other reasons pass through unchanged.
    /// </summary>
    private string? YardmasterPlanRefusal(
        SimulationYardmasterPlan plan, ImmutableArray<SimulationConductorEquipment> power,
        PhysicalEngineerJob job)
    {
        var byId = input.Definition.Roster.Inventory.ToDictionary(car => car.Id);
        var refusal = OrganizationYardmasterBuild.PlanRefusal(plan, power, byId, EngineerTripStops(job));
        if (refusal is not null) return refusal;
        try
        {
            var decision = (physicalYardRules ??= new NativeYardmasterBuildRules(input)).Evaluate(
                job.State.Plan.TrainId, plan, power, byId,
                PhysicalOperatingTime(OwnerNow()), job.State.Plan.Legs[0].OriginBlockId);
            return decision.Allowed ? null :
                decision.Reason == "yard_rule_denied"
                    ? "simulation_yardmaster_consist_limit" : decision.Reason;
        }
        catch (InvalidDataException error) { return error.Message; }
    }

    private ImmutableArray<SimulationConductorStop> EngineerTripStops(PhysicalEngineerJob job) =>
        OrganizationYardmasterBuild.TripStops(job.State.Plan.Legs, id =>
            input.Definition.Nodes.FirstOrDefault(node => node.Id == id)?.Name ?? "Unnamed block");

    private ImmutableArray<SimulationConductorFreightOrder> YardmasterConductorOrders(
        PhysicalEngineerJob job) =>
        physicalConductors.CaptureState().FirstOrDefault(
            row => row.EngineerJobId == job.State.JobId && !JobTerminal(row.Stage))?.Freight is { Orders.IsDefault: false } freight
            ? [.. freight.Orders.Select(row => row.Order)]
            : [];

    /// <summary>
    /// Re-checks every yardmaster job against the current roster and engineer trip. The current
    /// plan and every plan recorded in its events must still pass PlanRefusal with the stored
    /// power, and any failure throws the same source_changed code.
    /// </summary>
    private void ValidatePhysicalYardmasterSources()
    {
        var byId = input.Definition.Roster.Inventory.ToDictionary(car => car.Id);
        foreach (var work in physicalYardmasters.Values)
        {
            if (!physicalJobs.TryGetValue(work.State.EngineerJobId, out var job))
                throw new InvalidDataException("simulation_yardmaster_source_changed");
            var stops = EngineerTripStops(job);
            if (OrganizationYardmasterBuild.PlanRefusal(
                    work.State.Plan, work.State.Power, byId, stops) is not null)
                throw new InvalidDataException("simulation_yardmaster_source_changed");
            foreach (var record in work.State.Events)
                if (record.Plan is { } plan && OrganizationYardmasterBuild.PlanRefusal(
                        plan, work.State.Power, byId, stops) is not null)
                    throw new InvalidDataException("simulation_yardmaster_source_changed");
        }
    }

    /// <summary>
    /// Sequence numbers are the event count plus one, so events are numbered from 1 without gaps.
    /// The call expects an operating session id to be set.
    /// </summary>
    private OrganizationYardmasterJobState YardmasterEvent(
        OrganizationYardmasterJobState state, SimulationOperationsCommand command, Guid actor) =>
        state with {
            Events = state.Events.Add(new SimulationYardmasterEvent(state.Events.Length + 1,
                operatingSessionId!.Value, world.Capture().LastCompletedTick, command.Action, actor,
                state.AssignmentGeneration, command.YardmasterPlan, command.InspectionId,
                command.EngineerAssignmentGeneration, command.Text))
        };

    /// <summary>
    /// The history is capped at 64 events, with room reserved for follow-up events: 0 for a
    /// release, 4 while preparing, 2 otherwise. For example, 61 events while preparing gives 65,
    /// which is refused.
    /// </summary>
    private static bool YardmasterRoom(OrganizationYardmasterJobState next, string action) =>
        next.Events.Length + (action == "release-yardmaster" ? 0 :
            next.Stage == "preparing" ? 4 : 2) <= 64;

    /// <summary>
    /// Builds the prospective job set, with next replacing its existing row or appended as new. It
    /// then validates that set against the engineer parents and the active job ids, and finally
    /// asks the world whether the resulting operations state, at the next revision, would fit.
    /// </summary>
    private bool YardmasterCapacity(OrganizationYardmasterJobState next)
    {
        var rows = physicalYardmasters.Values.Select(
            row => row.State.YardmasterJobId == next.YardmasterJobId ? next : row.State).ToImmutableArray();
        if (!physicalYardmasters.ContainsKey(next.YardmasterJobId)) rows = rows.Add(next);
        var activeIds = physicalJobs.Keys
            .Concat(physicalConductors?.CaptureState().Select(row => row.ConductorJobId) ??
                Array.Empty<Guid>())
            .Concat(physicalHostlers.Keys).ToHashSet();
        var engineers = physicalJobs.Values.ToDictionary(
            row => row.State.JobId,
            row => new OrganizationYardmasterParent(
                row.State.JobId, row.State.Plan.TrainId, row.State.AssignmentGeneration,
                row.State.Plan.Legs.Length,
                OrganizationYardmasterBuild.TripStops(row.State.Plan.Legs, null)));
        // Version 12 is required only when some job contains a build; otherwise 11 is enough.
        var schemaVersion = OrganizationYardmasterBuild.ContainsBuild(rows) ? 12 : 11;
        try
        {
            OrganizationOperatingSessionStateReader.ValidateYardmasterJobs(
                rows, schemaVersion, 11, 12, engineers, activeIds, true);
        }
        catch (InvalidDataException) { return false; }
        var candidate = PhysicalOperationsState() with {
            YardmasterJobs = rows, Revision = operatingRevision + 1 };
        // Math.Max never lowers the schema version. A default HostlerJobs array is replaced with
        // an empty one before the fit check.
        if (!rows.IsDefaultOrEmpty)
            candidate = candidate with {
                SchemaVersion = Math.Max(candidate.SchemaVersion, schemaVersion),
                HostlerJobs = candidate.HostlerJobs.IsDefault
                    ? ImmutableArray<OrganizationHostlerJobState>.Empty : candidate.HostlerJobs,
                YardmasterJobs = rows };
        return world.PhysicalOperationsWouldFit(
            candidate, LivePassengerConductorsForRecord(), ConsumedLegacyHostlerStates());
    }

    /// <summary>
    /// Null or blank input becomes "A car". Longer text is cut to its first 240 characters, so a
    /// 300-character name keeps 240.
    /// </summary>
    internal static string CarLabel(string? value)
    {
        var text = value?.Trim();
        if (string.IsNullOrEmpty(text)) return "A car";
        return text.Length <= 240 ? text : text.Substring(0, 240);
    }

    /// <summary>
    /// A report counts as saved once the world's saved revision reaches the report's revision.
    /// </summary>
    private bool ManualSwitchReportSaved(PhysicalManualSwitchReport row) =>
        row.SavedStateRevision <= world.Capture().SavedRevision;

    private PhysicalGroundStaffing GroundStaffing(OrganizationConductorJobState conductor)
    {
        var ground = conductor.GroundWork;
        var sourceReason = GroundCrewSourceReason();
        // Candidates are personas with the ground role, sorted by ordinal name and capped at 4096.
        // Each candidate's reason is the source reason when there is one, otherwise the result of
        // its new-call selection.
        var candidates = input.NpcCrew?.Catalog is { } catalog
            ? catalog.Personas.Values
                .Where(row => row.Role == ground.Role)
                .OrderBy(row => row.Name, StringComparer.Ordinal)
                .Take(4096)
                .Select(persona =>
                {
                    var call = input.NpcCrew.Catalog.SelectNewCall(
                        persona.Id, persona.Era, out _, out var template);
                    return new SimulationDispatcherCandidate(persona.Id, template?.TemplateId, persona.Name,
                        persona.Era, persona.SkillLevel, sourceReason ?? call);
                }).ToImmutableArray()
            : ImmutableArray<SimulationDispatcherCandidate>.Empty;
        var coordinator = groundCoordinators.GetValueOrDefault(ground.GroundJobId);
        // AssignmentRequired is recomputed against the current conductor, so a coordinator from an
        // older assignment is flagged again.
        if (coordinator is not null)
            coordinator = coordinator with { AssignmentRequired = !GroundCoordinatorCurrent(conductor, coordinator) };
        return new PhysicalGroundStaffing(ground.GroundJobId, candidates, coordinator,
            sourceReason ?? (coordinator is not null && !coordinator.AssignmentRequired
                ? "physical_ground_manual_evidence_required"
                : "physical_ground_coordinator_assignment_required"));
    }

    private TrainStartingPositionRow DescribeStartingPosition(
        TrainStartingPosition row, string name, string status, string reason) =>
        TrainStartingPositionResolver.Describe(input.Definition, row, name, status, reason);

    private string BlockName(Guid id) =>
        input.Definition.Nodes.FirstOrDefault(node => node.Id == id)?.Name ?? "Unnamed block";

    /// <summary>
    /// A start with no invocation is never treated as refused.
    /// </summary>
    private bool QueuedStartRefused(PhysicalQueuedStart row) =>
        row.Invocation is { } invocation && PhysicalAutomationInvocationRefusal(invocation) is not null;

    /// <summary>
    /// A null successor or any other status counts as not pending.
    /// </summary>
    private static bool SuccessorPending(PhysicalAutomaticRun row) =>
        row.Successor?.Status is "pending" or "waiting";

    internal sealed record AutomationRecordSeamHooks(Func<Task> Executed, Func<Task> Waiting);
}
