using System.Text.Json;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Host;

internal sealed partial class RuntimeProcessState
{
    /// <summary>
    /// A name as the physical boards show it: trimmed and cut to <paramref name="maximum"/>
    /// characters; a missing or blank name is null, so callers put their own word in its place.
    /// </summary>
    private static string? ClipPhysicalName(string? name, int maximum = 240)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var trimmed = name.Trim();
        return trimmed.Length <= maximum ? trimmed : trimmed[..maximum].TrimEnd();
    }

    /// <summary>
    /// A physical-startup failure as a wire word: a word of lowercase letters, digits and
    /// underscores passes unchanged; a sentence or anything else becomes
    /// physical_startup_unavailable.
    /// </summary>
    private static string PhysicalStartupReason(string? reason) =>
        reason is { Length: > 0 and <= 96 }
        && reason.All(static character => character is >= 'a' and <= 'z' or >= '0' and <= '9' or '_')
            ? reason
            : "physical_startup_unavailable";

    /// <summary>
    /// Failures that leave the package door's record unusable: file failures, and a record that
    /// does not parse or lacks a field.
    /// </summary>
    private static bool DoorUnavailable(Exception error) =>
        IsFileFailure(error) || error is JsonException or KeyNotFoundException or FormatException;

    /// <summary>
    /// The running physical startup when the request's startup still names it: the same mount,
    /// layout, catalog and definition revisions and runtime, and the same session when one is
    /// expected. Null otherwise, and while the host is stopping.
    /// </summary>
    internal NativePhysicalStartupOwner? FindPhysicalControl(PhysicalControlRequest request)
    {
        NativePhysicalStartupOwner? owner;
        lock (accountGate) owner = stopping ? null : physicalStartup;
        var startup = request?.Startup;
        if (owner is null || startup is null) return null;
        var scope = owner.Scope;
        return startup.MountId == scope.MountId
            && startup.LayoutId == scope.LayoutId
            && startup.ExpectedCatalogRevision == scope.CatalogRevision
            && startup.ExpectedDefinitionRevision == scope.DefinitionRevision
            && startup.ExpectedRuntimeId == scope.RuntimeId
            && (startup.ExpectedSessionId is null || startup.ExpectedSessionId == owner.SessionId)
                ? owner
                : null;
    }

    /// <summary>
    /// A reason as the install-milestone store keeps it: cut to the store's
    /// <see cref="InstallMilestoneStore.MaximumReasonLength"/> characters.
    /// </summary>
    private static string Bound(string reason) =>
        reason.Length <= InstallMilestoneStore.MaximumReasonLength
            ? reason
            : reason[..InstallMilestoneStore.MaximumReasonLength];

    /// <summary>An interlocking route definition read that found nothing to project.</summary>
    private static InterlockingRouteDefinitionResult Unavailable(string reason) => new(false, null, reason);

    /// <summary>A triage that did not reach the notifications: no snapshot and no receipt.</summary>
    private static RuleNotificationTriageResult RuleNotificationTriageRefused(string reason) =>
        new(false, null!, null!, reason);

    /// <summary>
    /// A schedule board belongs to the request when its control names the same mount, layout,
    /// catalog and definition revisions and runtime, and the same session when one is expected.
    /// </summary>
    private static bool PhysicalScheduleScope(PhysicalScheduleSnapshot schedules, PhysicalScheduleRequest request)
    {
        var control = schedules.Control;
        var startup = request.Startup;
        return control is not null && startup is not null
            && control.MountId == startup.MountId
            && control.LayoutId == startup.LayoutId
            && control.CatalogRevision == startup.ExpectedCatalogRevision
            && control.DefinitionRevision == startup.ExpectedDefinitionRevision
            && control.RuntimeId == startup.ExpectedRuntimeId
            && (startup.ExpectedSessionId is null || control.SessionId == startup.ExpectedSessionId);
    }
}
