namespace RenvaTor.Runtime.Core;

/// <summary>A point in the automation state stream: runtime epoch, scope, generation and revision.</summary>
internal sealed record AutomationStamp(
    Guid RuntimeEpoch,
    SimulationExecutionScope Scope,
    long Generation,
    long Revision);
