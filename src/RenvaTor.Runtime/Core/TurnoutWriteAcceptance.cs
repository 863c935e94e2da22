/*
 * Two write acceptance cases; an unset value is NoAnswer, numbered zero.
 */
namespace RenvaTor.Runtime.Core;

public enum TurnoutWriteAcceptance
{
    NoAnswer,
    StationAnswers,
}
