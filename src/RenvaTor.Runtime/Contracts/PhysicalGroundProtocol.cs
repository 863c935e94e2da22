/*
 * Names the three ground-coordinator action strings and checks that an operations command carries
 * exactly the fields its action allows. The check runs in three stages: basic ids and ranges, then
 * a field-by-field match, then persona rules for the action.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

public static class PhysicalGroundProtocol
{
    public const string AssignNpc = "assign-ground-coordinator";
    public const string ReleaseNpc = "release-ground-coordinator";
    public const string RequestManual = "request-ground-manual-work";
    public static bool IsCoordinatorAction(string action) => action is AssignNpc or ReleaseNpc or RequestManual;

    public static bool ValidCoordinatorCommand(SimulationOperationsCommand c)
    {
        // An empty id, a revision below 1 or equal to long.MaxValue, any shared id among job,
        // conductor and ground, or a missing generation outside 0 to long.MaxValue-1 fails.
        if (c.SessionId == Guid.Empty || c.ExpectedRevision < 1 || c.ExpectedRevision == long.MaxValue || c.JobId == Guid.Empty
            || c.ConductorJobId is not { } conductor || conductor == Guid.Empty || conductor == c.JobId
            || c.GroundJobId is not { } ground || ground == Guid.Empty || ground == conductor || ground == c.JobId
            || c.GroundAssignmentGeneration is not { } generation || generation is < 0 or long.MaxValue
            || !IsCoordinatorAction(c.Action))
            return false;
        // Rebuilds the command from only the allowed members and compares the two by record
        // equality, so any other populated member makes the copies differ.
        if (c != new SimulationOperationsCommand(c.SessionId, c.ExpectedRevision, c.Action, c.JobId, null, null, (string?)null, c.NpcPersonaId, c.NpcEra, null, conductor) { GroundJobId = ground, GroundAssignmentGeneration = c.GroundAssignmentGeneration })
            return false;
        // Assign needs a non-empty persona and a non-blank era of at most 32 characters with no
        // control characters. Release and manual requests must have neither.
        return c.Action != AssignNpc
            ? c.NpcPersonaId is null && c.NpcEra is null
            : c.NpcPersonaId is { } persona && persona != Guid.Empty && !string.IsNullOrWhiteSpace(c.NpcEra)
              && c.NpcEra.Length <= 32 && !c.NpcEra.Any(char.IsControl);
    }
}
public sealed record PhysicalGroundCoordinatorEvent(long Sequence, Guid SessionId, long Tick, string Action, Guid PersonaId, Guid RequestedByOperatorId, long Generation, Guid? OrderId);
public sealed record PhysicalGroundCoordinator(Guid GroundJobId, Guid PersonaId, Guid TemplateId, string Name,
    string Era, long Generation, bool AssignmentRequired, Guid? PendingOrderId, ImmutableArray<PhysicalGroundCoordinatorEvent> Events);
