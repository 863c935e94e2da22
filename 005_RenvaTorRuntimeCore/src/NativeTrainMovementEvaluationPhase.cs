namespace RenvaTor.Runtime.Core;

internal enum NativeTrainMovementEvaluationPhase
{
    LiveRequest,
    ObservedPhysical,
    Reevaluation,
    RetainedCommandProjection,
}
