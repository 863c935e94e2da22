namespace NorraTia.RenvaTor.Contracts;

/// <summary>
/// The cross-surface semantics of the five public command kinds — one row per kind, so no client invents
/// dedupe, the final state a kind can reach, or deadline semantics (the desktop ports <c>CommandLifecycleLedger</c>,
/// <c>accepted pending evidence != success</c>, <c>RDC-OS-P38</c>–<c>P41</c> / <c>P42</c>–<c>P43</c>).
///
/// <para><b>The change procedure, so a semantic cannot drift against this contract.</b> Adding a public command
/// kind, changing a kind's dedupe, its reachable final states, or deadline basis, changing a state's user-facing
/// wording, or changing <see cref="ContractVersion"/> is a <em>breaking protocol event and one reviewed contract
/// change</em>: it updates this file and its two build mirrors in the SAME commit — the Web Bridge mirror
/// (<c>renvator-web/rc/src/commandLifecycleContract.ts</c>) and the readiness mirror
/// (<c>rail_plan_checks/command_lifecycle_contract.py</c>). The cross-surface golden — vitest and pytest both
/// reading the build-mirrored <c>golden-vectors.json</c>, and Rust building the OS-6 table from it — fails
/// closed on any divergence, so every client derives the same table rather than restating it, and a change
/// that left one copy behind could not land. It is never "the same as the desktop's" unnamed copy — and
/// downstream work (NX-16 graph/forecast telemetry, the desired-state failure map) must not proceed from a
/// state this file does not name. The turnout kind stays modelled-only in the desktop runtime; that does not
/// change — it is <see cref="CommandKindDeclaration.AdaptersAttached"/>, and flipping it is a second, named
/// contract change, not the side effect of wiring a panel.</para>
///
/// <para>The same file is mirrored into the Web Bridge and the readiness model, which the cross-surface golden
/// keeps identical — see <c>command_center_contract.py</c> for the machine check and <c>RDC-OS-P61</c> for the
/// shape the mirrors follow.</para>
/// </summary>
public static class CommandLifecycleContract
{
    /// <summary>Bumped only by the reviewed change above; once a release has shipped a kind's wording, a future
    /// meaning is a new kind, not a silent rewording.</summary>
    public const int ContractVersion = 1;

    /// <summary>
    /// The per-kind declarations, keyed by the wire kind string. A kind is absent from the table until it has
    /// a declaration here.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyDictionary<string, CommandKindDeclaration> Declarations =
        new System.Collections.Generic.Dictionary<string, CommandKindDeclaration>(System.StringComparer.Ordinal)
        {
            [Kinds.RouteRequest] = new(
                Kinds.RouteRequest, CommandDeduplication.SameRequestOnce,
                CommandEvidenceKind.RouteLinedAndLocked, CommandDeadlineBasis.RouteTurnouts),
            [Kinds.RouteCancel] = new(
                Kinds.RouteCancel, CommandDeduplication.SameRequestOnce,
                CommandEvidenceKind.Committed, CommandDeadlineBasis.Admission),
            [Kinds.SignalHold] = new(
                Kinds.SignalHold, CommandDeduplication.SameRequestOnce,
                CommandEvidenceKind.Committed, CommandDeadlineBasis.Admission),
            [Kinds.SignalRelease] = new(
                Kinds.SignalRelease, CommandDeduplication.SameRequestOnce,
                CommandEvidenceKind.Committed, CommandDeadlineBasis.Admission),
            [Kinds.TurnoutThrow] = new(
                Kinds.TurnoutThrow, CommandDeduplication.SameRequestOnce,
                CommandEvidenceKind.TurnoutPositionConfirmed, CommandDeadlineBasis.TurnoutAnswer),
        };

    /// <summary>The exact words a client shows for each state — the user-visible half of "view semantics": a
    /// surface in any language preserves the words, not only the color.</summary>
    public static readonly System.Collections.Generic.IReadOnlyDictionary<CommandLifecycleState, string> StateWords =
        new System.Collections.Generic.Dictionary<CommandLifecycleState, string>
        {
            [CommandLifecycleState.Requested] = "Requested",
            [CommandLifecycleState.Pending] = "Pending",
            [CommandLifecycleState.Confirmed] = "Confirmed",
            [CommandLifecycleState.Refused] = "Refused",
            [CommandLifecycleState.Failed] = "Failed",
            [CommandLifecycleState.TimedOut] = "Timed out",
        };

    /// <summary>
    /// The canonical reason for any failed answer naming a reused request key — wording only. The receivers'
    /// authoritative text is the shipped desktop's and must not drift (the PLC runtime continuity REC's
    /// native <c>Reason</c> is exactly this string); the Web Bridge declares this exact text for its
    /// standalone HTTP receipt-conflict answer (<c>renvator-web/rc/src/server.ts</c>), pinned by
    /// contract parity. Presentation-only, so the blueprint golden vectors are untouched.
    /// </summary>
    public const string KeyReusedReason = "This request id was already used for a different request.";

    /// <summary>
    /// The canonical "operating computer not reporting" wording (<c>RDC-OS-P68</c>) — the sixth honest
    /// station-failure wording beside fifth's <c>stage_init_failed</c> words. One source of words, emitted by
    /// every surface (the Conductor readiness panel, the Web Bridge's collision reason, presentation tables),
    /// not a per-UI rewording; changing it is this contract's one named event. The readiness cause reason
    /// (<c>host_not_reporting</c>, <c>PanelDesignerSessionService.VocabularyVersion</c> 2) is consumer-specific
    /// on the native side and is NOT pinned here.
    /// </summary>
    public const string HostNotReporting = "Waiting: the computer hosting this session is not reporting.";

    /// <summary>The closed vocabulary of kind strings — the single declaration both mirrors test against.</summary>
    public static class Kinds
    {
        /// <summary>
        /// These are the keys of Declarations, which compares ordinally, so case matters:
        /// "RouteRequest" finds no row. Each declaration repeats its own key as its first argument,
        /// and the two must stay equal.
        /// </summary>
        public const string RouteRequest = "routeRequest";
        public const string RouteCancel = "routeCancel";
        public const string SignalHold = "signalHold";
        public const string SignalRelease = "signalRelease";
        /// <summary>
        /// TurnoutThrow is the only kind settled by turnout-position evidence against a
        /// turnout-answer deadline. RouteRequest alone needs a lined-and-locked route. The other
        /// three settle on Committed evidence with an Admission deadline.
        /// </summary>
        public const string TurnoutThrow = "turnoutThrow";

        /// <summary>
        /// Exactly the five keys of Declarations. A kind added here without a Declarations row has
        /// no dedupe, evidence or deadline, and indexing Declarations with it throws
        /// KeyNotFoundException.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<string> All =
            [RouteRequest, RouteCancel, SignalHold, SignalRelease, TurnoutThrow];
    }

    /// <summary>
    /// The deadline margins <c>RDC-OS-P43</c> pinned: 10s over remote TCP (the underlying session I/O is
    /// five seconds), 15s over the Web Bridge HTTP hop (the underlying route-command I/O is ten seconds).
    /// Two named constants, not one generic deadline: the losing constant cannot quietly become the value
    /// of every surface.
    /// </summary>
    public static class TransportMargins
    {
        /// <summary>
        /// This is static readonly because TimeSpan cannot be const. Ten seconds is twice the
        /// five-second session I/O the summary names, leaving five seconds over one full I/O wait.
        /// </summary>
        public static readonly System.TimeSpan InProcess = System.TimeSpan.FromSeconds(10);
        /// <summary>
        /// Fifteen seconds is the ten-second route-command I/O plus the same five seconds of
        /// headroom the other margin keeps over its own I/O.
        /// </summary>
        public static readonly System.TimeSpan WebToHost = System.TimeSpan.FromSeconds(15);
    }
}
