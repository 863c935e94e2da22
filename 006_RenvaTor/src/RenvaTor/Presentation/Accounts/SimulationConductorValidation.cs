using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static partial class SimulationConductorValidation
{
    public static bool IsAction(string action) => action is "create-conductor" or "cancel-conductor" or "claim-conductor"
        or "ready-conductor" or "review-conductor-briefing" or "confirm-conductor-consist"
        or "hold-conductor" or "release-conductor" or "complete-conductor";

    public static bool MatchesAcknowledgement(
        SimulationSessionSnapshot state,
        SimulationOperationsCommand command,
        Guid? operatorId,
        SimulationConductorJobObservation? previous = null)
    {
        // Rejects unless the saved state is newer than the revision the command expected, both in
        // memory and as saved, and the job row matches both the conductor job id and the engineer
        // job id.
        if (operatorId is null || operatorId == Guid.Empty || state.SessionId != command.SessionId || state.Profile != "OperatingSession" ||
            state.Operations is not { } operations || operations.Revision <= command.ExpectedRevision ||
            operations.SavedRevision <= command.ExpectedRevision ||
            !IsValid(operations, state) ||
            operations.ConductorJobs.FirstOrDefault(row => row.ConductorJobId == command.ConductorJobId &&
                row.EngineerJobId == command.JobId) is not { } job)
        {
            return false;
        }

        // A supplied earlier observation must still agree on its retained fields, so an
        // acknowledgement can't be matched against a different job.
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
        if (expectedKind is null)
        {
            return false;
        }

        // Exactly one event must have been appended since the earlier observation, with all
        // earlier events unchanged; a default events array in the observation fails rather than
        // counting as zero.
        if (previous is not null && (previous.ConductorJobId != job.ConductorJobId ||
            previous.EngineerJobId != job.EngineerJobId ||
            previous.TrainId != job.TrainId || previous.ConsistSha256 != job.ConsistSha256 ||
            previous.Events.IsDefault || job.Events.Length != previous.Events.Length + 1 ||
            !SimulationMixedConductorValidation.SameEvents(job.Events.Take(previous.Events.Length), previous.Events)))
        {
            return false;
        }

        // The appended event must carry this operator, session, text and the job's current
        // assignment generation.
        var entry = job.Events[^1];
        return entry.SessionId == command.SessionId && entry.OperatorId == operatorId &&
            entry.Kind == expectedKind && entry.Text == command.Text &&
            entry.AssignmentGeneration == job.AssignmentGeneration;
    }

    private static bool CatalogText(string value) => value is { Length: <= 1024 } && !value.Any(char.IsControl);
}
