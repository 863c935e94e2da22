/*
 * Seven checkpoints around marker and record writes, flushes and verification, listed
 * alphabetically.
 */
namespace RenvaTor.Runtime.Core;

public enum NodeIdentityCheckpoint
{
    AfterMarkerFlush,
    AfterRecordFlush,
    AfterVerify,
    BeforeMarkerWrite,
    BeforeVerify,
    DuringMarkerWrite,
    DuringRecordWrite,
}
