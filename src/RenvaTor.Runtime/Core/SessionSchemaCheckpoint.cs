/*
 * Two schema checkpoints; AfterCommit comes first, so it is zero and the default.
 */
namespace RenvaTor.Runtime.Core;

public enum SessionSchemaCheckpoint
{
    AfterCommit,
    BeforeCommit,
}
