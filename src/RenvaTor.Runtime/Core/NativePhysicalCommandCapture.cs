/*
 * Plain mutable fields, with no synchronization, holding one physical command's manual result,
 * function plan, superseded and uncertain flags, routing target, movement decisions and movement
 * observation.
 */
using RenvaTor.Runtime.Contracts;
using NorraTia.RenvaTor.Contracts;

namespace RenvaTor.Runtime.Core;

internal sealed class NativePhysicalCommandCapture
{
    internal NativeManualControlResult? Manual;
    internal ConsistFunctionPlan? FunctionPlan;
    internal bool Superseded;
    internal bool Uncertain;
    internal string? RoutingTarget;
    internal NativeTrainMovementDecision? RequestMovement;
    internal NativeTrainMovementDecision? CandidateMovement;
    internal PhysicalControlMovementObservation? Movement;
}
