/*
 * Kinds of value a rule expression can produce; Missing and Null are separate kinds.
 */
namespace RenvaTor.Runtime.Core;

internal enum NativeRuleExpressionValueKind
{
    Boolean,
    DateTime,
    List,
    Missing,
    Null,
    Number,
    Record,
    String,
}
