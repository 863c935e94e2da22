using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// The Staff desk, as the simulation's StaffDispatcher: returns a refusal code, or null when the
    /// desk was staffed or released. The caller holds the gate, has resolved and admitted the duty
    /// claim or end, and commits it, the revision and the save after this answers. Here the desk
    /// counts as staffed while its lease stands, which is what PhysicalDispatcherStaffing reports.
    /// </summary>
    private string? StaffPhysicalDispatcher(SimulationOperationsCommand command, Guid actor)
    {
        if (command.ScheduleId is not null || command.TrainId is not null ||
            command.Text is not null)
            return "simulation_operations_command_invalid";
        if (command.Action == "release-dispatcher")
        {
            if (command.NpcPersonaId is not null || command.NpcEra is not null)
                return "simulation_operations_command_invalid";
            // PreparePhysicalDispatcherTakeoverAsync has already withdrawn the lease, so a lease
            // still held, not a current one, is what marks the desk staffed here.
            if (physicalDispatcherLease is null ||
                physicalDispatcherAssignment?.AssignmentId != command.JobId)
                return "simulation_dispatcher_assignment_changed";
            // Control is taken back before the tenure ends; the assignment stays as history, and
            // with its lease gone the desk reads as unstaffed again.
            return TakeOverPhysicalDispatcher(actor);
        }
        if (command.NpcPersonaId is not { } personaId ||
            personaId == Guid.Empty || command.NpcEra is null)
            return "simulation_operations_command_invalid";
        // A lapsed lease (the duty expired) may be replaced; a current one refuses.
        if (physicalDispatcherLease?.IsCurrent == true) return "simulation_dispatcher_already_assigned";
        if (physicalDispatcherSourceReason is not null) return physicalDispatcherSourceReason;
        // Reusing the previous assignment id for a new staffing is refused, so each assignment
        // keeps a distinct id.
        if (physicalDispatcherAssignment?.AssignmentId == command.JobId)
            return "simulation_dispatcher_assignment_changed";
        if (physicalDispatcherAssignment?.Generation >= long.MaxValue - 1)
            return "simulation_dispatcher_capacity";
        // With no source reason, InitializePhysicalDispatcher found the crew catalog.
        var crew = input.NpcCrew!;
        var reason = crew.Catalog!.SelectNewCall(personaId, command.NpcEra, out var persona, out var template);
        if (reason is not null) return reason;
        if (persona!.Role != "Dispatcher") return "simulation_dispatcher_role_required";
        var generation = (physicalDispatcherAssignment?.Generation ?? 0) + 1;
        var next = new OrganizationDispatcherAssignmentState(command.JobId, personaId, template!.TemplateId,
            persona.Name, command.NpcEra, generation, crew.Scope.StateSha256!, actor);
        // Measured on the record as it would be written next, with the admitted duty claim in it.
        var state = PhysicalOperationsState();
        if (!world.PhysicalOperationsWouldFit(state with { Revision = operatingRevision + 1, Dispatcher = next },
                LivePassengerConductorsForRecord(), ConsumedLegacyHostlerStates()))
            return "simulation_operations_capacity";
        physicalDispatcherAssignment = next;
        // The lease is issued as the simulation's BindDispatcherControl issues it. Without a
        // usable rulebook it is issued all the same: physicalDispatcherRules then refuses its work
        // with the rulebook's reason.
        var issuer = physicalDispatcherIssuer!;
        var rules = input.Rulebooks;
        physicalDispatcherLease = new DispatcherAssignmentLease(issuer, next.AssignmentId, personaId, generation,
            next.Era, new ManualSwitchActor(personaId.ToString("D"), next.Name, true))
        {
            Binding = new DispatcherAssignmentBinding(issuer.OrganizationId, personaId, next.AssignmentId, generation,
                input.Definition.LayoutId, generation, input.Definition.OperatingTerritories?.SourceSha256!,
                rules?.Catalog?.SourceSha256!, [])
            {
                Scope = issuer.Scope,
                MountId = issuer.MountId,
                DefinitionRevision = issuer.DefinitionRevision,
                RulesRevision = rules?.Scope.CatalogRevision ?? 0,
            },
        };
        return null;
    }
}
