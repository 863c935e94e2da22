/*
 * TryRead's verdict: Missing for absent or foreign text, Invalid for damaged native text.
 */
namespace RenvaTor.Runtime.Core;

internal enum NativeAccumulatorHistoryKind
{
    Invalid,
    Missing,
    Present,
}
