/*
 * Four checkpoints numbered 0 to 3 alphabetically, so AfterCommit is the default value.
 */
namespace RenvaTor.Runtime.Core;

public enum SavedStatePersistenceCheckpoint
{
    AfterCommit,
    BeforeCommit,
    LineageInserted,
    PriorCanonicalRowsDeleted,
}
