using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// One current working/runtime pair for a consist restore: the mount, layout and working generation
/// it was read at, the canonical saved checkpoint (its id, schema and decoded state, all absent when
/// nothing is saved), the restore plan built from it, and the artifact hashes of the mount.
/// </summary>
internal sealed record MountedConsistRestoreInputs(
    Guid MountId,
    Guid LayoutId,
    long WorkingGeneration,
    Guid? CheckpointId,
    int? SchemaVersion,
    SavedOperationalState? Checkpoint,
    SavedConsistRestorePlan Plan,
    ImmutableDictionary<string, string> ArtifactSha256);
