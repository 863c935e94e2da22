/*
 * Holds the identity and revision numbers of one runtime source binding, and compares two bindings
 * field by field to decide whether they describe the same source.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record RuntimeSourceBinding(
    Guid OwnerEpoch,
    Guid MountId,
    Guid OrganizationId,
    Guid LayoutId,
    long CatalogRevision,
    long DefinitionRevision,
    long RulebookCatalogRevision,
    long? ImportedDefinitionRevision,
    string SourceSha256,
    string Kind,
    string TransportSha256)
{
    /// <summary>
    /// True only when other is non-null and all eleven positional values match. Two null
    /// ImportedDefinitionRevision values count as equal, but null and a number do not. The strings
    /// compare with ordinal, case-sensitive ==.
    /// </summary>
    internal bool SameSource(RuntimeSourceBinding? other) =>
        other is not null &&
        OwnerEpoch == other.OwnerEpoch &&
        MountId == other.MountId &&
        OrganizationId == other.OrganizationId &&
        LayoutId == other.LayoutId &&
        CatalogRevision == other.CatalogRevision &&
        DefinitionRevision == other.DefinitionRevision &&
        RulebookCatalogRevision == other.RulebookCatalogRevision &&
        ImportedDefinitionRevision == other.ImportedDefinitionRevision &&
        SourceSha256 == other.SourceSha256 &&
        Kind == other.Kind &&
        TransportSha256 == other.TransportSha256;
}
