namespace RenvaTor.Runtime.Core;

public enum WorkingSealCheckpoint
{
    AfterGenerationDirectoryFlush,
    AfterPackageFlush,
    AfterPointerReplace,
    AfterRecordFlush,
    AfterRootFlush,
    BeforePointerReplace,
}
