/*
 * Validates the conductor-job rows of an operations snapshot and decides whether a session
 * snapshot acknowledges a conductor command. MatchesAcknowledgement first requires a newer, saved
 * snapshot for the same operating session that passes IsValid. It then finds the row by both
 * conductor and engineer job id and maps the command action to an event kind. When a previously
 * observed row is supplied, the row must keep its identity and gain exactly one event after the
 * unchanged earlier ones. The newest event must then carry the command's session, operator, kind
 * and text, and the row's current assignment generation.
 */
using System.Collections.Generic;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static partial class SimulationConductorValidation
{
    /// <summary>
    /// Accepts exactly the nine action names that the switch in MatchesAcknowledgement maps to
    /// event kinds, so the two lists have to change together.
    /// </summary>
    public static bool IsAction(string action) => action is "create-conductor" or "cancel-conductor" or "claim-conductor"
        or "ready-conductor" or "review-conductor-briefing" or "confirm-conductor-consist"
        or "hold-conductor" or "release-conductor" or "complete-conductor";

    public static bool MatchesAcknowledgement(
        SimulationSessionSnapshot state,
        SimulationOperationsCommand command,
        Guid? operatorId,
        SimulationConductorJobObservation? previous = null)
    {
        // Both Revision and SavedRevision must exceed ExpectedRevision: with an expected revision
        // of 7, a snapshot at Revision 8 but SavedRevision 7 is rejected. The row must match the
        // command on conductor job id and engineer job id together.
        if (operatorId is null || operatorId == Guid.Empty || state.SessionId != command.SessionId || state.Profile != "OperatingSession" ||
            state.Operations is not { } operations || operations.Revision <= command.ExpectedRevision ||
            operations.SavedRevision <= command.ExpectedRevision ||
            !IsValid(operations, state) ||
            operations.ConductorJobs.FirstOrDefault(row => row.ConductorJobId == command.ConductorJobId &&
                row.EngineerJobId == command.JobId) is not { } job)
        {
            return false;
        }

        // A supplied prior observation must also pass SimulationGroundValidation.SameRetained
        // against the current row before the event history is compared.
        if (previous is not null && !SimulationGroundValidation.SameRetained(previous, job))
        {
            return false;
        }

        var expectedKind = command.Action switch
        {
            "create-conductor" => "created",
            "cancel-conductor" => "cancelled",
            "claim-conductor" => "claimed",
            "ready-conductor" => "ready",
            "review-conductor-briefing" => "briefing-reviewed",
            "confirm-conductor-consist" => "consist-confirmed",
            "hold-conductor" => "held",
            "release-conductor" => "released",
            "complete-conductor" => "completed",
            _ => null
        };
        // An unmapped action yields false rather than throwing.
        if (expectedKind is null)
        {
            return false;
        }

        // Identity fields and the consist hash must be unchanged, and the history must grow by
        // exactly one: a previous row with 3 events needs a current row with 4 whose first 3 match
        // under SameEvents. A default previous Events array is rejected before its Length is read.
        if (previous is not null && (previous.ConductorJobId != job.ConductorJobId ||
            previous.EngineerJobId != job.EngineerJobId ||
            previous.TrainId != job.TrainId || previous.ConsistSha256 != job.ConsistSha256 ||
            previous.Events.IsDefault || job.Events.Length != previous.Events.Length + 1 ||
            !SimulationMixedConductorValidation.SameEvents(job.Events.Take(previous.Events.Length), previous.Events)))
        {
            return false;
        }

        // Guards Events[^1] below, because without a prior observation nothing has yet required a
        // non-empty history.
        if (job.Events.IsDefaultOrEmpty)
        {
            return false;
        }

        // The newest event is the acknowledgement; requiring the row's current generation means an
        // event recorded under an earlier assignment does not count.
        var entry = job.Events[^1];
        return entry.SessionId == command.SessionId && entry.OperatorId == operatorId &&
            entry.Kind == expectedKind && entry.Text == command.Text &&
            entry.AssignmentGeneration == job.AssignmentGeneration;
    }

    /// <summary>
    /// The conductor rows of an operations snapshot: a bounded list of rows with unique ids, each
    /// tied to an engineer job of the same train, with a consistent assignment, bounded distinct
    /// equipment and actions, and events numbered 1, 2, 3 in order whose ticks from this session do
    /// not pass its completed tick. Ground work on a row must also be valid for this session.
    /// </summary>
    public static bool IsValid(SimulationOperationsSnapshot operations, SimulationSessionSnapshot state)
    {
        // Default arrays are rejected here, before any enumeration or Length access on them.
        if (operations is null || state is null || operations.Jobs.IsDefault || operations.ConductorJobs.IsDefault ||
            operations.ConductorJobs.Length > SimulationOperationsProtocol.MaximumConductorJobs)
        {
            return false;
        }

        // Collects conductor job ids across the snapshot, so a duplicate makes Add return false
        // and fails the row.
        var ids = new HashSet<Guid>();
        foreach (var job in operations.ConductorJobs)
        {
            // The parent engineer job must carry the same TrainId. Generation stays within 0 to
            // long.MaxValue minus 1, and an assigned operator needs generation 1 or more: an
            // unassigned row may sit at 0, an assigned one may not. Events must be numbered index
            // plus 1 and never exceed the row's generation.
            if (job is null || job.ConductorJobId == Guid.Empty || job.ConductorJobId == job.EngineerJobId ||
                !ids.Add(job.ConductorJobId) ||
                operations.Jobs.FirstOrDefault(row => row?.JobId == job.EngineerJobId) is not { } parent ||
                parent.TrainId != job.TrainId || string.IsNullOrEmpty(job.Stage) ||
                job.AssignedOperatorId == Guid.Empty ||
                job.AssignmentGeneration < 0 || job.AssignmentGeneration == long.MaxValue ||
                job.AssignedOperatorId is not null && job.AssignmentGeneration == 0 ||
                job.Equipment.IsDefault || job.Equipment.Length > SimulationOperationsProtocol.MaximumConductorEquipment ||
                job.Equipment.Any(row => row is null || row.RollingStockId == Guid.Empty) ||
                job.Equipment.Select(row => row.RollingStockId).Distinct().Count() != job.Equipment.Length ||
                job.AllowedActions.IsDefault || job.AllowedActions.Any(string.IsNullOrEmpty) ||
                job.AllowedActions.Distinct().Count() != job.AllowedActions.Length ||
                job.HoldText is not null && !CatalogText(job.HoldText) ||
                job.Events.IsDefault || job.Events.Length > SimulationOperationsProtocol.MaximumConductorEvents ||
                job.Events.Select((entry, index) => (entry, index)).Any(pair =>
                    pair.entry is null || pair.entry.Sequence != pair.index + 1 ||
                    pair.entry.SessionId == Guid.Empty || pair.entry.OperatorId == Guid.Empty ||
                    pair.entry.Tick < 0 || pair.entry.SessionId == state.SessionId && pair.entry.Tick > state.CompletedTick ||
                    pair.entry.AssignmentGeneration < 0 || pair.entry.AssignmentGeneration > job.AssignmentGeneration ||
                    string.IsNullOrEmpty(pair.entry.Kind) || pair.entry.Text is not null && !CatalogText(pair.entry.Text)) ||
                !SimulationGroundValidation.IsValid(job, state))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Allows at most 1024 characters and no control characters, so text containing a newline or
    /// tab fails.
    /// </summary>
    private static bool CatalogText(string value) => value is { Length: <= 1024 } && !value.Any(char.IsControl);
}
