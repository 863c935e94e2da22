namespace NorraTia.Domain.Enums.RenvaTor;

/// <summary>One of the two ends of a block.</summary>
public enum BlockEnd
{
    End1,
    End2,
}
