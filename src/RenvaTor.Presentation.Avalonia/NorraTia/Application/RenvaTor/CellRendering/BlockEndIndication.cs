namespace NorraTia.Application.RenvaTor.CellRendering;

/// <summary>What a block end shows on the board.</summary>
public enum BlockEndIndication
{
    Stop,
    Approach,
    Clear,
    Uncontrolled,
}
