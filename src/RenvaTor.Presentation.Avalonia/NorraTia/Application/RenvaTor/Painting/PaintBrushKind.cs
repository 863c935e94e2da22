namespace NorraTia.Application.RenvaTor.Painting;

/// <summary>What a click with a paint brush does.</summary>
public enum PaintBrushKind
{
    Paint,
    Erase,
}
