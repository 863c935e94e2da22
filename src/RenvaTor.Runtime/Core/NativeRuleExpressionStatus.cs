namespace RenvaTor.Runtime.Core;

internal enum NativeRuleExpressionStatus
{
    Success,
    Missing,
    Limit,
    Unsupported,
    Error,
    // Older callers name the successful evaluation by these words; they are the same status.
    Ok = Success,
    Evaluated = Success,
    Valid = Success,
}
