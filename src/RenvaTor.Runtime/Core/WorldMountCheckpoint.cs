namespace RenvaTor.Runtime.Core;

public enum WorldMountCheckpoint
{
    BeforePublish,
    CandidatePrepared,
    SourceCaptured,
}
