namespace NorraTia.RenvaTor.Rendering;

/// <summary>A direction a US CTC machine lever is turned to.</summary>
public enum UsCtcMachineDirection
{
    Left,
    Right,
}
