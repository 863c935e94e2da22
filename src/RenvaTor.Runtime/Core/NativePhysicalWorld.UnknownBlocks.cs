/*
 * Returns a refusal code when any listed block is missing from the captured snapshot or not marked
 * known, otherwise null.
 */
using System;
using System.Collections.Generic;

namespace RenvaTor.Runtime.Core;

internal sealed partial class NativePhysicalWorld
{
    private static string? UnknownBlockRefusal(NativePhysicalWorldSnapshot captured,IEnumerable<Guid> blocks)
    {
        foreach(var b in blocks)
        {
            // A missing block and a block present but not known give the same refusal, and the
            // first failing block ends the scan.
            if(!captured.Blocks.TryGetValue(b,out var occupancy)||!occupancy.Known)return "native_physical_freight_block_unknown";
        }
        // An empty block sequence reaches here and passes.
        return null;
    }
}
