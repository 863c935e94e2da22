namespace RenvaTor.Runtime.Core.Organizations;

// Moved here from OrganizationPackageModels.cs, so the stores that carry it do not need the package reader.
internal sealed record OrganizationRulebookScope(
    Guid OrganizationId,
    Guid MountId,
    Guid LayoutId,
    long CatalogRevision,
    long DefinitionRevision,
    long? ImportedDefinitionRevision,
    string TransportSha256,
    string SourceSha256);
