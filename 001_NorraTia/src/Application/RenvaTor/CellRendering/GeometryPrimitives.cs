namespace NorraTia.Application.RenvaTor.CellRendering;

public enum GeometryRole
{
    TrackPath,
    ProgressIndicator,
    TerminalCap,
    ShadowRect,
    BodyRect,
    TipRect
}

public enum RoleVariant
{
    Steel,
    BallastNormal,
    BallastRamp,
    TunnelCover,
    StationStub
}

public readonly record struct GeometryPoint(float X, float Y);

/// <summary>
/// Control defaults to null, so a segment can be built from its end point alone.
/// </summary>
public readonly record struct PathSegment(GeometryPoint End, GeometryPoint? Control = null);

public abstract record GeometryPrimitive(GeometryRole Role, RoleVariant Variant)
{
    /// <summary>
    /// InkHex is not a positional parameter, so it is set with an initializer or a with expression,
    /// yet it still counts in record equality.
    /// </summary>
    public string? InkHex { get; init; }
}

public sealed record LinePrimitive(GeometryRole Role, RoleVariant Variant,
    float X1, float Y1, float X2, float Y2) : GeometryPrimitive(Role, Variant);

public sealed record QuadBezierPrimitive(GeometryRole Role, RoleVariant Variant,
    float StartX, float StartY, float ControlX, float ControlY,
    float EndX, float EndY) : GeometryPrimitive(Role, Variant);

public sealed record CirclePrimitive(GeometryRole Role, RoleVariant Variant,
    float CenterX, float CenterY, float Radius) : GeometryPrimitive(Role, Variant);
