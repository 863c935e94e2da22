/*
 * Names seven points across a hardware configuration commit, save and rollback, starting before
 * the commit.
 */
namespace RenvaTor.Runtime.Core;

internal enum HardwareConfigurationCheckpoint
{
    BeforeCommit = 0,
    AfterCommit = 1,
    BeforeSave = 2,
    BeforeRollback = 3,
    BeforeRollbackCommit = 4,
    AfterRollbackCommit = 5,
    BeforeRollbackSave = 6,
}
