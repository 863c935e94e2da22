using System.Collections.Generic;
using NorraTia.Application.RenvaTor.CellRendering;

namespace NorraTia.RenvaTor.Rendering;

/// <summary>
/// The presentation-only dark-panel skin: background #020617, idle line #64748b,
/// occupied #ef4444, route lined #10b981, track and time #a855f7, out of service #3b82f6,
/// dark line #475569, DTC trail amber #f59e0b, unlined turnout leg #334155,
/// points #0ea5e9. Rendering only.
/// Any role this skin does not claim is resolved by the wrapped default skin.
/// </summary>
public sealed class DispatcherBoardSkin : ICellSkin
{
    public const string Background = "#020617";
    public const string LabelInk = "#94a3b8";
    public const float LineWidth = 10f;

    private const string Idle = "#64748b";
    private const string Occupied = "#ef4444";
    private const string RouteLined = "#10b981";
    private const string TrackAndTime = "#a855f7";
    private const string OutOfService = "#3b82f6";
    private const string Undetected = "#475569";
    private const string DtcTrail = "#f59e0b";
    private const string UnlinedLeg = "#334155";
    private const string Points = "#0ea5e9";
    /// <summary>
    /// Zero width and no fill, so a hidden role draws nothing while still returning a style rather
    /// than deferring to the wrapped skin.
    /// </summary>
    private static readonly CellStyle Hidden = new("#000000", 0f, false, null, null, null, 0f, 0f, false, false);

    // Roles the board never shows; the class paints no stroke for any of them.
    private static readonly HashSet<GeometryRole> HiddenRoles =
    [
        GeometryRole.GaugeRail, GeometryRole.Tie,
        GeometryRole.TurnoutThroughGauge, GeometryRole.TurnoutDivGauge,
        GeometryRole.StructureGauge,
    ];

    private readonly ICellSkin _inner;

    private DispatcherBoardSkin(ICellSkin inner) => _inner = inner;

    public static readonly DispatcherBoardSkin Instance = new(CellSkinRegistry.Default);

    public string Name => "DispatcherBoard";

    public bool AllowsUserColorOverrides => _inner.AllowsUserColorOverrides;

    public CellStyle Resolve(GeometryRole role, RoleVariant variant)
    {
        // Checked before the switch, so a role listed here never reaches the wrapped skin even if
        // that skin would style it.
        if (HiddenRoles.Contains(role)) return Hidden;

        switch (role)
        {
            case GeometryRole.Rail or GeometryRole.StructureRail:
            {
                // Only the Dark variant is dashed; every other state is a solid line in its track
                // colour.
                return Line(TrackColour(variant), variant == RoleVariant.Dark);
            }
            case GeometryRole.Bumper:
                return Line(Idle);
            case GeometryRole.BumperCap:
                // Zero stroke width, so the cap shows only through the fields after the colour,
                // not as a line.
                return new CellStyle(Idle, 0f, false, null, null, null, 0f, 1f, false, false);
            case GeometryRole.TurnoutThroughRail or GeometryRole.TurnoutDivRail or GeometryRole.ThreeWayLeg:
            {
                // The unlined leg shows faint and thinner; a lined leg stays a full board line.
                var unlined = variant == RoleVariant.TurnoutInactive;
                // Only TurnoutInactive counts as unlined; every other variant, occupied included,
                // draws the leg at the idle colour and full weight.
                return unlined
                    ? new CellStyle(UnlinedLeg, 7f, false, null, null, null, 0f, 1f, true, false)
                    : Line(Idle);
            }
            case GeometryRole.TurnoutPoint:
                // The points dot, filled in its own colour; dimmed while the points are unknown.
                return variant == RoleVariant.TurnoutPointUnknown
                    ? new CellStyle(Undetected, 1f, false, Undetected, null, null, 0f, 1f, false, false)
                    : new CellStyle(Points, 1f, false, Points, null, null, 0f, 1f, false, false);
            default:
                // Roles not handled above fall back to the default skin, so adding a role there
                // needs no change here.
                return _inner.Resolve(role, variant);
        }
    }

    /// <summary>
    /// Coverage is always answered by the wrapped skin, even for roles this skin hides or restyles.
    /// </summary>
    public bool Covers(GeometryRole role, RoleVariant variant) => _inner.Covers(role, variant);

    /// <summary>
    /// Unlisted variants, TurnoutInactive included, fall back to the idle colour.
    /// </summary>
    public static string TrackColour(RoleVariant variant) => variant switch
    {
        RoleVariant.Occupied => Occupied,
        RoleVariant.RouteLined => RouteLined,
        RoleVariant.TrackAndTime => TrackAndTime,
        RoleVariant.OutOfService => OutOfService,
        RoleVariant.Dark => Undetected,
        RoleVariant.DtcTrail => DtcTrail,
        _ => Idle,
    };

    /// <summary>
    /// A board line at the board's 10pt line weight, dashed when asked.
    /// </summary>
    private static CellStyle Line(string colour, bool dashed = false)
    {
        // The dash pattern "14,10" is set only when dashed, so a solid line carries no pattern.
        return new CellStyle(colour, LineWidth, dashed, null, dashed ? "14,10" : null, null, 0f, 1f, true, false);
    }
}
