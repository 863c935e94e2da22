using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Linq;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.Domain.RenvaTor.ConfigJson;

// ─────────────────────────────────────────────────────────────────────────────
// Turntable element config. Width/Height here are CELLS (whole-cell grid).
// TrackExits[i] is physical POSITION i; Enabled == does the track EXIST;
// OppositePosition == its diametric partner.
// ─────────────────────────────────────────────────────────────────────────────

public class TurntableConfig
{
    // ── Ring grid (whole cells) ──
    public int GridWidth { get; set; }
    public int GridHeight { get; set; }

    // ── DccEx ──────────────────────────────────────────────────────────────
    public int DigitalSystemId { get; set; }

    /// <summary>DccEx turntable address.</summary>
    public int DccAddress { get; set; }

    /// <summary>Consecutive decoder addresses this turntable occupies.</summary>
    public int DccAddressCount { get; set; } = 1;

    /// <summary>Sentinel for "currently position-unknown".</summary>
    public const int UnknownPosition = -1;

    /// <summary>Current physical position, or <see cref="UnknownPosition"/>.</summary>
    public int CurrentPosition { get; set; }

    /// <summary>Full-revolution duration.</summary>
    public int TurnTimeMs { get; set; }

    public int StepTimeMs { get; set; }

    public int SwitchTimeMs { get; set; }

    public TurntableImportedTiming? TrainControllerTiming { get; set; }

    /// <summary>
    /// Left out of the JSON when null, so a config without an exit map writes no exitMap key.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<TurntableExitMapping>? ExitMap { get; set; }

    public System.Guid? BridgeBlockId { get; set; }

    public string Mode { get; set; } = "Turntable";

    public string ControllerType { get; set; } = "Generic";

    // ── Orientation ────────────────────────────────────────────────────────
    /// <summary>
    /// "Horizontal" (top view) or "Vertical" (side view).
    /// </summary>
    public string Orientation { get; set; } = "Horizontal";

    // ── Track count (variable) ─────────────────────────────────────────────
    public int MaxTracks { get; set; } = 24;

    // ── Paternoster ────────────────────────────────────────────────────────
    /// <summary>One-way continuous circulation instead of a stop/go ring.</summary>
    public bool PaternosterEnabled { get; set; } = false;

    /// <summary>"Clockwise" or "Anticlockwise".</summary>
    public string PaternosterDirection { get; set; } = "Clockwise";

    public bool AutoTrackDirection { get; set; }

    public string? AutoTrackDirTrainDescriptor { get; set; }

    public TurntableFeedback? PositionFeedback { get; set; }

    public TurntableGenericOps? GenericOperations { get; set; }

    public ConditionTree? ConditionTree { get; set; }

    // ── Per-track exits (length == MaxTracks) ──────────────────────────────
    public List<TurntableTrackExit> TrackExits { get; set; } = new();

    /// <summary>Head-to-opposite segments across the ring CENTRE.</summary>
    public List<TurntableSegment> Segments { get; set; } = new();

    public List<TurntableTrackOrientation> TrackOrientations { get; set; } = new();

    public List<TurntableStallOrientationDefault> StallOrientationDefaults { get; set; } = new();

    public string SymbolContent { get; set; } = "Both";

    public List<Position> Positions { get; set; } = new();

    public List<string> ImportUnprovenFields { get; set; } = new();

    // ── Stored retype fields ───────────────────────────────────────────────
    public int? ImportedTrackCount { get; set; }

    public bool MotionDependentDisplay { get; set; }

    public bool HasHouse { get; set; }

    public string? PitColor { get; set; }

    public string? BridgeColor { get; set; }

    public string? ExitColor { get; set; }

    public MovableDeviceKind Kind { get; set; }

    public OrientationStrategy OrientationStrategy { get; set; }

    public AlignmentConfirmationMode? AlignmentConfirmationMode { get; set; }

    /// <summary>
    /// An explicit mode wins. Without one, configured position feedback implies Feedback, and no
    /// feedback falls back to Attestation.
    /// </summary>
    [JsonIgnore]
    public AlignmentConfirmationMode EffectiveAlignmentConfirmationMode =>
        AlignmentConfirmationMode ?? (PositionFeedback is null
            ? NorraTia.Domain.RenvaTor.ConfigJson.AlignmentConfirmationMode.Attestation
            : NorraTia.Domain.RenvaTor.ConfigJson.AlignmentConfirmationMode.Feedback);

    public double? BridgeLengthMm { get; set; }

    public double Track0OffsetDeg { get; set; }

    public int? StartupPositionIndex { get; set; }

    public string? Maerklin7686Mode { get; set; }

    public bool NeedsConfiguration { get; set; }

    /// <summary>
    /// The canonical movable-device model built from <see cref="TrackExits"/>.
    /// </summary>
    public IReadOnlyList<MovableTrack> GetMovableTracks() => TrackExits.Select(e => new MovableTrack(
        e.Position,
        e.HeadPositionIndex ?? e.Position,
        e.OppositePositionIndex ?? e.OppositePosition,
        e.Enabled,
        string.IsNullOrWhiteSpace(e.Name) ? null : e.Name,
        string.IsNullOrWhiteSpace(e.Facing) ? null : e.Facing)).ToList();

    /// <summary>
    /// Rebuilt from TrackExits on every read and kept out of the JSON. In the projection, a null
    /// HeadPositionIndex falls back to Position and a null OppositePositionIndex to
    /// OppositePosition. A blank Name or Facing becomes null.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<MovableTrack> Tracks => GetMovableTracks();

    /// <summary>
    /// Returns null when no track has this number. Otherwise returns the first other track whose
    /// head sits at this track's opposite position.
    /// </summary>
    public MovableTrack? GetOppositeTrack(int trackNumber)
    {
        // One snapshot serves both lookups.
        var tracks = GetMovableTracks();
        var track = tracks.FirstOrDefault(t => t.Number == trackNumber);
        return track is null ? null : tracks.FirstOrDefault(
            t => t.Number != trackNumber && t.HeadPositionIndex == track.OppositePositionIndex);
    }

    /// <summary>
    /// Validate a movable device. Returns human-readable failures; an empty list is valid.
    /// </summary>
    public IReadOnlyList<string> ValidateMovableDevice()
    {
        var failures = new List<string>();
        // Each exceeded limit (99 positions, 80 tracks) adds one failure. Checking continues, so
        // every problem is reported in one pass.
        if (Positions.Count > 99)
            failures.Add($"A movable device supports at most 99 positions; {Positions.Count} authored.");
        // Each repeated index is listed once. For example, indexes 1,1,1,2,2 report "1, 2".
        var duplicateIndexes = Positions.GroupBy(p => p.Index).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        if (duplicateIndexes.Count > 0)
            failures.Add("Duplicate position index(es): " + string.Join(", ", duplicateIndexes) + ".");
        if (TrackExits.Count > 80)
            failures.Add($"A movable device supports at most 80 tracks; {TrackExits.Count} authored.");

        // Two positions must never carry the same physical position number.
        var assignedSets = new Dictionary<int, int>();
        foreach (var position in Positions)
        {
            // A null, zero or negative number counts as unassigned and is skipped.
            if (position.PhysicalPositionNumber is { } physicalNumber and > 0)
            {
                // The first index to claim a number keeps it. Three positions sharing one number
                // give two failures. A repeat under the same index is not reported.
                if (assignedSets.TryGetValue(physicalNumber, out var earlierIndex)
                    && earlierIndex != position.Index)
                    failures.Add($"Positions {earlierIndex} and {position.Index} both carry physical position number {physicalNumber} — re-run Assign so every position carries a distinct physical position number.");
                else
                    assignedSets[physicalNumber] = position.Index;
            }
        }

        var tracks = GetMovableTracks();
        // A track whose head equals its opposite has no diametric partner.
        foreach (var track in tracks.Where(t => t.HeadPositionIndex == t.OppositePositionIndex))
            failures.Add($"Track {track.Number}: head and opposite reference the same position ({track.HeadPositionIndex}).");
        // Comparison is ordinal, so "forward" is refused. A null or blank facing counts as
        // unmarked and passes.
        foreach (var track in tracks.Where(t => t.Facing is not null
            && !string.Equals(t.Facing, "Forward", System.StringComparison.Ordinal)
            && !string.Equals(t.Facing, "Backward", System.StringComparison.Ordinal)))
            failures.Add($"Track {track.Number}: facing '{track.Facing}' is not a valid token (Forward/Backward, or unmarked).");

        // Reference checks run only when positions are authored. With no positions, any head or
        // opposite index passes here.
        if (Positions.Count > 0)
        {
            var authored = Positions.Select(p => p.Index).ToHashSet();
            foreach (var track in tracks)
            {
                if (!authored.Contains(track.HeadPositionIndex))
                    failures.Add($"Track {track.Number}: head position {track.HeadPositionIndex} is not an authored position.");
                if (!authored.Contains(track.OppositePositionIndex))
                    failures.Add($"Track {track.Number}: opposite position {track.OppositePositionIndex} is not an authored position — author it as a virtual position if there is no physical stall.");
            }
        }

        // Diametric-opposite invariant: the count of tracks whose opposite is not a
        // virtual position must be even.
        var virtualIndexes = Positions.Where(p => p.IsVirtual).Select(p => p.Index).ToHashSet();
        // Every projected track counts, enabled or not. Example: 5 tracks with one opposite a
        // virtual position leave 4 real-paired, which passes.
        var pairedTrackCount = tracks.Count(t => !virtualIndexes.Contains(t.OppositePositionIndex));
        if (pairedTrackCount % 2 != 0)
        {
            // Tracks whose opposite is virtual. The count appears in the message only when it is
            // non-zero.
            var virtualExcluded = tracks.Count - pairedTrackCount;
            failures.Add($"Total track count must be even (diametric-opposite invariant); {pairedTrackCount} real-paired"
                + (virtualExcluded > 0 ? $" ({virtualExcluded} virtual-escaped excluded)" : string.Empty)
                + ". Pair the odd track with a virtual position.");
        }

        return failures;
    }
}

/// <summary>
/// One entry per position. When the optional index projections are set, they override Position and
/// OppositePosition in the movable-track model.
/// </summary>
public class TurntableTrackExit
{
    /// <summary>Position index i (exit i ↔ track i). JSON key kept as "position".</summary>
    public int Position { get; set; }

    public string Name { get; set; } = string.Empty;

    /// <summary>The track EXISTS here. JSON key kept as "enabled".</summary>
    public bool Enabled { get; set; }

    /// <summary>Diametric partner position. JSON key kept as "oppositePosition".</summary>
    public int OppositePosition { get; set; }

    /// <summary>The track's bound element, if any.</summary>
    public System.Guid? TrackElementId { get; set; }

    /// <summary>Head-index projection; null means the position itself.</summary>
    public int? HeadPositionIndex { get; set; }

    /// <summary>Opposite-index projection; null means <see cref="OppositePosition"/>.</summary>
    public int? OppositePositionIndex { get; set; }

    /// <summary>Facing token: "Forward", "Backward", or unmarked.</summary>
    public string? Facing { get; set; }

    /// <summary>
    /// Initialized empty, so an exit without operations in its JSON keeps an empty list.
    /// </summary>
    public List<ElementOperation> Operations { get; set; } = new();
}

public class TurntableSegment
{
    public int BeginPosition { get; set; }

    public int EndPosition { get; set; }

    public string Name { get; set; } = string.Empty;
}

/// <summary>
/// Role defaults to "Reached" when the JSON omits it.
/// </summary>
public class TurntableFeedbackContact
{
    public int DigitalSystemId { get; set; }

    public int Address { get; set; }

    public string Role { get; set; } = "Reached";
}

public class TurntableFeedback
{
    /// <summary>Feedback-Indicator source.</summary>
    public System.Guid? FeedbackIndicatorId { get; set; }

    /// <summary>Physical-bank base address.</summary>
    public int FeedbackAddress { get; set; }

    /// <summary>Number of bank addresses.</summary>
    public int FeedbackAddressCount { get; set; }

    public System.Guid? BridgeOccupancyIndicatorId { get; set; }

    public System.Guid? FeedbackControlOwnerId { get; set; }

    public int FeedbackId { get; set; }

    /// <summary>Every position LED contact.</summary>
    public List<TurntableFeedbackContact> LedContacts { get; set; } = new();

    public System.Guid? ReachedIndicatorId { get; set; }
}

/// <summary>Ordered generic operation rows of a turntable.</summary>
public class TurntableGenericOps
{
    /// <summary>
    /// Each list keeps its row order as authored. Every list starts empty rather than null.
    /// </summary>
    public List<ElementOperation> Stop { get; set; } = new();

    public List<ElementOperation> TurnCcw { get; set; } = new();

    public List<ElementOperation> TurnCw { get; set; } = new();

    public List<ElementOperation> MoveCcw { get; set; } = new();

    public List<ElementOperation> MoveCw { get; set; } = new();

    public List<ElementOperation> StepPrev { get; set; } = new();

    public List<ElementOperation> StepNext { get; set; } = new();

    public List<ElementOperation> GoCcw { get; set; } = new();

    public List<ElementOperation> GoCw { get; set; } = new();
}

public class TurntableTrackOrientation
{
    public int TrackNumber { get; set; }

    public System.Guid? EnabledTrainsDescriptionId { get; set; }
}

public class TurntableStallOrientationDefault
{
    public System.Guid TrainDescriptionId { get; set; }

    public int TrackNumber { get; set; }

    public TrainFacing Approach { get; set; }
}

/// <summary>One logical-to-physical exit mapping entry. JSON key
/// kept as "exitMap". Distinct from the TrackExits track order.</summary>
public class TurntableExitMapping
{
    /// <summary>Logical exit number. JSON key kept as "exit".</summary>
    public int Exit { get; set; }

    /// <summary>Physical track number this exit maps to (−1 = unmapped). JSON key kept as "track".</summary>
    public int Track { get; set; } = -1;
}
