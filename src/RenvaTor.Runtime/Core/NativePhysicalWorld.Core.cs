/*
 * Declares the shared state of the physical world that the other partial parts read and change
 * under the gate. This covers the layout input, the occupancy engine, the train and consist maps,
 * the feedback store and the owners for freight, industry, inspection, mechanic and track work.
 * Each owned area keeps a saved revision counter next to its live data. The overall revision and
 * requiresSave track changes that still need saving. Constant field names label entries in the
 * operational data.
 */
namespace RenvaTor.Runtime.Core;

using System.Collections.Immutable;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;

/// <summary>Mutable generation-owned projection. Revision rolls forward;
/// saved/tick overwrite only during an accepted Restore.</summary>
internal sealed partial class NativePhysicalWorld
{
    private const int MaximumBootstrapConsists = 4096;
    private const int MaximumBootstrapMembers = 65536;
    private const string CabField = "nativePhysicalCabAssignments";
    private ImmutableArray<NativePhysicalCabIntention> cabIntentions = [];
    private int? compositeCapacitySeamBytes;
    private Action<Guid>? detectorAdvanced;
    private readonly Dictionary<Guid, string> pairEndings = [];
    /// <summary>
    /// Every stateful entry point in the automation part locks this object. Only a few projection
    /// helpers and the volatile block-exit read run without it.
    /// </summary>
    private readonly object gate;
    private readonly OrganizationRuntimeLayoutCapture input;
    private readonly NativeSessionScope scope;
    private readonly BlockOccupancyEngine occupancy;
    private BlockOccupancyTicker occupancyTicker;
    private readonly NativeMarkerContacts markerContacts;
    private readonly ImmutableHashSet<Guid> layoutObjects;
    private ConsistAddressRegistry registry;
    private ImmutableDictionary<Guid, NativeWorldConsist> consists;
    private ImmutableDictionary<Guid, KnownRestoreTrain> knownTrains;
    private ImmutableDictionary<TurnoutIdentity, RestoredTurnoutPlacement> restoredTurnouts;
    private SavedOperationalState? history;
    private readonly SavedLayoutStateRecord sourceRecord;
    private readonly DateTimeOffset initialOperationsTime;
    private readonly string rawOperationalData;
    private string? restoreFailure;
    /// <summary>
    /// Consumers order these values by train id so that rule input order is stable.
    /// </summary>
    private ImmutableDictionary<Guid, NativeWorldTrain> trains;
    /// <summary>
    /// InitializeAutomation parses this string as the automation history, and it must be a JSON
    /// object.
    /// </summary>
    private string operationalData;
    /// <summary>
    /// Incremented on every persistent automation or lock change, always alongside setting
    /// requiresSave.
    /// </summary>
    private long revision;
    private long savedRevision;
    private long lastTick;
    private NativeOccupancyChanges occupancyChanges = new(0, ImmutableHashSet<Guid>.Empty);
    private bool requiresSave;
    private bool attestationRequired;
    /// <summary>
    /// When set, DrainAbandonedMomentaries returns empty.
    /// </summary>
    private bool retired;
    private bool sourceRetained = true;
    private ImmutableArray<SavedConsistPositionRecovery> positionRecoveries;
    private NativePhysicalWorldCheckpoint? pending;
    private ImmutableHashSet<TurnoutIdentity> untrustedResetTurnouts = [];
    private long savedCalibrationRevision;
    /// <summary>
    /// The tuple keeps the data, trains and consists next to the result computed from them.
    /// </summary>
    private (string Data, ImmutableDictionary<Guid, NativeWorldTrain> Trains,
        ImmutableDictionary<Guid, NativeWorldConsist> Consists,
        ImmutableArray<NativeEnginelessTrain> Result)? enginelessCache;
    private long savedFormationRevision;
    private long savedFreightRevision;
    private NativeSimulationFreightState freightState;
    private FreightTrackProtection freightProtection = FreightTrackProtection.Empty;
    private NativePhysicalFreightGeometry? freightGeometry;
    private ImmutableArray<RestoredTrainPlacement> convertedPlacements = [];
    private ImmutableArray<(Guid JobId, SimulationGroundProtection Ground)> groundProtections;
    private ImmutableHashSet<Guid> groundAcceptanceTrains = [];
    private const string IndustryField = "nativeIndustry";
    private NativeSimulationIndustryState industryState;
    private long savedIndustryRevision;
    private const string InspectionField = "nativeInspection";
    private NativeInspectionWorkOwner inspection;
    private long savedInspectionRevision;
    private ImmutableDictionary<Guid, PhysicalFacingEvidence> facingEvidence
        = ImmutableDictionary<Guid, PhysicalFacingEvidence>.Empty;
    private ImmutableDictionary<Guid, PhysicalAppliedImport> appliedImports
        = ImmutableDictionary<Guid, PhysicalAppliedImport>.Empty;
    private const string MechanicField = "nativeMechanic";
    private const string UsageField = "nativeUsage";
    private NativeMechanicWorkOwner mechanicOwner;
    private long savedMechanicRevision;
    private readonly Dictionary<Guid, SourceTenureProof> trainWorldProofs = [];

    private BlockSharingFacts blockSharing;

    private readonly Dictionary<Guid, PassengerReservation> passengerReservations = [];

    private const string RosterField = "nativePhysicalRoster";
    /// <summary>
    /// CaptureAutomationInputs reads sensor and block detector readings from this store.
    /// </summary>
    private readonly SensorFeedbackStore feedback = new();
    private ImmutableArray<NativePhysicalRosterBinding> rosterBindings;
    private bool rosterMetadataDirty;

    private readonly Dictionary<Guid, PhysicalShuntingStep> shuntingSteps = [];
    private const string ShuntingStepDone = "done";
    private ImmutableArray<SavedSignalAspectState>? signalAspects;

    private const string TrackWorkField = "nativeTrackWork";
    private NativeTrackWorkOwner trackWork;
    private long savedTrackWorkRevision;
    /// <summary>
    /// Unioned with the track work owner's protected blocks when block facts are built, so both
    /// sets protect blocks.
    /// </summary>
    private ImmutableHashSet<Guid> savedProtectedBlockIds = [];
    private TrackWorkTrackProtection publishedTrackWorkProtection = TrackWorkTrackProtection.Empty;
    private ImmutableDictionary<Guid, string> trainSymbols = ImmutableDictionary<Guid, string>.Empty;
}
