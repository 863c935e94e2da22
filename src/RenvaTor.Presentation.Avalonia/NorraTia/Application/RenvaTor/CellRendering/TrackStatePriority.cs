using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.Application.RenvaTor.CellRendering;

/// <summary>
/// The CTC cell-state colour taxonomy (locked): the fixed
/// priority and preemption order that decides which single colour a TILE
/// bucket shows when more than one state would apply. This is the CTC's
/// identity (operator-locked) — it is deliberately separate from
/// <see cref="AccentPalette"/>'s entity accents, which colour text and are
/// preemptible; cell STATE colours are jurisdiction-wide and never
/// re-skinned.
///
/// The locked order, highest to lowest (a cell shows only the highest state
/// present): Track &amp; Time &gt; Out of Service &gt; Occupied &gt; Route-lined
/// &gt; DTC trail &gt; Dark &gt; Default. A cell with none of these renders
/// Default — a neutral rail fill in any theme.
///
/// This maps a bucket's resolved facts (slotShowsOutOfService from
/// <see cref="EquipmentStatus"/>, IsOccupied, IsLeverRouteLined, DTC, dark)
/// to the existing <see cref="RoleVariant"/> tokens; it NEVER mints
/// colours — every value returned is already a locked <see cref="RroColor"/>
/// in the palette (<see cref="RoleColors"/>). DTC trail and dark-territory
/// states fold into the existing neutral/Closed tokens; the
/// occupancy orange and the lunar amber/indigo are wired when those states get their
/// first real producers.
/// </summary>
public static class TrackStatePriority
{
    /// <summary>
    /// The one <see cref="RoleVariant"/> a bucket's tile fill renders, by the
    /// locked priority. Precedence:
    /// <list type="number">
    /// <item>Track &amp; Time — yellow (<see cref="RoleVariant.TrackAndTime"/>);
    /// the tokens exist; production wires them later.</item>
    /// <item>Out of service — the pink wrench (<see cref="RoleVariant.OutOfService"/>)
    /// ONLY when the signal is in its OOS slot (<see cref="EquipmentStatus.Out"/>);
    /// Transition OUTRANKS Out and does NOT show OOS.</item>
    /// <item>Occupied — orange (a later token; today the steely-blue
    /// <see cref="RoleVariant.Occupied"/> mapping).</item>
    /// <item>Route-lined — cyan (<see cref="RoleVariant.RouteLined"/>,
    /// independent of which route, including OOS).</item>
    /// <item>DTC trail — neutral fill (<see cref="RoleVariant.DtcTrail"/>),
    /// above Dark.</item>
    /// <item>Dark territory / Unknown occupancy — geographic (no rail)
    /// (<see cref="RoleVariant.Dark"/>).</item>
    /// <item>Default — neutral rail.</item>
    /// </list>
    /// </summary>
    public static RoleVariant Resolve(
        bool trackAndTime,
        bool outOfService,
        bool occupied,
        bool routeLined,
        bool dtcTrail = false,
        bool darkTerritory = false,
        bool occupancyUnknown = false)
    {
        // Each check returns at once, so the order of these lines is the priority; moving one
        // changes which colour wins whenever two flags are true.
        if (trackAndTime) return RoleVariant.TrackAndTime;
        // No equipment status is tested here; the caller passes the resolved flag. Example:
        // outOfService and occupied both true yields OutOfService.
        if (outOfService) return RoleVariant.OutOfService;
        if (occupied) return RoleVariant.Occupied;
        // A cell both occupied and route-lined shows Occupied, never RouteLined.
        if (routeLined) return RoleVariant.RouteLined;
        if (dtcTrail) return RoleVariant.DtcTrail;
        // Unknown occupancy shares the Dark token and ranks below a DTC trail, so dtcTrail plus
        // occupancyUnknown yields DtcTrail.
        if (darkTerritory || occupancyUnknown) return RoleVariant.Dark;
        // Reached only when every flag is false, including optional ones left at their defaults.
        return RoleVariant.Default;
    }
}
