/*
 * Reports what survived the end of a throttle session: the report record carries rows of
 * obligations that were not released, and the protocol class checks rows against a closed set of
 * cause codes and field limits. It also ties the AllStopped flag to whether any row leaves a stop
 * unconfirmed.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>Bounded list of safety obligations that still survived a throttle ending.</summary>
public sealed record PhysicalSessionEndReport(bool AllStopped, ImmutableArray<PhysicalSessionEndItem> NotReleased)
{
    public const int MaximumItems = 64;

    /// <summary>
    /// Joins row texts with single spaces, so an empty list yields an empty string.
    /// </summary>
    public string Summary() => string.Join(" ", NotReleased.Select(row => row.Text));
}

/// <summary>One survived control or signal, with exact names and service reason.</summary>
public sealed record PhysicalSessionEndItem(
    string Cause,
    Guid? TrainId,
    string Subject,
    int? Address,
    Guid? ConnectionId,
    string Text)
{
    public const int MaximumTextLength = 480;
}

/// <summary>Closed causes and validators for ending ownership without inventing stopped or powered state.</summary>
public static class PhysicalSessionEndProtocol
{
    public const string DecoderHeldElsewhere = "end_decoder_held_by_another_throttle";
    public const string StopRefused = "end_stop_refused";
    public const string StopUnconfirmed = "end_stop_unconfirmed";
    public const string CabReleaseUnconfirmed = "end_cab_release_unconfirmed";
    public const string SignalDangerUnconfirmed = "end_signal_danger_unconfirmed";
    public const string EndedWithItems = "end_completed_with_items_not_released";

    /// <summary>
    /// Accepts five of the six constants; EndedWithItems is not a row cause.
    /// </summary>
    public static bool IsCause(string? value) => value is DecoderHeldElsewhere or StopRefused or StopUnconfirmed or
        CabReleaseUnconfirmed or SignalDangerUnconfirmed;

    /// <summary>
    /// A null report passes. The literals 64 and 480 match MaximumItems and MaximumTextLength. Ids
    /// may be null but not Guid.Empty. AllStopped must be true exactly when no row has a
    /// stop-leaving cause, so a report whose only row is SignalDangerUnconfirmed needs AllStopped
    /// true.
    /// </summary>
    public static bool Valid(PhysicalSessionEndReport? value) => value is null ||
        !value.NotReleased.IsDefault && value.NotReleased.Length <= 64 &&
        value.NotReleased.All(row => row is not null && IsCause(row.Cause) &&
            !string.IsNullOrWhiteSpace(row.Text) && row.Text.Length <= 480 && !string.IsNullOrWhiteSpace(row.Subject) &&
            row.TrainId != Guid.Empty &&
            row.ConnectionId != Guid.Empty &&
            (row.Address is null || (row.Address is >= 1 and <= 10239)) &&
            !row.Text.Contains('—') && !row.Text.Contains('–')) &&
        value.AllStopped == !value.NotReleased.Any(row => LeavesStopUnconfirmed(row.Cause));

    /// <summary>
    /// Only the stop and cab-release causes count; decoder-held and signal-danger rows do not.
    /// </summary>
    public static bool LeavesStopUnconfirmed(string? cause) => cause is StopRefused or StopUnconfirmed or CabReleaseUnconfirmed;

    /// <summary>
    /// Returns false for a null report.
    /// </summary>
    public static bool Names(PhysicalSessionEndReport? value, Guid trainId) => value is not null &&
        value.NotReleased.Any(row => row.TrainId == trainId);
}
