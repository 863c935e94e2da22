namespace NorraTia.RenvaTor.Rendering;

/// <summary>What one cell of a CTC board is.</summary>
public enum CtcBoardCellKind
{
    Track,
    BlockTrack,
}
