/*
 * Records a store generation number, an optional commit time and a replica flag.
 */
namespace RenvaTor.Runtime.Core.Mesh;

internal sealed record MeshStoreGeneration(
    long Generation,
    DateTimeOffset? CommittedAtUtc,
    bool IsReplica);
