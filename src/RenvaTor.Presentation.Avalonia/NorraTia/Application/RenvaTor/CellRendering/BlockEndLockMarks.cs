namespace NorraTia.Application.RenvaTor.CellRendering;

/// <summary>The border marks one end of a block carries for its live locks; an end can hold both.</summary>
[Flags]
public enum BlockEndLockMarks
{
    None = 0,
    Entry = 1,
    Exit = 2,
}
