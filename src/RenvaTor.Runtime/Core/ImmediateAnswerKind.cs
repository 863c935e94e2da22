/*
 * Three outcomes an immediate answer can take: accepted, denied or busy.
 */
namespace RenvaTor.Runtime.Core;

public enum ImmediateAnswerKind
{
    Accepted,
    Denied,
    Busy,
}
