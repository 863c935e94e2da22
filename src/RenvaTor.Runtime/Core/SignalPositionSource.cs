/*
 * The two sources a signal position is taken from: feedback, turnout.
 */
namespace RenvaTor.Runtime.Core;

internal enum SignalPositionSource
{
    Feedback,
    Turnout,
}
