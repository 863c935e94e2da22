using System;
using RenvaTor.Runtime.Contracts;


namespace RenvaTor.Presentation.Accounts;
/// <summary>
/// Identifies one signed-in native simulation context without permission to mutate live Runtime state.
/// </summary>
/// <param name="Revision">Monotonic context revision.</param>
/// <param name="RuntimeInstanceId">Runtime restart identity.</param>
/// <param name="Account">Immutable account snapshot.</param>
/// <param name="OrganizationId">Selected organization.</param>
/// <param name="MountId">Selected simulation mount; Guid.Empty means no selected local simulation.</param>
/// <param name="LayoutId">Selected managed/native layout definition id.</param>
/// <param name="DefinitionRevision">Edited-layout revision; zero means immutable published/default definition.</param>
/// <param name="LayoutName">Display name.</param>
public sealed record NativeSimulationContext(long Revision, Guid RuntimeInstanceId, UserAccountSnapshot Account, Guid OrganizationId, Guid MountId, Guid LayoutId, long DefinitionRevision, string LayoutName)
{
    /// <summary>Typed selected operating style.</summary>
    public string OperatingStyle { get; init; }
}
