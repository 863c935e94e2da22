namespace NorraTia.App.Services;

/// <summary>Display posture of the shell.</summary>
public enum KioskPosture
{
    /// <summary>
    /// Member zero, so an unset KioskPosture reads as Museum; reordering changes that default.
    /// </summary>
    Museum,

    Desktop,
}

/// <summary>Shell-owned command families for the Module 30 Operate actions, each label-mappable in the composition root.</summary>
public enum OperateCommandFamily
{
    /// <summary>Emergency stop command.</summary>
    EmergencyStop,

    /// <summary>Train control commands.</summary>
    TrainControl,

    /// <summary>Turnout commands.</summary>
    Turnout,

    /// <summary>Movable-device commands.</summary>
    MovableDevice,
}

/// <summary>Whether an operations session has been started.</summary>
public enum OpsSessionStartState
{
    /// <summary>
    /// Member zero: an unassigned value reads as Started, not Unknown.
    /// </summary>
    Started,

    NotStarted,

    Unknown,
}

/// <summary>Decision taken on a role panel request.</summary>
public enum PanelDecisionKind
{
    Authorize,

    ReferUp,

    Defer,

    Cancel,
}

/// <summary>Visual tone of a role panel tile.</summary>
public enum PanelTileTone
{
    Neutral,

    Good,

    Warning,

    Critical,

    Info,
}

/// <summary>Status of one Start readiness check.</summary>
public enum PreflightStatus
{
    /// <summary>
    /// Member zero, so a new check defaults to Pending.
    /// </summary>
    Pending,

    Running,

    Passed,

    Warning,

    Failed,
}
