namespace NorraTia.Application.RenvaTor.CellRendering;

/// <summary>The lit state of a panel control (button, counter, lever) in operate mode.</summary>
public enum ControlState
{
    Off,
    On,
    /// <summary>Drawn exactly like <see cref="On"/>: the state the runtime is about to report.</summary>
    ProjectedOn,
    Active,
}
