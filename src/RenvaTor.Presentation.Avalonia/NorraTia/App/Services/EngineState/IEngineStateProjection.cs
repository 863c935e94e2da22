namespace NorraTia.App.Services.EngineState;

/// <summary>
/// Process-wide projection of the current engine state. <see cref="Changed"/> fires when
/// the projected view changes; observers must not block it.
/// </summary>
public interface IEngineStateProjection
{
    /// <summary>
    /// Current reads the latest view. Changed handlers should read it and return quickly.
    /// </summary>
    EngineStateView Current { get; }
    event System.EventHandler Changed;
}
