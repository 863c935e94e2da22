namespace NorraTia.Application.RenvaTor.CellRendering;

/// <summary>Which ends of a block a train may leave by.</summary>
public enum BlockExitEnds
{
    Both,
    End1,
    End2,
}
