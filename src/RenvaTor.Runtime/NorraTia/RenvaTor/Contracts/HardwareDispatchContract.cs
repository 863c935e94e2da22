namespace NorraTia.RenvaTor.Contracts;

using System;

/// <summary>Pure protocol vocabulary for daemon-owned hardware dispatch correlation.</summary>
/// <remarks>
/// A caller can adopt a <c>hardware_dispatch_completed</c> event only when its entry identifier
/// exactly matches the dispatch request that the caller submitted.
/// </remarks>
public static class HardwareDispatchContract
{
    public const string CompletionEventKind = "hardware_dispatch_completed";
    public const string DispatchedStatus = "dispatched";
    public const string RefusedStatus = "refused";

    public static string BuildEventsPath(long since, int timeoutMilliseconds)
    {
        return $"/api/v1/events?since={since}&timeout_ms={timeoutMilliseconds}";
    }

    /// <summary>
    /// Returns false only when the event is not a completion for this request. Once kind and entry
    /// id match, it always returns true with a verdict, even for an unknown status.
    /// </summary>
    public static bool TryMapTerminalVerdict(
        string kind,
        string entryId,
        string status,
        string reason,
        int? eventVirtualAddress,
        Guid dispatchRequestId,
        int fallbackVirtualAddress,
        out HardwareDispatchTerminalVerdict verdict)
    {
        verdict = null!;
        // Comparison is ordinal. An entry id that does not parse as a Guid is treated as belonging
        // to another request, not as malformed.
        if (!string.Equals(kind, CompletionEventKind, StringComparison.Ordinal)
            || !Guid.TryParse(entryId, out var parsedEntryId)
            || parsedEntryId != dispatchRequestId)
        {
            return false;
        }

        // The event's own address wins. The fallback applies only when the event omits it.
        var address = eventVirtualAddress ?? fallbackVirtualAddress;
        if (string.Equals(status, DispatchedStatus, StringComparison.Ordinal))
        {
            verdict = new HardwareDispatchTerminalVerdict(Accepted: true, Reason: null, VirtualAddress: address);
            return true;
        }

        if (string.Equals(status, RefusedStatus, StringComparison.Ordinal))
        {
            verdict = new HardwareDispatchTerminalVerdict(
                Accepted: false,
                Reason: string.IsNullOrWhiteSpace(reason) ? "driver_refused" : reason,
                VirtualAddress: address);
            return true;
        }

        // The correlation fields matched, but the status is not one of the two
        // documented verdicts: report a typed malformed refusal rather than
        // treating the event as belonging to another request.
        verdict = new HardwareDispatchTerminalVerdict(
            Accepted: false,
            Reason: "malformed_dispatch_completion",
            VirtualAddress: address);
        return true;
    }
}

public sealed record HardwareDispatchTerminalVerdict(
    bool Accepted,
    string? Reason,
    int VirtualAddress);
