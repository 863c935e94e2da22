/*
 * Names six points in a credential store write, in order from before the write to after the
 * directory flush.
 */
namespace RenvaTor.Runtime.Core;

internal enum CredentialStoreCheckpoint
{
    BeforeWrite = 0,
    DuringWrite = 1,
    AfterFlush = 2,
    BeforeReplace = 3,
    AfterReplace = 4,
    AfterDirectoryFlush = 5,
}
