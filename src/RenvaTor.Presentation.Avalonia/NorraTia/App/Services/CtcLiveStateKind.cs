namespace NorraTia.App.Services;

/// <summary>
/// Which data generation the CTC screen is currently rendering.
///
/// Deliberately has no "neither" member: if you do not know whether you are live, you are
/// <see cref="LocalSim"/> and the banner says so. Guessing either way is the bug.
/// </summary>
public enum CtcLiveStateKind
{
    /// <summary>Snapshot only, never live. What the disk loaded, or the stock layout when the disk loaded nothing.</summary>
    LocalSim,
    /// <summary>On the layout-host channel.</summary>
    PhysicalLive,
    /// <summary>Live was requested but did not become available. No event arrived.</summary>
    PhysicalUnavailable,
    /// <summary>Read from the running simulation session of the layout.</summary>
    Session,
    /// <summary>Read from the running physical dispatch of the layout.</summary>
    Physical,
}
