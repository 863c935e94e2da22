using System;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

/// <summary>One route-built turntable align hold awaiting alignment attestation plus TTL.</summary>
public sealed class TurntableAlignRequestRow
{
    /// <summary>Server-issued request id — MarkAligned target.</summary>
    public Guid RequestId { get; init; }

    /// <summary>Turntable node GUID.</summary>
    public string NodeGuid { get; init; } = string.Empty;

    /// <summary>Resolved device label, or the generic "Turntable".</summary>
    public string DeviceLabel { get; init; } = string.Empty;

    /// <summary>One-based wire index of the target position.</summary>
    public int TargetPositionIndex { get; init; }

    /// <summary>"Position n", or "position unknown" for a non-positive index.</summary>
    public string TargetPositionText { get; init; } = string.Empty;

    /// <summary>Server lifecycle label.</summary>
    public string State { get; init; } = string.Empty;

    /// <summary>Initiator role copy for chrome.</summary>
    public string RequestedByRole { get; init; } = string.Empty;

    /// <summary>The proving route id, if any.</summary>
    public string RouteId { get; init; } = string.Empty;

    /// <summary>TTL or expired literal.</summary>
    public string Ttl { get; init; } = string.Empty;

    /// <summary>True once the expiry is at or before the supplied time.</summary>
    public bool IsExpired { get; init; }

    /// <summary>
    /// True when the hold names a route id,
    /// same contract as <see cref="SwitchRequestRow.IsHeld"/>.
    /// </summary>
    public bool IsHeld { get; init; }

    /// <summary>MarkAligned is always offered.</summary>
    public bool CanAttest => true;

    /// <summary>
    /// Projects one snapshot entry. <paramref name="now"/> is supplied by the VM so
    /// the TTL label is deterministic in tests. <paramref name="nodeLabelResolver"/>
    /// maps a node GUID to a screen label. A blank GUID or an unresolved label
    /// falls back to a neutral generic placeholder.
    /// </summary>
    public static TurntableAlignRequestRow From(
        TurntableAlignRequestItem item,
        DateTimeOffset now,
        Func<string, string?>? nodeLabelResolver = null)
    {
        // Unlike the turnout row, there is no control type here, so no manual flag is derived.
        ArgumentNullException.ThrowIfNull(item);

        return new TurntableAlignRequestRow
        {
            RequestId = item.RequestId,
            NodeGuid = item.NodeGuid,
            DeviceLabel = ResolveLabel(item.NodeGuid, nodeLabelResolver),
            TargetPositionIndex = item.TargetPositionIndex,
            TargetPositionText = FormatPosition(item.TargetPositionIndex),
            State = item.State,
            RequestedByRole = item.RequestedByRole,
            RouteId = item.RouteId,
            IsExpired = item.ExpiresAt is { } exp && exp <= now,
            IsHeld = !string.IsNullOrWhiteSpace(item.RouteId),
            Ttl = FormatTtl(item.ExpiresAt, now),
        };
    }

    private static string FormatPosition(int wireIndex)
        => wireIndex <= 0 ? "position unknown" : $"Position {wireIndex}";

    /// <summary>
    /// now comes from the caller, so tests can pin the countdown text.
    /// </summary>
    private static string FormatTtl(DateTimeOffset? expiresAt, DateTimeOffset now)
    {
        if (expiresAt is null)
        {
            return "no expiry";
        }

        var remaining = expiresAt.Value - now;
        // The format matches the turnout row: 2 h 0 min 9 s gives "2:00:09", and 4 min 30 s gives
        // "4:30". Sub-second remainders truncate to "0:00" before the row turns expired.
        return remaining <= TimeSpan.Zero
            ? "expired"
            : remaining.TotalHours >= 1
                ? $"{(int)remaining.TotalHours}:{remaining.Minutes:D2}:{remaining.Seconds:D2}"
                : $"{(int)remaining.TotalMinutes}:{remaining.Seconds:D2}";
    }

    // Blank GUID or unresolved label → neutral generic placeholder.
    private static string ResolveLabel(string nodeGuid, Func<string, string?>? resolver)
        => string.IsNullOrWhiteSpace(nodeGuid)
            ? "Turntable"
            : resolver?.Invoke(nodeGuid) is { } resolved && !string.IsNullOrWhiteSpace(resolved)
                ? resolved
                : "Turntable";
}
