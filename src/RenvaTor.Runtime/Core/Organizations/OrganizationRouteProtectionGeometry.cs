/*
 * Three immutable records describe markers on a block: placed event markers with distance and
 * ramp, listed markers that carry a reason and may lack a reference or distance, and uploaded stop
 * or brake markers anchored at a sensor or a block end. JSON output omits optional properties when
 * they are null or false. The upload record's factories build either anchor form, and `IsValid`
 * checks the type, the distances and the anchor fields.
 */
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record OrganizationBlockEventMarker(
    int Index,
    string Type,
    Guid ReferenceId,
    double DistanceMm,
    double RampMm)
{
    /// <summary>
    /// Unlike the attributed properties below, this one is written even when null.
    /// </summary>
    public int? TravelEnd { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? MarkerId { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public OrganizationBlockMarkerReset? Reset { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Conditioned { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Alignment { get; init; }
    /// <summary>
    /// Falls back to "Head" when `Alignment` is null; being internal, default System.Text.Json
    /// settings do not serialize it.
    /// </summary>
    internal string TrainPoint { get => Alignment ?? "Head"; }
}

internal sealed record OrganizationBlockListedMarker(
    int Index,
    string Type,
    Guid? ReferenceId,
    double? DistanceMm,
    string Reason)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? MarkerId { get; init; }
}

// A brake or stop event anchored at a sensor or at a block end.
// The sensor form leaves `End` null and `AnchorKind` defaults to `sensor`.
internal sealed record OrganizationBlockStopMarkerUpload(
    string Type,
    Guid? ParentIndicatorId,
    double DistanceMm,
    double RampMm,
    string AnchorKind = OrganizationBlockStopMarkerUpload.SensorAnchor,
    int? End = null)
{
    internal const string SensorAnchor = "sensor";
    internal const string BlockEndAnchor = "blockEnd";

    internal bool IsBlockEnd => AnchorKind == BlockEndAnchor;

    // A block-end anchor carries no sensor; a sensor anchor carries a sensor
    // and no `End`.
    internal bool IsValid
    {
        get
        {
            if (Type != "stop" && Type != "brake")
                return false;
            // `IsFinite` is needed because NaN < 0 is false, so a NaN distance would otherwise
            // pass.
            if (!double.IsFinite(DistanceMm) || DistanceMm < 0d || !double.IsFinite(RampMm) || RampMm < 0d)
                return false;
            // Matching is ordinal and case-sensitive, so "Sensor" falls to `false`.
            return AnchorKind switch
            {
                SensorAnchor => ParentIndicatorId is { } sensor && sensor != Guid.Empty && End is null,
                BlockEndAnchor => ParentIndicatorId is null &&
                                  End is 1 or 2,
                _ => false
            };
        }
    }

    /// <summary>
    /// Does not reject `Guid.Empty`; `IsValid` does.
    /// </summary>
    internal static OrganizationBlockStopMarkerUpload Sensor(
        string type,
        Guid sensor,
        double distanceMm,
        double rampMm) =>
        new(type, sensor, distanceMm, rampMm);

    /// <summary>
    /// Any `end` is accepted here, but 3 makes `IsValid` false.
    /// </summary>
    internal static OrganizationBlockStopMarkerUpload AtBlockEnd(
        string type,
        int end,
        double distanceMm,
        double rampMm) =>
        new(type, null, distanceMm, rampMm, BlockEndAnchor, end);
}
