/*
 * Two skip reasons; SecondOffLayout is zero and so the default value.
 */
namespace RenvaTor.Runtime.Core;

public enum RuntimePlaceSkipReason
{
    SecondOffLayout,
    UnknownKind,
}
