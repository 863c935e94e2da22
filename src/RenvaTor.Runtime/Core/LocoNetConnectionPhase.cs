/*
 * Ten phases, where the simulator starts in Created and treats Faulted and Closed as terminal.
 */
namespace RenvaTor.Runtime.Core;

public enum LocoNetConnectionPhase
{
    Created,
    Idle,
    Connecting,
    Opening,
    Connected,
    Running,
    Disconnected,
    Faulted,
    Stopped,
    Closed,
}
