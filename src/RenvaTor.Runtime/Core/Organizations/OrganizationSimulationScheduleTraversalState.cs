namespace RenvaTor.Runtime.Core.Organizations;
/// <summary>Scheduler-owned presentation geometry for one in-progress leg.</summary>
internal sealed record OrganizationSimulationScheduleTraversalState(
    NativeSimulationScheduleTraversalState Movement,int FirstRetainedLegIndex);
