/*
 * Five lifecycle checkpoints, numbered from zero in order, so BeforeRollback is the default.
 */
namespace RenvaTor.Runtime.Core;

public enum SessionLifecycleCheckpoint
{
    BeforeRollback,
    BeforeRollbackSave,
    BeforeRuntimeApply,
    BeforeRuntimeRollback,
    BeforeSave,
}
