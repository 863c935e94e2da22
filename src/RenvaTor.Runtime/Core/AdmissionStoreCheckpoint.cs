/*
 * Names five points in an admission store write, in order from before the write to after the
 * directory flush.
 */
namespace RenvaTor.Runtime.Core;

internal enum AdmissionStoreCheckpoint
{
    BeforeWrite = 0,
    DuringWrite = 1,
    AfterFlush = 2,
    AfterReplace = 3,
    AfterDirectoryFlush = 4,
}
