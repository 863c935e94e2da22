namespace NorraTia.App.Services.EngineState;

/// <summary>
/// How reachable the engine state currently is, as interpreted for presentation.
/// </summary>
public enum EngineReachabilityKind
{
    /// <summary>Authoritative engine state is arriving over a live channel.</summary>
    Live,
    /// <summary>Selected and reconciling, but no accepted state has produced a live channel yet.</summary>
    Connecting,
    /// <summary>
    /// Closed host answer, signal loss, or exhausted automatic retries with no evidence of state.
    /// </summary>
    Unreachable,
    /// <summary>Offline, and the liveness probe reports the engine process is not running.</summary>
    NotRunning,
    /// <summary>Reachable, but no authoritative engine state is available.</summary>
    StateUnavailable,
}

/// <summary>
/// Current holds the latest verdict and Changed signals a new one. NotRunning needs both offline
/// and a probe reading of NotRunning, so a probe reading of Unknown must not produce it.
/// </summary>
public interface IEngineReachability
{
    EngineReachabilityVerdict Current { get; }
    event System.EventHandler Changed;
}
