/*
 * Checks hostler job data inside a physical operations snapshot by reshaping it into a simulation
 * session and reusing the shared simulation hostler checks, then adding physical-only rules.
 * SessionProjection is the bridge: IsValid and MatchesAcknowledgement both call it before passing
 * the data to SimulationHostlerValidation, and Retains compares two operations snapshots to
 * confirm that no earlier job was lost or rewritten.
 */
namespace RenvaTor.Presentation.Accounts;

using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

public static class PhysicalHostlerValidation
{
    /// <summary>
    /// A missing operating session id becomes Guid.Empty, the mode is fixed to "physical", both
    /// list arguments are empty, and a null profile falls back to "Arcade".
    /// </summary>
    public static SimulationSessionSnapshot SessionProjection(PhysicalOperationsSnapshot value) =>
        new(value.OperatingSessionId ?? Guid.Empty, value.Control.OrganizationId, value.Control.MountId, value.Control.LayoutId, value.Control.DefinitionRevision, "physical", value.Status, value.Revision, value.CompletedTick, [], [], value.SavedRevision)
        {
            Profile = value.Profile ?? "Arcade",
            Operations = value.Operations,
        };

    public static bool IsValid(PhysicalOperationsSnapshot value)
    {
        var operations = value.Operations;
        // A snapshot without operations has nothing to check, but a default (uninitialised) job
        // array is rejected while an initialised empty one passes.
        if (operations is null) return true;
        if (operations.HostlerJobs.IsDefault) return false;
        if (operations.HostlerJobs.IsEmpty) return true;
        if (operations.HostlerJobs.Any(job => job is null)) return false;
        if (!SimulationHostlerValidation.IsValid(operations, SessionProjection(value))) return false;
        foreach (var job in operations.HostlerJobs)
        {
            // Jobs in staging, ready or handed-off must carry evidence on every service row.
            if (job.Stage is "staging" or "ready" or "handed-off" && job.Services.Any(row => row.Evidence is null)) return false;
            // A handed-off job is finished with: it may have no assigned operator, may not require
            // assignment and may offer no actions.
            if (job.Stage == "handed-off" && (job.AssignedOperatorId is not null || job.AssignmentRequired || !job.AllowedActions.IsEmpty)) return false;
            // Outside an active session, no job may hold an operator or offer actions.
            if (value.Status != "active" && (job.AssignedOperatorId is not null || !job.AllowedActions.IsEmpty)) return false;
        }
        return true;
    }

    public static bool MatchesAcknowledgement(PhysicalOperationsSnapshot state, SimulationOperationsCommand command, Guid? operatorId, SimulationHostlerJobObservation? previous = null)
    {
        var job = state.Operations?.HostlerJobs is { IsDefaultOrEmpty: false } rows
            ? rows.FirstOrDefault(row => row is not null && row.HostlerJobId == command.JobId)
            : null;
        // Without the command's job or any recorded event there is nothing to acknowledge; when no
        // operator is given, the job's last event supplies the operator id.
        if (job?.Events is not { IsDefaultOrEmpty: false } events) return false;
        var source = operatorId ?? events[^1].OperatorId;
        // A hostler handoff also needs the previous observation, when one is given, to show the
        // job ready and at the ready track.
        return SimulationHostlerValidation.MatchesAcknowledgement(
            SessionProjection(state),
            command,
            source,
            previous) &&
            (command.Action != "handoff-hostler" ||
                previous is null ||
                previous is { Stage: "ready", AtReadyTrack: true });
    }

    public static bool Retains(SimulationOperationsSnapshot before, SimulationOperationsSnapshot after)
    {
        // Passes only if every earlier job appears again with the same id, train, plan and
        // equipment, and its old events still form the start of the new event list.
        if (before.HostlerJobs.IsDefaultOrEmpty) return true;
        if (after.HostlerJobs.IsDefault) return false;
        return before.HostlerJobs.All(old =>
            old is not null &&
            after.HostlerJobs.Any(row => row is not null &&
                row.HostlerJobId == old.HostlerJobId &&
                row.TrainId == old.TrainId &&
                SimulationHostlerValidation.SamePlan(old.Plan, row.Plan) &&
                old.Equipment.SequenceEqual(row.Equipment) &&
                row.Events.Length >= old.Events.Length &&
                row.Events.Take(old.Events.Length).SequenceEqual(old.Events)));
    }
}
