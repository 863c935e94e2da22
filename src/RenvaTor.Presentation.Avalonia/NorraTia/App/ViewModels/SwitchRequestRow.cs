using System;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

/// <summary>
/// One route-built hold awaiting guard attestation, with its TTL. Built from
/// the server's read-only <see cref="SwitchRequestItem"/> snapshot.
/// </summary>
public sealed class SwitchRequestRow
{
    /// <summary>The server-issued request id.</summary>
    public Guid RequestId { get; init; }

    /// <summary>The turnout's node GUID.</summary>
    public string NodeGuid { get; init; } = string.Empty;

    /// <summary>Display label — resolved from the node GUID, or the generic "Turnout".</summary>
    public string TurnoutLabel { get; init; } = string.Empty;

    /// <summary>The desired position from the server snapshot.</summary>
    public string TargetPosition { get; init; } = string.Empty;

    /// <summary>The server-reported lifecycle state.</summary>
    public string State { get; init; } = string.Empty;

    /// <summary>The initiator role the server recorded.</summary>
    public string RequestedByRole { get; init; } = string.Empty;

    /// <summary>The proving route id.</summary>
    public string RouteId { get; init; } = string.Empty;

    /// <summary>The control type supplied by the caller, e.g. "Manual".</summary>
    public string ControlType { get; init; } = string.Empty;

    /// <summary>
    /// TTL string — a countdown, "expired" once the lock has lapsed, or "no expiry".
    /// </summary>
    public string Ttl { get; init; } = string.Empty;

    /// <summary>
    /// True when the control type is "Manual" (case-insensitive).
    /// </summary>
    public bool IsManual { get; init; }

    /// <summary>
    /// True once the hold's expiry is at or before the supplied time.
    /// </summary>
    public bool IsExpired { get; init; }

    /// <summary>True when the hold names a route id.</summary>
    public bool IsHeld { get; init; }

    /// <summary>
    /// MarkOnTarget is offered for every turnout row.
    /// </summary>
    public bool CanAttest => true;

    /// <summary>
    /// Maps one server snapshot entry to its rendered row. <paramref name="now"/> is
    /// supplied by the VM so the TTL label is deterministic in tests.
    /// <paramref name="nodeLabelResolver"/> maps a node GUID to a screen label.
    /// A blank GUID or an unresolved label falls back to the generic placeholder.
    /// </summary>
    public static SwitchRequestRow From(
        SwitchRequestItem item,
        string controlType,
        DateTimeOffset now,
        Func<string, string?>? nodeLabelResolver = null)
    {
        // item is the only argument checked. A null controlType is stored as empty instead of
        // throwing.
        ArgumentNullException.ThrowIfNull(item);

        // A null expiry never counts as expired. An expiry exactly equal to now does count, which
        // matches FormatTtl returning "expired" at zero remaining.
        var expired = item.ExpiresAt is { } exp && exp <= now;
        // A null or differently spelled control type gives false. "manual" and "MANUAL" both
        // match.
        var manual = string.Equals(controlType, "Manual", StringComparison.OrdinalIgnoreCase);

        return new SwitchRequestRow
        {
            RequestId = item.RequestId,
            NodeGuid = item.NodeGuid,
            TurnoutLabel = ResolveLabel(item.NodeGuid, nodeLabelResolver),
            TargetPosition = item.TargetPosition,
            State = item.State,
            RequestedByRole = item.RequestedByRole,
            RouteId = item.RouteId,
            ControlType = controlType ?? string.Empty,
            IsManual = manual,
            IsExpired = expired,
            IsHeld = !string.IsNullOrWhiteSpace(item.RouteId),
            Ttl = FormatTtl(item.ExpiresAt, now),
        };
    }

    /// <summary>
    /// Takes now from the caller rather than the clock, so the same inputs always give the same
    /// label.
    /// </summary>
    private static string FormatTtl(DateTimeOffset? expiresAt, DateTimeOffset now)
    {
        if (expiresAt is null)
        {
            return "no expiry";
        }

        var remaining = expiresAt.Value - now;
        // Examples: 1 h 5 min 3 s gives "1:05:03", and 59 min 7 s gives "59:07". 26 h gives
        // "26:00:00", because TotalHours is not wrapped at a day. Fractions are truncated, so 0.4
        // s left gives "0:00" while the row is not yet expired.
        return remaining <= TimeSpan.Zero
            ? "expired"
            : remaining.TotalHours >= 1
                ? $"{(int)remaining.TotalHours}:{remaining.Minutes:D2}:{remaining.Seconds:D2}"
                : $"{(int)remaining.TotalMinutes}:{remaining.Seconds:D2}";
    }

    // Blank GUID or unresolved label → neutral generic placeholder.
    private static string ResolveLabel(string nodeGuid, Func<string, string?>? resolver)
        => string.IsNullOrWhiteSpace(nodeGuid)
            ? "Turnout"
            : resolver?.Invoke(nodeGuid) is { } resolved && !string.IsNullOrWhiteSpace(resolved)
                ? resolved
                : "Turnout";
}
