/*
 * Immutable record holding a movement source's kind, its catalog revision and two digests.
 */
namespace RenvaTor.Runtime.Core;
internal sealed record NativeTrainMovementSourceProvenance(
    string Kind, long CatalogRevision, string SelectedCatalogDigest, string ImportedDigest);
