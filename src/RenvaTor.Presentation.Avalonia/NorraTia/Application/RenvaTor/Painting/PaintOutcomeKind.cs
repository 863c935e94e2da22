namespace NorraTia.Application.RenvaTor.Painting;

/// <summary>How one paint stroke resolved.</summary>
public enum PaintOutcomeKind
{
    Painted,
    NothingToPaint,
    Refused,
    Failed,
}
