/*
 * An immutable record holding the startup state of a physical layout session, meant for
 * serialization with System.Text.Json. The core identifiers, revisions, counts and policies are
 * required positional values. Optional sections are set through init properties.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

public sealed record PhysicalStartupSnapshot(
    Guid MountId, Guid OrganizationId, Guid LayoutId, long CatalogRevision, long DefinitionRevision,
    Guid RuntimeId, Guid SessionId, long Revision, string Phase, bool OwnsRuntime, bool MovementHeld,
    long SavedStateRevision, int RestoredTrains, int RestoredConsists, int UnconfirmedManualTurnouts,
    string StateStartupPolicy, string DeviceResetPolicy, ImmutableArray<string> HoldReasons,
    PhysicalStartupResetProgress Reset, string Reason)
{
    public SimulationClockSnapshot? Clock { get; init; }
    public EpisodeContextSnapshot? Episode { get; init; }
    public PhysicalAutomationSnapshot? Automation { get; init; }
    public string? CatalogReason { get; init; }
    /// <summary>
    /// Initialized to Empty, so a snapshot built without setting this property still enumerates as
    /// an empty list rather than as a default ImmutableArray, which throws when enumerated. The
    /// same holds for the three arrays below.
    /// </summary>
    public ImmutableArray<PhysicalStartupLocomotive> Roster { get; init; } = ImmutableArray<PhysicalStartupLocomotive>.Empty;
    public ImmutableArray<PhysicalStartupConnection> Connections { get; init; } = ImmutableArray<PhysicalStartupConnection>.Empty;
    public ImmutableArray<PhysicalStartupBlock> Blocks { get; init; } = ImmutableArray<PhysicalStartupBlock>.Empty;
    public ImmutableArray<PhysicalStartupTrain> Trains { get; init; } = ImmutableArray<PhysicalStartupTrain>.Empty;
    public string? TrackPowerBasis { get; init; }
    /// <summary>
    /// Left out of the JSON when null, unlike Clock or CatalogReason, which are written as explicit
    /// nulls.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PhysicalSessionEndReport? EndReport { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TrainStartingPositionReport? StartingPositions { get; init; }
}
