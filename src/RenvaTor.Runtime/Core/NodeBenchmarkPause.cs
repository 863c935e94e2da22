/*
 * Names two benchmark pause kinds for a node: Rest and Settle.
 */
namespace RenvaTor.Runtime.Core;

public enum NodeBenchmarkPause
{
    Rest,
    Settle,
}
