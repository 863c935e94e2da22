/*
 * Immutable records that carry a physical control session's state and track geometry;
 * System.Text.Json leaves the optional save and end-report data out when they are null.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Record equality compares the ImmutableArray members by their underlying array reference, so two
/// snapshots with equal contents in separate arrays are unequal.
/// </summary>
public sealed record PhysicalControlSnapshot(
    Guid MountId,
    Guid OrganizationId,
    Guid LayoutId,
    long CatalogRevision,
    long DefinitionRevision,
    Guid RuntimeId,
    Guid SessionId,
    long Revision,
    bool Active,
    bool OutputHeld,
    string HoldReason,
    ImmutableArray<PhysicalControlTrain> Trains,
    ImmutableArray<PhysicalControlTrackSection> TrackSections,
    PhysicalControlReceipt LastCommand,
    string Reason)
{
    public RuleNotificationSnapshot RuleNotifications { get; init; }

    /// <summary>
    /// Starting from Empty rather than a default ImmutableArray lets readers enumerate it without
    /// an exception when no blocks are set.
    /// </summary>
    public ImmutableArray<PhysicalControlBlock> MeasuredBlocks { get; init; } = ImmutableArray<PhysicalControlBlock>.Empty;

    public string CatalogReason { get; init; }

    /// <summary>
    /// Left out of serialized JSON whenever it is null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PhysicalSessionSaveSnapshot SessionSave { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PhysicalSessionEndReport EndReport { get; init; }

    public ImmutableArray<StepConfirmationObservation> StepConfirmations { get; init; } = ImmutableArray<StepConfirmationObservation>.Empty;
}

public sealed record PhysicalControlTrackSection(
    Guid EdgeId,
    string StartName,
    string EndName,
    double LengthMm);
