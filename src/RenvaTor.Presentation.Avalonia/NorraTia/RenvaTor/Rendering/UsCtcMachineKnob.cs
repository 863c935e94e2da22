namespace NorraTia.RenvaTor.Rendering;

/// <summary>The position of a US CTC machine knob.</summary>
public enum UsCtcMachineKnob
{
    Left,
    Center,
    Right,
}
