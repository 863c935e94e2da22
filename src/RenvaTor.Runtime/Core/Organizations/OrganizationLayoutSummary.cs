namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// One layout as the organization file snapshot lists it: its id, name and definition revision,
/// its operating style (null when the definition names none) and whether it runs only simulated.
/// </summary>
internal sealed record OrganizationLayoutSummary(
    Guid LayoutId,
    string Name,
    long DefinitionRevision)
{
    internal string? OperatingStyle { get; init; }

    internal bool SimulationOnly { get; init; }
}
