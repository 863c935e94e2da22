namespace NorraTia.App.Services;

/// <summary>
/// Records whether a throttle outcome came from the engine or from the host.
/// </summary>
public enum ThrottleOutcomeOrigin { Engine, Host }

/// <summary>
/// Outcome of a throttle release: released, refused by the host, or not confirmed either way.
/// </summary>
public enum ThrottleReleaseOutcome { Released, Refused, Unconfirmed }
