using NorraTia.Application.RenvaTor.CellRendering;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.TrackEditor.Model;

/// <summary>
/// The live state a scene cell shows in operate mode: turnout position, signal aspect, block
/// occupancy and the train in it, control and lamp state, block-end exit indications and end
/// locks. The default value shows nothing live.
/// </summary>
public readonly record struct CellDynamicState(
    TurnoutPosition? Turnout = null,
    SignalAspect? Aspect = null,
    BlockOccupancy? Occupancy = null,
    string? OccupantLabel = null,
    ControlState? Control = null,
    BlockEndIndication? BlockEnd = null,
    BlockEndIndication? ExitEnd = null,
    LampState? SwitchLamp = null,
    string? SwitchLampAccessibilityNote = null,
    BlockEndLockMarks StartLock = BlockEndLockMarks.None,
    BlockEndLockMarks EndLock = BlockEndLockMarks.None);
