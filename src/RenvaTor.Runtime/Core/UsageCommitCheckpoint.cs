/*
 * Two commit checkpoints; AfterCommit is zero, so it is the default.
 */
namespace RenvaTor.Runtime.Core;

public enum UsageCommitCheckpoint
{
    AfterCommit,
    BeforeCommit,
}
