/*
 * An imported saved-state snapshot with its definition revision and transport hash.
 */
namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record OrganizationImportedState(
    long DefinitionRevision,
    string TransportSha256,
    PackageSavedStateSnapshot Snapshot);
