/*
 * The state of a run's successor: its stage, optional link, schedule and run ids, remaining delay
 * and reason.
 */
namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record OrganizationSimulationScheduleSuccessorState(
    string Stage,
    Guid? LinkId,
    Guid? ScheduleId,
    Guid? RunId,
    int RemainingDelayMs,
    string? Reason)
{
    /// <summary>
    /// The known Stage values; the record itself accepts any string.
    /// </summary>
    internal const string Pending = "pending";
    internal const string Waiting = "waiting";
    internal const string Started = "started";
    internal const string Ended = "ended";
}
