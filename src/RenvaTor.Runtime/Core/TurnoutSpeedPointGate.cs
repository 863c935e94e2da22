/*
 * Holds one shared constant, a ten-millisecond wait.
 */
using System;

namespace RenvaTor.Runtime.Core
{
    internal static class TurnoutSpeedPointGate
    {
        internal static readonly TimeSpan Wait =
            TimeSpan.FromMilliseconds(10);
    }
}
