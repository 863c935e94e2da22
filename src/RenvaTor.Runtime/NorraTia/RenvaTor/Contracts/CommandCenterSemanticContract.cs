namespace NorraTia.RenvaTor.Contracts;

/// <summary>
/// The exact meanings of the shared Command Center — Ribbon control <c>RDC-OS-P61</c>. Shared by every client so
/// none of them defines the controls or the status words itself: the controls, the readiness words and what each
/// word means, and the names of the central panes are fixed here and nowhere else, so desktop live-data and the
/// browser Command Center cannot drift apart.
///
/// <para>This control fixes meanings; it is not the session-start action (<c>RDC-OS-P74</c>) nor the region's
/// live data. A control with no live data behind it reads as <c>unavailable</c> — it is never faked, never
/// hidden, and never presented as running.</para>
///
/// <para><b>The change procedure, so a rename can only happen with the contract updated too.</b> A control, a
/// status word, or the <see cref="ContractVersion"/> changes here only, in one reviewed change that states what
/// changed and why. A surface reads its words from this contract through the projection — it does not carry a
/// copy — so a rename here is a rename everywhere, and a control that still carried the old words would simply
/// fail to compile. Bump <see cref="ContractVersion"/> on any meaning-changing event: once a release has shipped
/// a control's words, a future meaning is a new control, not a silent rewording.</para>
///
/// <para>The same file is mirrored into the Web Bridge (<c>renvator-web/rc/src/commandCenterContract.ts</c>)
/// and the readiness model (<c>rail_plan_checks/command_center_contract.py</c>), which the cross-surface golden —
/// vitest and pytest both reading the build-mirrored <c>golden-vectors.json</c> — keeps identical.</para>
/// </summary>
public static class CommandCenterSemanticContract
{
    /// <summary>The contract version, bumped only by a reviewed change that alters the meaning above.</summary>
    public const int ContractVersion = 1;

    /// <summary>The exact status words a surface displays, per readiness. Every client selects these from the
    /// projection so the common words cannot drift between surfaces; changing one is a reviewed contract change.</summary>
    public static readonly System.Collections.Generic.IReadOnlyDictionary<CommandCenterShellState, string> StatusWords = new System.Collections.Generic.Dictionary<CommandCenterShellState, string>
    {
        [CommandCenterShellState.NoLayout] = "NO LAYOUT",
        [CommandCenterShellState.NoRunningSession] = "NOT RUNNING",
        [CommandCenterShellState.SessionStarting] = "STARTING",
        [CommandCenterShellState.ActiveSimulation] = "SIMULATION",
        [CommandCenterShellState.ActivePhysical] = "LIVE",
        [CommandCenterShellState.Degraded] = "FEED DOWN",
        [CommandCenterShellState.AmbiguousSession] = "SEVERAL SESSIONS",
        [CommandCenterShellState.SessionEnded] = "ENDED",
    };

    /// <summary>What each status word means. Exactly these words and sentences are shown, never rephrased: a
    /// surface drawn in another culture or at another scale keeps the wording and translates it, it does not
    /// reinterpret it (the wording is the exact-semantic part of the contract).</summary>
    public static readonly System.Collections.Generic.IReadOnlyDictionary<CommandCenterShellState, string> Meanings = new System.Collections.Generic.Dictionary<CommandCenterShellState, string>
    {
        [CommandCenterShellState.NoLayout] = "Choose a layout to see its readiness and sessions.",
        [CommandCenterShellState.NoRunningSession] = "No operating session is running on this layout.",
        [CommandCenterShellState.SessionStarting] = "The operating session is starting or being joined.",
        [CommandCenterShellState.ActiveSimulation] = "An operating session is running its simulation.",
        [CommandCenterShellState.ActivePhysical] = "An operating session is running the physical railroad.",
        [CommandCenterShellState.Degraded] = "The railroad's live feed is not connected, so no live state is shown.",
        [CommandCenterShellState.AmbiguousSession] = "More than one operating session is running on this layout. Choose the one to open.",
        [CommandCenterShellState.SessionEnded] = "The operating session has ended. Its record is kept.",
    };

    /// <summary>The identifiers a ribbon cell is addressed by — its accessible name, its test handle, and its
    /// entry in the degradation evidence.</summary>
    public static class RibbonFields
    {
        /// <summary>
        /// These are addressing keys, not display text: each value is the cell's accessible name,
        /// test handle and degradation-evidence entry, so renaming one breaks every handle and
        /// record that uses the old string. The words a user reads come from StatusWords and
        /// Vocabulary.
        /// </summary>
        public const string Layout = "layout";
        public const string Session = "session";
        /// <summary>
        /// The railroad's clock cell. The host computer's clock has its own label in Vocabulary,
        /// and the summary there keeps the two from being compared by default.
        /// </summary>
        public const string RailroadClock = "railroadClock";
        public const string Role = "role";
        public const string Territory = "territory";
        public const string RuntimeMode = "runtimeMode";
        public const string AuthorityFeed = "authorityFeed";
        /// <summary>
        /// A new field must also be placed in All. Only All fixes the left-to-right position, and a
        /// constant left out of it has no place in that order.
        /// </summary>
        public const string SystemHealth = "systemHealth";

        /// <summary>The controls in their fixed order, left to right across the bar.</summary>
        public static readonly System.Collections.Generic.IReadOnlyList<string> All =
        [
            Layout, Session, RailroadClock, Role, Territory, RuntimeMode, AuthorityFeed, SystemHealth,
        ];
    }

    /// <summary>
    /// The seven central panes' exact names (<c>RDC-OS-P63</c>). The pane <em>content</em> is owned by the
    /// follow-on live-data panes; <c>RDC-OS-P62</c> supplies the names, their order, and an empty pane with the
    /// pane's accessible name intact — an empty region is never an error state.
    /// </summary>
    public static class Panes
    {
        /// <summary>
        /// Pane identifiers, in the same camelCase form as the ribbon fields. Each value is the
        /// pane's accessible name. An empty pane keeps that name, so an empty region still answers
        /// to it and is not an error.
        /// </summary>
        public const string LiveRailroad = "liveRailroad";
        public const string FlowPlan = "flowPlan";
        public const string CapacityAndConflicts = "capacityAndConflicts";
        public const string Exceptions = "exceptions";
        public const string CommunicationsAndCrew = "communicationsAndCrew";
        public const string CamerasAndTelemetry = "camerasAndTelemetry";
        /// <summary>
        /// Seven constants and seven entries in All. The summary's count and All must change
        /// together if a pane is added or removed.
        /// </summary>
        public const string RecordAndReplay = "recordAndReplay";

        /// <summary>The seven panes in their fixed order (Overlook §5.1).</summary>
        public static readonly System.Collections.Generic.IReadOnlyList<string> All =
        [
            LiveRailroad, FlowPlan, CapacityAndConflicts, Exceptions,
            CommunicationsAndCrew, CamerasAndTelemetry, RecordAndReplay,
        ];
    }

    /// <summary>The exact words the operator sees. They are part of the contract precisely because a translated
    /// or locale-formatted surface must keep <em>them</em>, not invent an equivalent — an operator switching
    /// surfaces learns one vocabulary.</summary>
    public static class Vocabulary
    {
        /// <summary>The surface, the session's command post — never <em>control</em>, which already names the
        /// CTC desk's operating room.</summary>
        public const string CommandCenter = "Command Center";

        /// <summary>The learned word a first encounter used, kept to be excluded.</summary>
        public const string ControlPanels = "Control Panels";

        /// <summary>
        /// The layout-authored surface. CtcPanel's summary keeps it distinct from the CTC desk, so
        /// the two names must not be merged or swapped.
        /// </summary>
        public const string LayoutPanel = "Layout panel";

        /// <summary>The CTC desk in the vocabulary a crew uses — the layout-authored surface is the Layout panel.</summary>
        public const string CtcPanel = "CTC panel";

        /// <summary>The session's operating role at an operating station.</summary>
        public const string RolePanel = "Role panel";

        /// <summary>The layout-authoring workstation, which keeps its own name.</summary>
        public const string LegacyPanelDesigner = "Legacy Panel Designer";

        /// <summary>The host clock's row label. Clocks are records, never comparable by default.</summary>
        public const string ClockOnHostingComputer = "On the hosting computer";
    }
}
