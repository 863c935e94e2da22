namespace RenvaTor.Runtime.Core.Organizations;
internal sealed partial class NativePhysicalStartupOwner
{
    private string? StaffPhysicalDispatcher(RenvaTor.Runtime.Contracts.SimulationOperationsCommand command, Guid actor) => "stub";
}
