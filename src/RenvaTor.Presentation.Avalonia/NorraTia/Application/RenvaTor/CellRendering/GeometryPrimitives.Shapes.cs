namespace NorraTia.Application.RenvaTor.CellRendering;

/// <summary>Rectangle in Pt.</summary>
public sealed record RectPrimitive(
    GeometryRole Role,
    RoleVariant Variant,
    float X,
    float Y,
    float Width,
    float Height) : GeometryPrimitive(Role, Variant);

/// <summary>Circle outline in Pt, given by its center and radius.</summary>
public sealed record CircleOutlinePrimitive(
    GeometryRole Role,
    RoleVariant Variant,
    float CenterX,
    float CenterY,
    float Radius) : GeometryPrimitive(Role, Variant);

/// <summary>Connected path in Pt: a start point followed by segments,
/// optionally closed.</summary>
public sealed record PathPrimitive(
    GeometryRole Role,
    RoleVariant Variant,
    GeometryPoint Start,
    IReadOnlyList<PathSegment> Segments,
    bool Closed) : GeometryPrimitive(Role, Variant)
{
    /// <summary>Closed polygon through <paramref name="points"/>.</summary>
    public static PathPrimitive Polygon(
        GeometryRole role,
        RoleVariant variant,
        params GeometryPoint[] points)
    {
        // The first point becomes Start, so n points give n - 1 segments; four corners yield Start
        // plus three segments. At least one point is required, since an empty array gives a
        // negative length.
        var segments = new PathSegment[points.Length - 1];
        for (int i = 1; i < points.Length; i++)
            segments[i - 1] = new PathSegment(points[i]);
        // Closed: true supplies the edge from the last point back to Start, so callers should not
        // repeat the first point at the end.
        return new PathPrimitive(role, variant, points[0], segments, Closed: true);
    }
}

/// <summary>Text at a position, with font size and optional rotation in degrees.</summary>
public sealed record TextPrimitive(
    GeometryRole Role,
    RoleVariant Variant,
    float X,
    float Y,
    string Text,
    float FontSize,
    float RotationDeg = 0f) : GeometryPrimitive(Role, Variant);

/// <summary>Block marker at a position along the cell, with its direction of
/// travel and an optional value.</summary>
public record BlockMarkerRenderInfo(
    string MarkerType,
    float Position,
    BlockMarkerTravel Travel = BlockMarkerTravel.Both,
    string? Value = null);
