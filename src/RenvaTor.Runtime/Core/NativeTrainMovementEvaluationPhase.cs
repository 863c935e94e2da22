namespace RenvaTor.Runtime.Core;

internal enum NativeTrainMovementEvaluationPhase
{
    LiveRequest,
    ObservedPhysical,
    RetainedCommandProjection,
    /// <summary>A retained command's re-evaluation is the projection of that retained command.</summary>
    Reevaluation = RetainedCommandProjection,
}
