namespace NorraTia.App.Services;

/// <summary>
/// What became of raising or lowering a yard track's power.
/// </summary>
public enum TrackPowerDispatchOutcome
{
    /// <summary>
    /// The power change was sent.
    /// </summary>
    Dispatched,

    /// <summary>
    /// The change is accepted but not yet applied, so the track state may still show the old power.
    /// </summary>
    Pending,

    /// <summary>
    /// The change was not sent; callers should keep the track's shown state unchanged.
    /// </summary>
    Refused,
}
