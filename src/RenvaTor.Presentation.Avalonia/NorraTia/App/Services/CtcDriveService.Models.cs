using System;
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.Services;

/// <summary>
/// State of one train on the drive board.
/// </summary>
public sealed record DriveTrain(
    Guid TrainId,
    string Name,
    Guid? BlockId,
    bool Placed,
    int RequestedStep,
    int AppliedStep,
    bool Forward,
    double SpeedMmPerSecond,
    bool Controlled,
    string HoldReason)
{
    /// <summary>
    /// A train counts as moving when its applied step is above 1 or any speed is measured. Steps 0
    /// and 1 alone do not count, and Math.Abs makes a negative speed count the same as a positive
    /// one.
    /// </summary>
    public bool IsMoving => AppliedStep > 1 || Math.Abs(SpeedMmPerSecond) > 0;

    /// <summary>
    /// The block this train is known to currently lie on, or null when unknown.
    /// </summary>
    public PhysicalControlKnownPosition? KnownPosition { get; init; }

    /// <summary>
    /// The last-lap reading for this train, or null when there is none.
    /// </summary>
    public TrainLapObservation? Lap { get; init; }

    /// <summary>
    /// The decoder function macros owned by this train.
    /// </summary>
    public ImmutableArray<PhysicalControlFunctionMacro> MacroFunctions { get; init; } =
        ImmutableArray<PhysicalControlFunctionMacro>.Empty;
}

/// <summary>
/// One signal shown on the drive board.
/// </summary>
public sealed record DriveSignal(
    Guid SignalNodeId,
    string Name,
    string Aspect,
    string ControlledBy,
    string ControllerName,
    bool CanHold,
    bool CanRelease,
    string Reason)
{
    /// <summary>The aspect choices offered for this signal. Empty by default.</summary>
    public ImmutableArray<string> AspectChoices { get; init; } = ImmutableArray<string>.Empty;

    /// <summary>
    /// True only when aspect choices exist and the signal is controlled by rules or manually.
    /// </summary>
    public bool CanSetAspect =>
        !AspectChoices.IsDefaultOrEmpty &&
        (ControlledBy is "rules" or "manual");
}

/// <summary>
/// The whole drive board: what kind of driving is in use, every train on it, whether decoder
/// functions are offered, the blocks with measurements, and a reason text.
/// </summary>
public sealed record DriveBoard(
    CtcDriveKind Kind,
    ImmutableArray<DriveTrain> Trains,
    bool SupportsFunctions,
    ImmutableArray<PhysicalControlBlock> MeasuredBlocks,
    string Reason)
{
    /// <summary>
    /// Builds an empty board of kind None with no trains, no measured blocks and functions
    /// unsupported.
    /// </summary>
    public static DriveBoard None(string? reason = null) =>
        new(CtcDriveKind.None, ImmutableArray<DriveTrain>.Empty, false, ImmutableArray<PhysicalControlBlock>.Empty, reason);
}
