/*
 * Plain data shapes for configuration JSON: two immutable positional records describe angle-based
 * positions and movable tracks, and the mutable classes hold element operations, nested condition
 * trees, per-state feedback, speed limits, signal references, turnout requirements and signal
 * requests. The types carry no behaviour of their own. Their list properties start as empty
 * collections, so a newly built instance has a list that is ready to use.
 */
using System;
using System.Collections.Generic;

namespace NorraTia.Domain.RenvaTor.ConfigJson;

public sealed record Position(int Index, double AngleDeg, int? DccAddress, bool IsVirtual, string Label)
{
    /// <summary>
    /// Init-only and declared outside the positional parameters, so it takes no part in the
    /// constructor; it is null unless set by an object initializer or a with-expression.
    /// </summary>
    public int? PhysicalPositionNumber { get; init; }
};

public sealed record MovableTrack(int Number, int HeadPositionIndex, int OppositePositionIndex, bool IsActive, string Name, string Facing);

public class ElementOperation
{
    public Guid TargetElementId { get; set; }
    public int DesiredState { get; set; }
    public bool Lock { get; set; }
    public int DelayMs { get; set; }
}

public class ConditionTree
{
    public string Type { get; set; } = string.Empty;
    public Guid? ElementId { get; set; }
    public int? RequiredState { get; set; }
    public string? ExpectedValue { get; set; }
    /// <summary>
    /// Makes the type recursive, so conditions can nest to any depth; a null list and an empty list
    /// remain distinct values.
    /// </summary>
    public List<ConditionTree>? Children { get; set; }
}

public class StateFeedback
{
    public int State { get; set; }
    public int FeedbackAddress { get; set; }
    public int ExpectedState { get; set; }
}

public class PositionControlConfig
{
    public bool Enabled { get; set; }
    public int DelayMs { get; set; }
    public bool FeedbackEnabled { get; set; }
    /// <summary>
    /// Starts as an empty list, but a setter or deserializer can still replace the whole list.
    /// </summary>
    public List<StateFeedback> PerStateFeedback { get; set; } = [];
    public string FailureAction { get; set; } = string.Empty;
}

public class SpeedLimit
{
    public int State { get; set; }
    public int MaxSpeedMph { get; set; }
}

public class StateOperations
{
    public int State { get; set; }
    public List<ElementOperation> Operations { get; set; } = [];
}

public class BlockSignalRef
{
    public int Direction { get; set; }
    public Guid SignalElementId { get; set; }
    public string SignalType { get; set; } = string.Empty;
}

public class TurnoutStateRequirement
{
    public Guid TurnoutId { get; set; }
    public int RequiredState { get; set; }
}

public class SignalRequest
{
    public int State { get; set; }
    public bool RequestYellow { get; set; }
}
