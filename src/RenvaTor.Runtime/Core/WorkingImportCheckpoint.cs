/*
 * Named checkpoints of a working import; the zero value is AfterArtifacts, not a neutral none.
 */
namespace RenvaTor.Runtime.Core;

public enum WorkingImportCheckpoint
{
    AfterArtifacts,
    AfterGeneration,
    AfterPublish,
    AfterRecord,
    AfterRootFlush,
    BeforePublish,
}
