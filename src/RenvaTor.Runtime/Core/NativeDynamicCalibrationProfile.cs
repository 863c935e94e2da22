/*
 * Holds one dynamic-calibration profile as an immutable record that is built through a single
 * constructor and taken apart by a matching Deconstruct. System.Text.Json deserializes through
 * that one public constructor, binding each JSON property to the parameter of the same name. Every
 * member except BaselineIdentity is marked required, so a payload missing any of them throws
 * instead of falling back to a default. The properties are init-only, so changed copies come from
 * `with` expressions rather than mutation.
 */
using System;
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core;

// The JSON shape of one dynamic-calibration profile: the measured speed of a formation through one
// zone in one direction, with the zone, command and observation details it was captured under.
// Unknown JSON members are rejected.
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeDynamicCalibrationProfile
{
    /// <summary>
    /// The parameters run in the same order as the Deconstruct outputs, so adding a member means
    /// updating both signatures and both blocks of assignments together. BaselineIdentity defaults
    /// to null, so both callers and JSON payloads can leave it out and the constructor still binds.
    /// </summary>
    public NativeDynamicCalibrationProfile(string FormationHash, string ZoneKey, string CommandHash, bool Forward, double EwmaMmPerSec, double FloorMmPerSec, long Count, System.Collections.Immutable.ImmutableArray<double> RecentMmPerSec, System.Collections.Immutable.ImmutableArray<Guid> AttributedLocomotiveIds, System.Collections.Immutable.ImmutableArray<NativeDynamicCalibrationUnit> Members, System.Collections.Immutable.ImmutableArray<NativeManualUnitCommand> Commands, int RequestedLeadStep, int ActualLeadStep, double BaselineMmPerSec, string BaselineSource, System.Collections.Immutable.ImmutableArray<Guid> ZoneEdgeIds, System.Collections.Immutable.ImmutableArray<Guid> ZoneNodeIds, double ZoneDistanceMm, string Grade, DateTimeOffset LastStartUtc, DateTimeOffset LastEndUtc, double LastElapsedSeconds, Guid RuntimeId, long CommandGeneration, DateTimeOffset LastObservedUtc, string? BaselineIdentity = null)
    {
        // Each parameter has the same name as its property, so `this.` is the only thing telling
        // them apart. Without it, every line would assign the parameter to itself and leave the
        // property unset.
        this.FormationHash = FormationHash;
        this.ZoneKey = ZoneKey;
        this.CommandHash = CommandHash;
        this.Forward = Forward;
        this.EwmaMmPerSec = EwmaMmPerSec;
        this.FloorMmPerSec = FloorMmPerSec;
        this.Count = Count;
        this.RecentMmPerSec = RecentMmPerSec;
        this.AttributedLocomotiveIds = AttributedLocomotiveIds;
        this.Members = Members;
        this.Commands = Commands;
        this.RequestedLeadStep = RequestedLeadStep;
        this.ActualLeadStep = ActualLeadStep;
        this.BaselineMmPerSec = BaselineMmPerSec;
        this.BaselineSource = BaselineSource;
        this.ZoneEdgeIds = ZoneEdgeIds;
        this.ZoneNodeIds = ZoneNodeIds;
        this.ZoneDistanceMm = ZoneDistanceMm;
        this.Grade = Grade;
        this.LastStartUtc = LastStartUtc;
        this.LastEndUtc = LastEndUtc;
        this.LastElapsedSeconds = LastElapsedSeconds;
        this.RuntimeId = RuntimeId;
        this.CommandGeneration = CommandGeneration;
        this.LastObservedUtc = LastObservedUtc;
        this.BaselineIdentity = BaselineIdentity;
    }

    /// <summary>
    /// JsonRequired only checks that the property is present in the payload. An explicit JSON null
    /// is not rejected by this attribute on its own.
    /// </summary>
    [JsonRequired]
    public string FormationHash { get; init; }
    [JsonRequired]
    public string ZoneKey { get; init; }
    [JsonRequired]
    public string CommandHash { get; init; }
    [JsonRequired]
    public bool Forward { get; init; }
    [JsonRequired]
    public double EwmaMmPerSec { get; init; }
    [JsonRequired]
    public double FloorMmPerSec { get; init; }
    [JsonRequired]
    public long Count { get; init; }
    /// <summary>
    /// Record equality compares ImmutableArray members with ImmutableArray's own Equals, which
    /// checks whether the underlying array instance is the same. Two profiles with identical array
    /// contents read separately therefore compare unequal.
    /// </summary>
    [JsonRequired]
    public System.Collections.Immutable.ImmutableArray<double> RecentMmPerSec { get; init; }
    [JsonRequired]
    public System.Collections.Immutable.ImmutableArray<Guid> AttributedLocomotiveIds { get; init; }
    [JsonRequired]
    public System.Collections.Immutable.ImmutableArray<NativeDynamicCalibrationUnit> Members { get; init; }
    [JsonRequired]
    public System.Collections.Immutable.ImmutableArray<NativeManualUnitCommand> Commands { get; init; }
    [JsonRequired]
    public int RequestedLeadStep { get; init; }
    [JsonRequired]
    public int ActualLeadStep { get; init; }
    [JsonRequired]
    public double BaselineMmPerSec { get; init; }
    [JsonRequired]
    public string BaselineSource { get; init; }
    // --- Zone provenance ---------------------------------------------------------------------------
    [JsonRequired]
    public System.Collections.Immutable.ImmutableArray<Guid> ZoneEdgeIds { get; init; }
    [JsonRequired]
    public System.Collections.Immutable.ImmutableArray<Guid> ZoneNodeIds { get; init; }
    [JsonRequired]
    public double ZoneDistanceMm { get; init; }
    [JsonRequired]
    public string Grade { get; init; }
    // --- The observation window ----------------------------------------------------------------------
    [JsonRequired]
    public DateTimeOffset LastStartUtc { get; init; }
    /// <summary>
    /// LastElapsedSeconds is stored exactly as given. Nothing here derives it from LastStartUtc and
    /// LastEndUtc or checks it against them.
    /// </summary>
    [JsonRequired]
    public DateTimeOffset LastEndUtc { get; init; }
    [JsonRequired]
    public double LastElapsedSeconds { get; init; }
    [JsonRequired]
    public Guid RuntimeId { get; init; }
    [JsonRequired]
    public long CommandGeneration { get; init; }
    /// <summary>
    /// DateTimeOffset keeps whatever offset it was built or deserialized with. The Utc suffix in
    /// these names is not enforced by the record.
    /// </summary>
    [JsonRequired]
    public DateTimeOffset LastObservedUtc { get; init; }
    // Omitted from JSON when null.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BaselineIdentity { get; init; }

    /// <summary>
    /// Enables positional deconstruction such as `var (formationHash, zoneKey, ...) = profile;`,
    /// which needs all 26 targets, with discards allowed for unwanted ones. The outputs follow
    /// constructor order, so reordering either list silently swaps values that share a type, such
    /// as the four Guid arrays or the double speeds.
    /// </summary>
    public void Deconstruct(out string FormationHash, out string ZoneKey, out string CommandHash, out bool Forward, out double EwmaMmPerSec, out double FloorMmPerSec, out long Count, out System.Collections.Immutable.ImmutableArray<double> RecentMmPerSec, out System.Collections.Immutable.ImmutableArray<Guid> AttributedLocomotiveIds, out System.Collections.Immutable.ImmutableArray<NativeDynamicCalibrationUnit> Members, out System.Collections.Immutable.ImmutableArray<NativeManualUnitCommand> Commands, out int RequestedLeadStep, out int ActualLeadStep, out double BaselineMmPerSec, out string BaselineSource, out System.Collections.Immutable.ImmutableArray<Guid> ZoneEdgeIds, out System.Collections.Immutable.ImmutableArray<Guid> ZoneNodeIds, out double ZoneDistanceMm, out string Grade, out DateTimeOffset LastStartUtc, out DateTimeOffset LastEndUtc, out double LastElapsedSeconds, out Guid RuntimeId, out long CommandGeneration, out DateTimeOffset LastObservedUtc, out string? BaselineIdentity)
    {
        // Every output is copied straight from its property. The ImmutableArray values are copied
        // as structs that share the same underlying array, so no element is duplicated.
        FormationHash = this.FormationHash;
        ZoneKey = this.ZoneKey;
        CommandHash = this.CommandHash;
        Forward = this.Forward;
        EwmaMmPerSec = this.EwmaMmPerSec;
        FloorMmPerSec = this.FloorMmPerSec;
        Count = this.Count;
        RecentMmPerSec = this.RecentMmPerSec;
        AttributedLocomotiveIds = this.AttributedLocomotiveIds;
        Members = this.Members;
        Commands = this.Commands;
        RequestedLeadStep = this.RequestedLeadStep;
        ActualLeadStep = this.ActualLeadStep;
        BaselineMmPerSec = this.BaselineMmPerSec;
        BaselineSource = this.BaselineSource;
        ZoneEdgeIds = this.ZoneEdgeIds;
        ZoneNodeIds = this.ZoneNodeIds;
        ZoneDistanceMm = this.ZoneDistanceMm;
        Grade = this.Grade;
        LastStartUtc = this.LastStartUtc;
        LastEndUtc = this.LastEndUtc;
        LastElapsedSeconds = this.LastElapsedSeconds;
        RuntimeId = this.RuntimeId;
        CommandGeneration = this.CommandGeneration;
        LastObservedUtc = this.LastObservedUtc;
        BaselineIdentity = this.BaselineIdentity;
    }
}
