namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// One layout as the organization file snapshot lists it: its id, name and definition revision.
/// </summary>
internal sealed record OrganizationLayoutSummary(
    Guid LayoutId,
    string Name,
    long DefinitionRevision);
