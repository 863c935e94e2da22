namespace RenvaTor.Runtime.Core;

/// <summary>
/// One published signal evaluation: the layout, runtime epoch, tick sequence and scope it was
/// computed for, the input epochs it read, every signal's state, and the changes from the previous
/// tick in key order. The turnout, interlocking, hold and direction evidence it was computed from
/// travels with it, so later readers can check they still agree with it.
/// </summary>
internal sealed record SignalEvaluationTick(
    Guid LayoutId,
    Guid RuntimeEpoch,
    long TickSequence,
    SimulationExecutionScope Scope,
    IReadOnlyDictionary<SensorInputKey, Guid?> InputEpochs,
    IReadOnlyDictionary<Guid, SignalEvaluationState> Signals,
    IReadOnlyList<SignalEvaluationChange> Changes)
{
    internal ManualTurnoutSnapshot? ManualTurnouts { get; init; }
    internal InterlockingRouteSnapshot? Interlocking { get; init; }
    internal PoweredTurnoutSnapshot? PoweredTurnouts { get; init; }
    internal SignalHoldSnapshot? OwnedHolds { get; init; }
    internal NativeSignalDirectionContext? NativeDirections { get; init; }
    /// <summary>The sensor readings and input epochs the signals were computed from.</summary>
    internal SignalFeedbackSnapshot? Feedback { get; init; }
    /// <summary>The block occupancy the signals were computed from.</summary>
    internal BlockOccupancySnapshot? Occupancy { get; init; }
}
