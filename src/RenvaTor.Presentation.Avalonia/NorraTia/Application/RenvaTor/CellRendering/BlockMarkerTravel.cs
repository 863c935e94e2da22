namespace NorraTia.Application.RenvaTor.CellRendering;

/// <summary>The travel direction a block marker governs.</summary>
public enum BlockMarkerTravel
{
    Unconfirmed,
    TowardEnd1,
    TowardEnd2,
    Both,
}
