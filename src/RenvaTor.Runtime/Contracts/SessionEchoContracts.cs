namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Industry-spot catalogue. The simulation's local read model of the
/// levels museum's industry API, delivered down the level topic: layout shape, assigned Yard cars, the live record as
/// defaults, and revisions the UI rebases/blocks against. One immutable value, swappable wholesale when the control
/// plane republishes. Process-local - the catalogue is never authoritative on the wire or persisted; spots carry no
/// member-game coordinates or kinds (the member reports a placard only when the crew sights one).
/// </summary>
public sealed record IndustrySpotsSnapshot(
    Guid MountId,
    Guid OrganizationId,
    Guid LayoutId,
    long CatalogRevision,
    long DefinitionRevision,
    string LayoutName,
    System.Collections.Immutable.ImmutableArray<SimulationIndustrySite> Sites,
    System.Collections.Immutable.ImmutableArray<IndustrySpotDefinition> Spots,
    System.Collections.Immutable.ImmutableArray<string> CarTypes,
    bool EditingAvailable,
    string? EditingReason = null);
/// <summary>
/// Install-milestone outcome reporting wire contract, shared by crew and validator. The record
/// itself — read path, milestone names, and the settle poll — lives with the crew's reporter; the clicks-wanted
/// negotiation is consumed by the validator so both ends bind one definition.
/// </summary>
public static class InstallMilestonesProtocol
{
    /// <summary>
    /// A full literal path. ClicksWantedPath and ClicksPath repeat this prefix as their own
    /// literals, so changing it does not move them.
    /// </summary>
    public const string ReadPath = "/api/v1/install/milestones";

    /// <summary>
    /// Wire names compared as exact, case-sensitive strings. A new milestone must also be added to
    /// All, which fixes the ladder order readers show.
    /// </summary>
    public const string FirstSignIn = "first_sign_in";
    public const string FirstSession = "first_session";
    public const string FirstSimulatedMovement = "first_simulated_movement";
    /// <summary>
    /// Only this name and FirstSimulatedMovement count clicks; see CountsClicks.
    /// </summary>
    public const string FirstPhysicalMovement = "first_physical_movement";

    /// <summary>
    /// Wire states. IsState accepts exactly these three, so a new state needs adding there too, or
    /// readers treat it as unknown.
    /// </summary>
    public const string Waiting = "waiting";
    public const string Recorded = "recorded";
    public const string Refused = "refused";

    /// <summary>Upper bound on a milestone record body a reader will accept (10k clicks plus slack).</summary>
    public const int MaximumResponseBytes = 16 * 1024;

    /// <summary>The milestones shown and reported, in ladder order. Trial gates never appear: ownership is settled first.</summary>
    public static IReadOnlyList<string> All { get; } =
    [
        FirstSignIn, FirstSession, FirstSimulatedMovement, FirstPhysicalMovement,
    ];

    /// <summary>
    /// A constant pattern over strings is an ordinal, case-sensitive comparison. Null and any other
    /// spelling, such as "Recorded", return false.
    /// </summary>
    public static bool IsState(string? value) => value is Waiting or Recorded or Refused;

    /// <summary>Milestones whose click counter the crew reports to its backend when that counter is wanted.</summary>
    public static bool CountsClicks(string milestone) =>
        milestone is FirstSimulatedMovement or FirstPhysicalMovement;

    // First-run clicks-wanted negotiation (ownership-gated by the validator; the backend stores only the boolean).
    public const string ClicksWantedPath = "/api/v1/install/milestones/clicks-wanted";
    /// <summary>
    /// A sibling of ClicksWantedPath under the same prefix. The FirstRunClicksReport body names one
    /// milestone, and CountsClicks admits only the two movement milestones.
    /// </summary>
    public const string ClicksPath = "/api/v1/install/milestones/clicks";
    /// <summary>
    /// The record cap above, 16 * 1024 = 16384 bytes, is described as sized for this many clicks
    /// plus slack. Raising this without raising MaximumResponseBytes breaks that sizing.
    /// </summary>
    public const int MaximumClicks = 10_000;

    /// <summary>How long the first-run trial auth step waits for the backend's reply before proceeding, so a slow or
    /// unreachable install lookup never blocks the gate. Nothing counts unless the reply says wanted.</summary>
    public static readonly TimeSpan ClicksWantedWait = TimeSpan.FromSeconds(10);
}

/// <summary>
/// Backend's answer to a wanted query (per member): whether the backend runs the gate, the member's organization,
/// and its first-run milestone records. Failure (no/invalid session, unreachable backend) carries ErrorMessage.
/// The member counts and reports clicks only on wanted, from its first live session, until first physical movement
/// is recorded; a member that first signed in earlier follows their record's state.
/// </summary>
public sealed record FirstRunClicksWanted(
    bool Success,
    Guid? OrganizationId,
    System.Collections.Immutable.ImmutableArray<InstallMilestoneEntry> Milestones,
    System.Collections.Immutable.ImmutableArray<string> Wanted,
    string? ErrorMessage);

/// <summary>The crew's terminal click-count report for its own first session: its own shipped day-1 pair, and
/// only ever the backend run's own first-run record (the endpoint ignores anything else).</summary>
public sealed record FirstRunClicksReport(string Milestone, int? Clicks);

/// <summary>Backend's settle answer: Settled is false when the member has no first physical movement to settle on
/// (their fixed run predates the backend's first-run milestone ledger, or their name matched no live record).</summary>
public sealed record FirstRunClicksReceipt(bool Success, bool Settled, string? ErrorMessage);

/// <summary>One member milestone record. Milestone is a wire name, State a wire state (both plain strings so an
/// unknown future value still parses fail-silent); LayoutId is set only on simulated-movement recorded states.
/// Reason carries the screenshot-less-refusal reason slugs the backend adds
/// (no_primary_layout, no_attribution_link, rejected, not_eligible) over the unchanged 200 state=refused; unknown
/// slugs pass through verbatim (future new language flows through). Null and ignored when the state is not refused.</summary>
public sealed record InstallMilestoneEntry(
    string Milestone,
    DateTimeOffset OccurredAtUtc,
    Guid? LayoutId,
    string State,
    string? Reason);
