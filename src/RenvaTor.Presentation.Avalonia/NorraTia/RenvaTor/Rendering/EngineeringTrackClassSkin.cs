/*
 * Wraps the default cell skin once per operational track class and replaces only the stroke width
 * of rail, turnout rail and bumper styles with that class's default width. Coverage checks and the
 * colour-override flag pass through to the inner skin. All instances are built up front in a
 * static lookup. For falls back to the default skin when the class is null or missing from it.
 */
using System.Collections.Generic;
using System.Linq;
using NorraTia.Application.RenvaTor.CellRendering;
using NorraTia.Domain.Enums.RenvaTor;
using NorraTia.Domain.Topology;

namespace NorraTia.RenvaTor.Rendering;

public sealed class EngineeringTrackClassSkin : ICellSkin
{
    private static readonly HashSet<GeometryRole> RailRoles = new()
    {
        GeometryRole.Rail,
        GeometryRole.TurnoutThroughRail,
        GeometryRole.TurnoutDivRail,
        GeometryRole.Bumper,
    };

    /// <summary>
    /// Built from every enum value during static initialisation, so For and All share one instance
    /// per class.
    /// </summary>
    private static readonly IReadOnlyDictionary<OperationalTrackClass, EngineeringTrackClassSkin> Cached =
        System.Enum.GetValues<OperationalTrackClass>().ToDictionary(static c => c, static c => new EngineeringTrackClassSkin(c, CellSkinRegistry.Default));

    private readonly ICellSkin _inner;

    private EngineeringTrackClassSkin(OperationalTrackClass trackClass, ICellSkin inner)
    {
        TrackClass = trackClass;
        _inner = inner;
        StrokeWidth = (float)TrackClassDefaults.Get(trackClass).StrokeWidth;
    }

    public OperationalTrackClass TrackClass { get; }

    public float StrokeWidth { get; }

    public string Name => $"EngineeringTrackClass.{TrackClass}";

    public bool AllowsUserColorOverrides => _inner.AllowsUserColorOverrides;

    public static ICellSkin For(OperationalTrackClass? trackClass) =>
        trackClass is { } c && Cached.TryGetValue(c, out var skin)
            ? skin
            : CellSkinRegistry.Default;

    public CellStyle Resolve(GeometryRole role, RoleVariant variant)
    {
        var style = _inner.Resolve(role, variant);
        // Only rail roles take the class width; every other role gets the inner style as it is.
        return RailRoles.Contains(role)
            ? style with { StrokeWidth = StrokeWidth }
            : style;
    }

    public bool Covers(GeometryRole role, RoleVariant variant) => _inner.Covers(role, variant);

    /// <summary>One instance per <see cref="OperationalTrackClass"/>.</summary>
    public static IReadOnlyList<EngineeringTrackClassSkin> All { get; } = Cached.Values.ToArray();
}
