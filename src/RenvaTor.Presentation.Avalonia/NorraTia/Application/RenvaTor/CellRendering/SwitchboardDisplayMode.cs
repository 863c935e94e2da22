namespace NorraTia.Application.RenvaTor.CellRendering;

/// <summary>Whether a switchboard is drawn for editing or live operation.</summary>
public enum SwitchboardDisplayMode
{
    Edit,
    Live,
}
