/*
 * The phases of simulation work, from reset admission to tick end and train motion.
 */
namespace RenvaTor.Runtime.Core;

public enum SimulationPhase
{
    AutomaticResetAdmission,
    DeviceReset,
    OperationalAutosave,
    BlockOccupancy,
    SignalCalculation,
    SignalOutput,
    SafetyKernel,
    SwitchRequests,
    TurntableMoves,
    TurntableAlignRequests,
    AutomationObjects,
    RuleEvaluator,
    Scheduler,
    AutoTrainSequencer,
    TrainControl,
    UsageFacts,
    Calibration,
    DesktopSnapshot,
    FastClock,
    TickEnd,
    /// <summary>
    /// Values follow declaration order, so inserting one renumbers later members.
    /// </summary>
    TrainMotion,
}
