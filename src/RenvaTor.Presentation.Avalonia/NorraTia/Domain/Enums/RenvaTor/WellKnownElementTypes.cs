namespace NorraTia.Domain.Enums.RenvaTor;

/// <summary>
/// Well-known element_type tokens. Admitted vocabulary is the RCNS registry;
/// this class is a shipped convenience set — not an extensible identity column.
/// </summary>
public static class WellKnownElementTypes
{
    // Track geometry
    public const string Straight = "straight";
    /// <summary>
    /// Geometry tokens belong to the TrackGeometry lane, one of the two lanes that can govern block
    /// boundaries.
    /// </summary>
    public const string Curve = "curve";
    public const string Corner = "corner";

    /// <summary>Sight-line end rendering on empty track cells. Not a block boundary.</summary>
    public const string Stub = "stub";

    // Turnouts
    public const string TurnoutLeft = "turnout-left";
    /// <summary>
    /// Turnout tokens fall in the Turnout lane, which does not bound blocks.
    /// </summary>
    public const string TurnoutRight = "turnout-right";
    public const string TurnoutWye = "turnout-wye";
    public const string TurnoutThreeWay = "turnout-three-way";

    /// <summary>Standard two-branch switch (architecture.md §5.2). Powered logic operates reversal and authority.</summary>
    public const string Switch = "switch";

    /// <summary>Previously cataloged punning alias for switch. Loads as switch; not writable.</summary>
    public const string SpecialSwitch = "special-switch";

    /// <summary>Two-switch throw-as-unit arrangement with fouling protection.</summary>
    public const string SwitchCrossover = "switch-crossover";

    /// <summary>Circular bank-rotation device. Single full-cell track occupant.</summary>
    public const string Turntable = "turntable";

    /// <summary>Translating bank device.</summary>
    public const string TransferTable = "transfer-table";

    // Crossings
    public const string DiamondCrossing = "diamond-crossing";
    /// <summary>
    /// Slips and junctions are grouped with crossings here; which lane each token lands in is not
    /// settled by this class.
    /// </summary>
    public const string CrossingPerpendicular = "crossing-perpendicular";
    public const string SingleSlip = "single-slip";
    public const string DoubleSlip = "double-slip";
    public const string JunctionPolarized = "junction-polarized";
    public const string JunctionSwitch = "junction-switch";

    // Structure
    public const string Bridge = "bridge";
    /// <summary>
    /// Structure tokens belong to TrackStructure, the other block-governing lane.
    /// </summary>
    public const string BridgeDiagonal = "bridge-diagonal";
    public const string BridgeVertical = "bridge-vertical";
    public const string Tunnel = "tunnel";
    public const string TunnelEntrance = "tunnel-entrance";

    // Detection
    public const string TrackSignal = "track-signal";
    /// <summary>
    /// Detection tokens name elements; whether a cell acts as a contact or a marker is a separate
    /// cell role.
    /// </summary>
    public const string BlockMarker = "block-marker";
    public const string FeedbackContact = "feedback-contact";
    public const string FeedbackBlock = "feedback-block";
    public const string VirtualContact = "virtual-contact";

    // Signals
    public const string Signal2Aspect = "signal-2-aspect";
    public const string Signal3Aspect = "signal-3-aspect";
    public const string Signal4Aspect = "signal-4-aspect";
    /// <summary>
    /// The values are stable persisted tokens; renaming the constant is fine, but changing the
    /// string breaks matching with stored element types.
    /// </summary>
    public const string SignalHp0Hp1 = "signal-hp0-hp1";
    public const string SignalHp0Hp1Hp2 = "signal-hp0-hp1-hp2";
    public const string SignalHeadExtension = "signal-head-extension";

    // Safety
    public const string Flagman = "flagman";
    public const string Gate = "gate";
    public const string CrossingGate = "crossing-gate";

    // Control
    public const string PushButton = "push-button";
    public const string ToggleSwitch = "toggle-switch";
    /// <summary>
    /// Each value is a lowercase hyphenated token; other tokens may still come from the registry,
    /// so this list is not complete.
    /// </summary>
    public const string OnOffSwitch = "on-off-switch"; // routed conditional term (optohandbuch.md §4.4)
    public const string Route = "route";
    public const string TurntableCtrl = "turntable-ctrl";

    /// <summary>Composite push button combining multiple functions.</summary>
    public const string MultiObject = "multi-object";

    // Display
    public const string TextLabel = "text-label";
    /// <summary>
    /// Display tokens belong to the Display annunciation lane.
    /// </summary>
    public const string TrafficBox = "traffic-box";

    /// <summary>Step counter for throttled or sequenced operations.</summary>
    public const string Counter = "counter";

    /// <summary>
    /// Image and Symbol have no doc comment and share the Display group above.
    /// </summary>
    public const string Image = "image";
    public const string Symbol = "symbol";

    // Connector — switchboard-to-interlocking bridge
    public const string OffPageConnector = "off-page-connector";

    /// <summary>Within-switchboard panel boundary transfer (switchboard.md §6.6).</summary>
    public const string PanelConnector = "panel-connector";

    // Panel
    public const string Compound = "compound";
    /// <summary>
    /// Also used as a value name in the band enum; the token here is the element type, not the
    /// lane.
    /// </summary>
    public const string Special = "special";

    /// <summary>Preserved display fallback for unrecognized tokens. No slot allocated.</summary>
    public const string Unknown = "unknown";
}
