namespace NorraTia.Domain.Enums.RenvaTor;

/// <summary>
/// Switchboard lane ordering. Invariant — values must not be reordered.
/// Switchboard runtime applies model-valid modifiers to its base lane
/// (switchboard-presentation.md §3). Block carriers are track geometry and
/// track structures; detection sensors live in Detection.
/// </summary>
public enum SwitchboardBand : byte
{
    /// <summary>Vertical: straights, curves, corners.</summary>
    TrackGeometry = 0,

    /// <summary>Vertical: turnout-left, turnout-right, turnout-wye, turnout-three-way.</summary>
    Turnout = 1,

    /// <summary>Vertical: diamond-crossing, crossing-perpendicular.</summary>
    Crossing = 2,

    /// <summary>Diagonal: bridges, tunnels.</summary>
    TrackStructure = 3,

    /// <summary>Feedback contacts, block occupancy markers.</summary>
    Detection = 4,

    /// <summary>Fixed-signal family lane.</summary>
    Signal = 5,

    /// <summary>Protection lane: crossing-gate, gate, flagman.</summary>
    Safety = 6,

    /// <summary>Panel-visible control lane.</summary>
    Control = 7,

    /// <summary>Annunciation lane.</summary>
    Display = 8,

    /// <summary>Internal within switchboard; off-page bridge to Interlocking.</summary>
    Connector = 9,

    /// <summary>
    /// Lanes from here on have no doc comments; their numeric values are fixed as much as those
    /// above, since the enum is a byte and must not be reordered.
    /// </summary>
    Street = 10,
    Building = 11,
    Facility = 12,
    Scenery = 13,
    Special = 14,
    /// <summary>
    /// Highest value, 15; it still fits the byte backing type.
    /// </summary>
    Panel = 15
}
