/*
 * Handles ground-crew work for the physical startup owner. Ground-order commands are checked
 * against the startup scope, assignment generations and control claims, then previewed inside a
 * world freight-change callback before the conductor state is committed. NPC ground coordinators
 * are assigned, confirmed and released with leases; a lease stays valid only while its snapshot
 * matches the operating session, control generation and crew source. Hosted cab sources are opened
 * under the owner's gate. Every command path returns null on success or a reason string, and
 * checks run before any dictionary or world state is written.
 */
using RenvaTor.Runtime.Contracts;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Returns null when the ground command is committed, or a refusal code. Validation runs in
    /// this order: startup scope, conductor admission, engineer job lookup, per-action checks,
    /// preview, capacity, commit.
    /// </summary>
    private string PhysicalGroundCommand(PhysicalOperationsRequest request, Guid actor)
    {
        var command = request.Command;
        var src = request.Startup;
        // All six scope fields must equal the owner's current scope. A startup captured for an
        // older session, catalog or definition revision is refused before any conductor or world
        // state is read.
        if (src.MountId != this.Scope.MountId || src.LayoutId != this.Scope.LayoutId || src.ExpectedRuntimeId != this.Scope.RuntimeId || src.ExpectedSessionId != this.SessionId || src.ExpectedCatalogRevision != this.Scope.CatalogRevision || src.ExpectedDefinitionRevision != this.Scope.DefinitionRevision) return "physical_startup_changed";
        var pre = this.physicalConductors.GroundAdmission(command, actor);
        if (pre != null) return pre;
        if (!this.physicalJobs.TryGetValue(command.JobId, out var engineer)) return "simulation_operations_job_unknown";
        // The new ground job id must not already be used as an engineer, hostler or yardmaster job
        // id.
        if ((command.Action == "enable-ground-work" && (this.physicalJobs.ContainsKey(command.GroundJobId!.Value) || this.physicalHostlers.ContainsKey(command.GroundJobId.Value) || this.physicalYardmasters.ContainsKey(command.GroundJobId.Value)))) return "simulation_ground_job_exists";
        // Single throws unless exactly one captured conductor row has this conductor job id.
        var conductor = this.physicalConductors.CaptureState().Single(row => row.ConductorJobId == command.ConductorJobId);
        // This world snapshot supplies the equipment for the order and the engineless cuts that
        // can be picked up.
        var mutable = this.world.Capture();
        OrganizationConductorJobState? next = null;
        // Set only by the encoded-capacity callback on the execute path. It lets the final
        // capacity check be skipped once that callback has passed.
        bool compositeCapacityChecked = false;
        if (command.Action is "protect-ground-order" or "execute-ground-order")
        {
            var context = request.Ground;
            // The engineer must still have an actor, and both assignment generations must equal
            // those the client saw. A reassignment in between turns the request stale.
            if (!engineer.Actor.HasValue || engineer.State.AssignmentGeneration != context.EngineerAssignmentGeneration || conductor.AssignmentGeneration != context.ConductorAssignmentGeneration) return "simulation_ground_assignment_changed";
            if (!this.controls.TryGetValue(engineer.State.Plan.TrainId, out var claim)) return "native_physical_control_claim_required";
            if (context.ExpectedControlRevision != this.FreightAdmissionRevision(engineer.State.Plan.TrainId)) return "native_physical_freight_control_changed";
            var workReason = this.ValidateWorkReport(claim, context.Position, engineer.State.Plan.TrainId);
            if (workReason != null) return workReason;
            // Orders must be worked in sequence. Only the conductor's next incomplete order can be
            // protected or executed.
            var expected = this.physicalConductors.NextIncompleteOrder(conductor.ConductorJobId);
            if (expected == null || expected.OrderId != command.GroundOrderId) return "simulation_ground_order_required";
            var execution = command.GroundExecution!;
            var equipment = NativePhysicalOperatingEquipment.Capture(this.input.Definition, mutable, conductor.TrainId);
            if (equipment.Reason is { } equipmentReason) return equipmentReason;
            var cars = equipment.Equipment;
            var cuts = mutable.Engineless;
            SimulationFreightRequest receipt;
            if (expected.Action == "pickup-cars")
            {
                // The pickup cut must be an engineless cut with the order's cut id, and it cannot
                // be the conductor's own train. SingleOrDefault throws if two cuts share that id.
                var cut = cuts.SingleOrDefault(row => row.TrainId == expected.CutId && row.TrainId != conductor.TrainId);
                if (cut == null) return "simulation_freight_cut_unknown";
                var inventory = this.input.Definition.Roster.Inventory.ToDictionary(row => row.Id);
                if (cut.CarIds.Any(id => !inventory.ContainsKey(id))) return "simulation_ground_equipment_changed";
                // Picked-up cars are appended after the train's own equipment, and their index
                // restarts at 0 within the cut. For example, a three-car cut adds cars with
                // indices 0, 1 and 2.
                cars = cars.AddRange(cut.CarIds.Select((id, index) => { var car = inventory[id]; return new SimulationConductorEquipment(id, car.Name, car.RoadName, car.RoadNumber, car.RollingStockType, car.IsLocomotive, index); }));
            }
            // The limit counts the train's cars plus any cars being picked up.
            if (cars.Length > 1024) return "simulation_operations_capacity";
            // For a setout the receipt carries the order's car count. For a pickup it leaves the
            // count null and lists the car ids instead.
            receipt = new(execution.ExpectedFreightRevision, execution.ExpectedFormationRevision, expected.CutId, expected.Action == "setout-cars" ? expected.CarIds.Length : null, execution.CutLengthMm, true)
            {
                PickupCarIds = expected.Action == "pickup-cars" ? expected.CarIds : null
            };
            var executing = command.Action == "execute-ground-order";
            // The validator callback runs inside the world's freight change, so admission and
            // control are checked again at the moment of change. The ground job id, the order id
            // and the encoded-capacity callback are passed only when executing; otherwise the
            // change is flagged as protect-only.
            this.world.ChangeFreight(this.SessionId, conductor.TrainId, expected.Action, receipt, context.Position, actor, this.OwnerNow(), this.PointPositions(), this.PhysicalRouteBlocks(conductor.TrainId), (move, resulting, cuts) =>
            {
                // The resulting move must belong to this session, train and operator.
                if (move.SessionId != this.SessionId || move.TrainId != conductor.TrainId || move.OperatorId != actor) return "simulation_ground_receipt_changed";
                var currentPre = this.physicalConductors.GroundAdmission(command, actor);
                if (currentPre != null) return currentPre;
                var currentControl = this.controlAuthorization?.Invoke();
                if (currentControl != null) return currentControl;
                OrganizationConductorJobState? replacement = null;
                if (executing)
                {
                    // Executing first previews completion of the order. The replacement conductor
                    // state it yields feeds the ground preview below.
                    var reason = this.physicalConductors.PreviewExecute(conductor.ConductorJobId, actor, execution, move, resulting, cuts, out replacement, command.GroundJobId);
                    if (reason != null) return reason;
                }
                var previewReason = this.physicalConductors.PreviewGround(command, actor, cars, executing ? move : null, replacement, out next);
                if (previewReason != null) return previewReason;
                // A protect-only change checks capacity here without an encoded size. An execution
                // defers the check to the encoded callback.
                return !executing && !this.GroundCapacity(next, null) ? "simulation_operations_capacity" : null;
            }, conductor.ConductorJobId, !executing, !executing ? null : command.GroundJobId, !executing ? null : expected.OrderId, executing ? encoded =>
            {
                // next is set by PreviewGround's out parameter inside the validator. If it is
                // still null, this counts as a capacity refusal.
                compositeCapacityChecked = next != null && this.GroundCapacity(next, encoded);
                return compositeCapacityChecked ? null : "simulation_operations_capacity";
            } : null);
            if (executing)
            {
                // Only a completed execution consumes the work report against the control claim.
                this.ApplyWorkReport(claim, context.Position);
                this.RevokeFreightCoupling(conductor.TrainId);
            }
        }
        else
        {
            // For accept-ground-order, the move is the freight move whose sequence equals the
            // order's completed move sequence. First throws if the order id is not in the ground
            // work. Other actions preview with no move.
            var move = command.Action == "accept-ground-order" ? mutable.FreightState.Moves.FirstOrDefault(row => row.Sequence == conductor.GroundWork!.Orders.First(order => order.OrderId == command.GroundOrderId).CompletedMoveSequence) : null;
            var same = this.physicalConductors.PreviewGround(command, actor, ImmutableArray<SimulationConductorEquipment>.Empty, move, null, out next);
            if (same != null) return same;
        }
        // Every successful preview sets next, so reaching here with null is treated as corrupt
        // data rather than a refusal.
        if (next == null) throw new InvalidDataException("simulation_ground_order_required");
        if (!compositeCapacityChecked && !this.GroundCapacity(next, null)) return "simulation_operations_capacity";
        this.physicalConductors.CommitGround(command, actor, next);
        // Claiming or accepting ground work by a person ends any NPC coordinator on that ground
        // job.
        if (command.Action is "claim-ground-work" or "accept-ground-order") this.RevokeGroundCoordinator(command.GroundJobId!.Value, actor);
        this.RevokeFreightCoupling(conductor.TrainId);
        return null;
    }
    private string? GroundCrewSourceReason()
    {
        // A reason reported by the NPC crew source takes precedence. Otherwise the source needs a
        // catalog, provenance, a state hash and an open session, and its organization, mount,
        // layout and definition revision must match this owner. A missing crew source falls
        // through to the unavailable code.
        var reason = this.input.NpcCrew?.Reason ?? (this.input.NpcCrew?.Catalog != null && this.input.NpcCrew.Provenance != null && this.input.NpcCrew.Scope.StateSha256 != null && this.input.NpcCrew.Provenance.CompletedSessionId is null && this.input.NpcCrew.Scope.OrganizationId == this.Scope.OrganizationId && this.input.NpcCrew.Scope.MountId == this.Scope.MountId && this.input.NpcCrew.Scope.LayoutId == this.Scope.LayoutId && this.input.NpcCrew.Scope.DefinitionRevision == this.Scope.DefinitionRevision ? null : "organization_npc_crew_source_unavailable");
        return reason == null ? null : reason;
    }
    /// <summary>
    /// Only conductors that currently have ground work produce a staffing row.
    /// </summary>
    private ImmutableArray<PhysicalGroundStaffing> CaptureGroundStaffing() => this.physicalConductors.CaptureState().Where(row => row.GroundWork != null).Select(this.GroundStaffing).ToImmutableArray();
    /// <summary>
    /// A coordinator is current only while the owner is operating and its lease still matches every
    /// value captured when it was assigned.
    /// </summary>
    private bool GroundCoordinatorCurrent(OrganizationConductorJobState conductor, PhysicalGroundCoordinator assignment)
    {
        var currentOperating = this.operatingStatus == "active" && this.controlActive && !this.controlEnding && !this.released;
        // The lease is compared field by field against runtime, operating session, persona,
        // generation, control generation, crew-source hash, ground-order hash and conductor
        // generation. The conductor must also still be assigned to its last assigned operator.
        if (!currentOperating || this.GroundCrewSourceReason() != null || this.controlAuthorization?.Invoke() != null || !this.groundCoordinatorLeases.TryGetValue(assignment.GroundJobId, out var lease) || lease.RuntimeId != this.Scope.RuntimeId || lease.SessionId != this.operatingSessionId || lease.PersonaId != assignment.PersonaId || lease.Generation != assignment.Generation || lease.ControlGeneration != this.controlGeneration || lease.SourceSha256 != this.input.NpcCrew.Scope.StateSha256 || lease.OrdersSha256 != conductor.GroundWork?.SourceOrdersSha256 || lease.ConductorGeneration != conductor.AssignmentGeneration || this.physicalConductors.Capture().All(row => row.ConductorJobId != conductor.ConductorJobId || row.AssignedOperatorId != conductor.LastAssignedOperatorId)) return false;
        // An active human duty-ledger row for that operator must also match the ground role,
        // train, conductor generation and operating session.
        return this.physicalDutyLedger.Any(row => row.JobId == conductor.ConductorJobId && row.PrincipalId == conductor.LastAssignedOperatorId && row.Status == "active" && row.PrincipalKind == nameof(NativeCrewDutyPrincipalKind.Human) && row.Role == conductor.GroundWork!.Role && row.TrainId == conductor.TrainId && row.AssignmentGeneration == conductor.AssignmentGeneration && row.SessionId == this.operatingSessionId);
    }
    private string? PhysicalGroundCoordinatorCommand(SimulationOperationsCommand command, Guid actor)
    {
        // The conductor, engineer and ground job ids must all match one conductor row.
        var conductor = this.physicalConductors.CaptureState().FirstOrDefault(row => row.ConductorJobId == command.ConductorJobId && row.EngineerJobId == command.JobId && row.GroundWork?.GroundJobId == command.GroundJobId);
        if (conductor?.GroundWork is not { } work) return "simulation_ground_job_unknown";
        var old = this.groundCoordinators.GetValueOrDefault(work.GroundJobId);
        // The client sends the generation it saw, which is 0 when no coordinator exists. For
        // example, the first assignment sends 0 and creates generation 1.
        if (command.GroundAssignmentGeneration != (old?.Generation ?? 0)) return "simulation_ground_assignment_changed";
        if (command.Action == "release-ground-coordinator")
        {
            // Release is handled before the caller is checked as the conductor's assigned
            // operator.
            if (old == null) return "physical_ground_coordinator_assignment_required";
            this.RevokeGroundCoordinator(work.GroundJobId, actor);
            return null;
        }
        if (!this.physicalConductors.Capture().Any(row => row.ConductorJobId == conductor.ConductorJobId && row.AssignedOperatorId == actor)) return "simulation_conductor_assignment_required";
        if (command.Action == "assign-ground-coordinator")
        {
            // A coordinator whose lease is no longer current can be replaced by a new assignment.
            if (old != null && this.GroundCoordinatorCurrent(conductor, old)) return "physical_ground_coordinator_already_assigned";
            var cast = this.GroundCrewSourceReason();
            if (cast != null) return cast;
            var reason = this.input.NpcCrew!.Catalog!.SelectNewCall(command.NpcPersonaId!.Value, command.NpcEra, out var persona, out var template);
            if (reason != null) return reason;
            if (persona.Role != work.Role) return "physical_ground_coordinator_role_required";
            // The limits keep generation arithmetic from overflowing. Keeping events at 254 or
            // fewer leaves room for the assignment event and a later release event.
            if ((old?.Generation ?? 0L) >= long.MaxValue - 1L || (old?.Events.Length ?? 0) >= 254) return "simulation_operations_capacity";
            if (this.PhysicalConductorContext(conductor.EngineerJobId) is not { } context) return "simulation_conductor_source_changed";
            // Rules are evaluated as an NPC action. Stopped status comes from this train's control
            // claim, and it is false when no claim exists.
            var role = this.PhysicalGroundRules.Refusal(new NativeGroundWorkFacts(work.GroundJobId, conductor.TrainId, work.Role, command.Action, null, this.controls.TryGetValue(conductor.TrainId, out var claim) && PhysicalTrainStopped(claim), context.EngineerAssigned, true, conductor.HoldText != null, conductor.BriefingReviewed, context.CurrentBlockId, persona.Id, "Npc"), this.PhysicalOperatingTime(this.OwnerNow()));
            if (role != null) return role;
            // For example, an old generation of 3 becomes 4, and both the coordinator and its
            // lease record 4.
            var generation = (old?.Generation ?? 0L) + 1L;
            var candidate = new PhysicalGroundCoordinator(work.GroundJobId, persona.Id, template.TemplateId, persona.Name, persona.Era, generation, false, null, old?.Events ?? ImmutableArray<PhysicalGroundCoordinatorEvent>.Empty);
            candidate = this.CoordinatorEvent(candidate, command.Action, actor, null);
            if (!this.GroundCoordinatorCapacity(candidate)) return "simulation_operations_capacity";
            this.groundCoordinators[work.GroundJobId] = candidate;
            // The lease snapshots every value that GroundCoordinatorCurrent later compares.
            this.groundCoordinatorLeases[work.GroundJobId] = new(this.Scope.RuntimeId, this.operatingSessionId!.Value, persona.Id, work.GroundJobId, generation, this.input.NpcCrew.Scope.StateSha256!, work.SourceOrdersSha256, conductor.AssignmentGeneration, this.controlGeneration);
            return null;
        }
        if (old == null || !this.GroundCoordinatorCurrent(conductor, old)) return "physical_ground_coordinator_assignment_required";
        if (old.Events.Length >= 255) return "simulation_operations_capacity";
        // The coordinator always works the first order that is not yet accepted.
        var order = work.Orders.FirstOrDefault(row => row.Stage != "accepted");
        if (order == null) return "simulation_ground_order_required";
        if (this.PhysicalConductorContext(conductor.EngineerJobId) is not { } confirmationContext) return "simulation_conductor_source_changed";
        {
            var refusal = this.PhysicalGroundRules.Refusal(new NativeGroundWorkFacts(work.GroundJobId, conductor.TrainId, work.Role, command.Action, order.OrderId, confirmationContext.Stopped, confirmationContext.EngineerAssigned, true, conductor.HoldText != null, conductor.BriefingReviewed, confirmationContext.CurrentBlockId, old.PersonaId, "Npc"), this.PhysicalOperatingTime(this.OwnerNow()));
            if (refusal != null) return refusal;
        }
        // Currency is checked again after the rules have been evaluated, before the pending order
        // is stored.
        if (!this.GroundCoordinatorCurrent(conductor, old)) return "simulation_ground_assignment_changed";
        var next = this.CoordinatorEvent(old with { PendingOrderId = order.OrderId }, command.Action, actor, order.OrderId);
        if (!this.GroundCoordinatorCapacity(next)) return "simulation_operations_capacity";
        this.groundCoordinators[work.GroundJobId] = next;
        return null;
    }
    /// <summary>
    /// Builds the operations state as it would be after storing next. That state replaces any row
    /// for the same ground job, uses a schema version of at least 14 and the next revision, then
    /// asks the world whether it fits.
    /// </summary>
    private bool GroundCoordinatorCapacity(PhysicalGroundCoordinator next)
    {
        var baseState = this.PhysicalOperationsState();
        var candidate = baseState with
        {
            SchemaVersion = Math.Max(14, baseState.SchemaVersion),
            Revision = this.operatingRevision + 1,
            GroundCoordinators = [.. this.groundCoordinators.Values.Where(row => row.GroundJobId != next.GroundJobId), next]
        };
        return this.world.PhysicalOperationsWouldFit(candidate, this.LivePassengerConductorsForRecord(), this.ConsumedLegacyHostlerStates());
    }
    /// <summary>
    /// Event sequence numbers are 1-based, equal to the previous count plus one, and stamped with
    /// the world's last completed tick.
    /// </summary>
    private PhysicalGroundCoordinator CoordinatorEvent(PhysicalGroundCoordinator state, string action, Guid actor, Guid? order) => state with
    {
        Events = state.Events.Add(new(state.Events.Length + 1, this.operatingSessionId!.Value, this.world.Capture().LastCompletedTick, action, state.PersonaId, actor, state.Generation, order))
    };
    private void RevokeGroundCoordinator(Guid jobId, Guid actor)
    {
        // The lease is removed even when no coordinator row exists for the job.
        this.groundCoordinatorLeases.Remove(jobId);
        if (!this.groundCoordinators.TryGetValue(jobId, out var current)) return;
        var row = this.physicalConductors.CaptureState().FirstOrDefault(item => item.GroundWork?.GroundJobId == jobId);
        // The NPC's duty ends only if a conductor row still carries this ground job.
        if (row?.GroundWork is { } work) this.EndPhysicalDuty(new PhysicalDutyCommand("end", current.PersonaId, NativeCrewDutyPrincipalKind.Npc, work.Role, jobId, row.TrainId, current.Generation, current.Era));
        // A release event is appended unless the last event is already a release or the log holds
        // 256 events.
        if (current.Events[^1].Action != "release-ground-coordinator" && current.Events.Length < 256) current = this.CoordinatorEvent(current, "release-ground-coordinator", actor, null);
        // The row is kept and marked as needing reassignment, so its generation and event history
        // carry into the next assignment.
        this.groundCoordinators[jobId] = current with { AssignmentRequired = true, PendingOrderId = null };
    }
    /// <summary>
    /// Registers a new hosted cab source under the owner's gate and returns a handle, or a refusal
    /// code.
    /// </summary>
    public HostedCabSourceOpenResult OpenHostedCabSource(
        Guid connectionId,
        Guid connectionEpoch,
        Guid inputEpoch,
        SourceTenureProof connectionProof,
        SourceTenureProof inputProof)
    {
        lock (this.gate)
        {
            var reason = this.HostedOwnerGateRefusal();
            if (reason != null)
            {
                return HostedCabSourceOpenResult.Refuse(reason);
            }

            if (!this.hostedAdmissionOpen)
            {
                return HostedCabSourceOpenResult.Refuse("hosted_cab_admission_closed");
            }

            if (connectionId == Guid.Empty || connectionEpoch == Guid.Empty || inputEpoch == Guid.Empty)
            {
                return HostedCabSourceOpenResult.Refuse("hosted_cab_source_identity_invalid");
            }

            if (connectionProof is null || !connectionProof.IsValid || inputProof is null || !inputProof.IsValid)
            {
                return HostedCabSourceOpenResult.Refuse("hosted_cab_source_proof_invalid");
            }

            // A source is identified by its connection, connection epoch and input epoch together.
            // The same triple cannot be opened twice while it remains registered.
            var key = (connectionId, connectionEpoch, inputEpoch);
            if (this.hostedSourceByIdentity.ContainsKey(key))
            {
                return HostedCabSourceOpenResult.Refuse("hosted_cab_source_duplicate");
            }

            // At most 64 hosted sources can be open at once.
            if (this.hostedSources.Count >= 64)
            {
                return HostedCabSourceOpenResult.Refuse("hosted_cab_source_capacity");
            }

            // Each handle gets a fresh identity and is bound to this runtime and session.
            var handle = new HostedCabSourceHandle(
                Guid.NewGuid(),
                this.Scope.RuntimeId,
                this.SessionId,
                connectionId,
                connectionEpoch,
                inputEpoch,
                connectionProof,
                inputProof);
            this.hostedSources[handle.Identity] = new HostedSourceRow(handle);
            // Both maps are written together, so a handle can be found by its identity or by its
            // source triple.
            this.hostedSourceByIdentity[key] = handle.Identity;
            return new HostedCabSourceOpenResult(true, handle, null);
        }
    }
}
