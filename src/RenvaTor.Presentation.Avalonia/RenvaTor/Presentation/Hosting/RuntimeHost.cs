/*
 * Process and connection lifecycle phases; Ready and Exited are process-only, Connected is
 * connection-only.
 */
namespace RenvaTor.Presentation.Hosting;

public enum RuntimeProcessPhase
{
    Stopped,
    Starting,
    Ready,
    Stopping,
    Exited,
    Failed,
    Disposed,
}

public enum RuntimeConnectionPhase
{
    Stopped,
    Starting,
    Connected,
    Stopping,
    Failed,
    Disposed,
}
