namespace RenvaTor.Runtime.Core;

/// <summary>
/// The memory this node can still use, in whole megabytes, as the runtime sees it: the memory
/// available to the process less the current memory load. Null when the runtime reports no limit.
/// </summary>
internal static class NodeAvailableMemory
{
    internal static int? SampleMb()
    {
        var info = GC.GetGCMemoryInfo();
        if (info.TotalAvailableMemoryBytes <= 0) return null;
        var available = Math.Max(0L, info.TotalAvailableMemoryBytes - info.MemoryLoadBytes);
        return (int)Math.Min(int.MaxValue, available / (1024 * 1024));
    }
}
