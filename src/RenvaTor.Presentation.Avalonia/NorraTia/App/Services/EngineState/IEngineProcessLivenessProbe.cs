namespace NorraTia.App.Services.EngineState;

/// <summary>
/// Local process liveness for presentation copy only. This is not reachability
/// evidence and must not select any authority/dispatch/collection path.
/// </summary>
public enum EngineProcessLiveness
{
    /// <summary>
    /// Unknown is both the zero value and the result on probe failure, so an unset probe never
    /// claims Running or NotRunning.
    /// </summary>
    Unknown,
    Running,
    NotRunning,
}

/// <summary>
/// Supplies the local engine process liveness. Failure stays Unknown.
/// </summary>
public interface IEngineProcessLivenessProbe
{
    EngineProcessLiveness Liveness { get; }
}
