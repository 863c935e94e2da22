namespace RenvaTor.Runtime.Core;

/// <summary>
/// The rule actions the physical automation adapter spells canonically; an authored action type is
/// matched against these names without regard to case.
/// </summary>
internal enum NativeAutomationRuleActionKind
{
    HoldSignal,
    ReleaseSignal,
    StartSchedule,
    TerminateSchedule,
    SetTurnoutPosition,
    ActivateRoute,
    DeactivateRoute,
    SetSignalAspect,
    SetLocoFunction,
    SetLocoFunctionOnAll,
    UncoupleTrain,
}
