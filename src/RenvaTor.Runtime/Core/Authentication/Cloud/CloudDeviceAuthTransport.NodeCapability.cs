/*
 * Reports one node capability snapshot to the cloud and classifies the reply.
 * RecordNodeCapabilityAsync checks the grant and the snapshot, then flattens the snapshot into
 * ordinal-keyed dictionaries. It sends them through Admit and SendAsync with the access token and
 * the stored session proof. A 200 body must pass ParseNodeCapabilityRecorded, which throws on any
 * shape mismatch. 400 and 409 bodies are probed by ParseNodeCapabilityRefusal, which returns null
 * for unrecognized bodies, so those statuses fall through to the generic arms of the switch.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Authentication.Cloud;

internal sealed partial class CloudDeviceAuthTransport
{
    /// <summary>Records one bounded local evidence snapshot as this install's latest capability ledger state, without changing the fixed probe set, local measurement, or API vocabulary.</summary>
    /// <param name="grant">Installation capability session grant.</param>
    /// <param name="capability">Bounded local measurement snapshot.</param>
    /// <param name="measuredAtUtc">UTC instant that produced <paramref name="capability"/>.</param>
    /// <param name="platform">Bounded operating-system description, or empty.</param>
    /// <param name="runtimeVersion">Bounded host runtime description, or empty.</param>
    /// <param name="cancellationToken">Independent driver application-shutdown cancellation.</param>
    internal Task<CloudAuthResult<CloudNodeCapabilityReceipt>> RecordNodeCapabilityAsync(CloudAccessGrant grant, NodeCapabilitySnapshot capability, DateTimeOffset measuredAtUtc, string platform, string runtimeVersion, CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        ArgumentNullException.ThrowIfNull(capability);
        // The timestamp must be positive and carry a zero offset. For example, a value with a
        // +02:00 offset is refused even though it could be converted to UTC. Default or empty
        // probe and workload arrays are refused too, and every refusal here happens before any
        // request is sent.
        if (measuredAtUtc.UtcTicks <= 0 || measuredAtUtc.Offset != TimeSpan.Zero || capability.Probes.IsDefaultOrEmpty || capability.Workloads.IsDefaultOrEmpty)
            throw new CloudAuthException("cloud_auth_request_invalid");
        var body = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["measuredAtUtc"] = measuredAtUtc.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
            ["cpuScore"] = capability.CpuScore, ["gpuScore"] = capability.GpuScore, ["memoryMb"] = capability.MemoryMb,
            ["networkLatencyMs"] = capability.NetworkLatencyMs, ["hasHardware"] = capability.HasHardware,
            ["configTier"] = capability.ConfigTier,
            ["probes"] = capability.Probes.Select(probe => new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["name"] = probe.Name, ["outcome"] = probe.Outcome, ["value"] = probe.Value,
                ["unit"] = probe.Unit, ["reason"] = probe.Reason
            }).ToArray(),
            ["workloads"] = capability.Workloads.Select(workload => new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["workload"] = workload.Workload, ["placed"] = workload.Placed, ["reason"] = workload.Reason
            }).ToArray(),
            ["assignmentApplied"] = capability.AssignmentApplied, ["assignmentReason"] = capability.AssignmentReason,
            ["platform"] = Bounded(platform), ["runtimeVersion"] = Bounded(runtimeVersion)
        };
        // The switch is checked top-down. A 400 becomes a specific refusal only when its body
        // names the NodeCapabilityInvalid reason; any other 400 becomes the generic rejection. A
        // 409 is a refusal only for "install_not_registered"; any other 409 reaches the default
        // arm as Uncertain. The response size is capped by MaximumPreferencesResponseBytes.
        return Admit(use => SendAsync(use, NodeCapabilityPath, body, grant.AccessToken,
            () => new CloudAuthResult<CloudNodeCapabilityReceipt>(CloudAuthDisposition.Uncertain, null, "cloud_node_capability_uncertain"),
            (status, bytes) => status switch
            {
                HttpStatusCode.OK => new(CloudAuthDisposition.Observed, ParseNodeCapabilityRecorded(bytes), null),
                // Cloud rejects semantically bad evidence with reason and intentionally omits success.
                // It remains replaceable local evidence, but is not a generic transport failure.
                HttpStatusCode.BadRequest when ParseNodeCapabilityRefusal(bytes) is { Reason: NodeCapabilityInvalid } refusal
                    => new(CloudAuthDisposition.Rejected, refusal, refusal.Reason),
                HttpStatusCode.BadRequest => new(CloudAuthDisposition.Rejected, null, "cloud_node_capability_rejected"),
                HttpStatusCode.Conflict when ParseNodeCapabilityRefusal(bytes) is { Reason: "install_not_registered" } refusal
                    => new(CloudAuthDisposition.Rejected, refusal, refusal.Reason),
                HttpStatusCode.Unauthorized => new(CloudAuthDisposition.Rejected, null, "cloud_auth_credential_rejected"),
                HttpStatusCode.Forbidden => new(CloudAuthDisposition.Rejected, null, "cloud_node_capability_not_permitted"),
                HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed or HttpStatusCode.NotImplemented
                    => new(CloudAuthDisposition.Unavailable, null, "cloud_node_capability_unsupported"),
                HttpStatusCode.TooManyRequests => new(CloudAuthDisposition.Unavailable, null, "cloud_auth_rate_limited"),
                _ => new(CloudAuthDisposition.Uncertain, null, "cloud_node_capability_uncertain")
            },
            true, null, MaximumPreferencesResponseBytes,
            grant.Stored.SessionProof), cancellationToken);
    }

    private static CloudNodeCapabilityReceipt ParseNodeCapabilityRecorded(ReadOnlyMemory<byte> bytes)
    {
        using var document = CatalogDocument(bytes, 4);
        var root = CatalogObject(document.RootElement);
        // "success" must be present and true; if it is missing it defaults to false, and the
        // receipt is rejected.
        if (!CatalogBool(root, "success", false))
            throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("success_false", "success"));
        // "recorded" must be a JSON boolean. A missing value, null, or a string such as "true"
        // throws "bool_missing".
        if (!root.TryGetProperty("recorded", out var recorded) || recorded.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("bool_missing", "recorded"));
        return new CloudNodeCapabilityReceipt(true, recorded.GetBoolean(), null, null);
    }

    private static CloudNodeCapabilityReceipt? ParseNodeCapabilityRefusal(ReadOnlyMemory<byte> bytes)
    {
        // Do not consume a differently shaped body's JSON depth as part of this
        // already-bounded transport. The whole response remains capped; only a
        // valid receipt/refusal shape is decoded.
        try
        {
            using var document = CatalogDocument(bytes, 4);
            var root = CatalogObject(document.RootElement);
            // Without a "reason" field the body is not treated as a refusal, and the method
            // returns null. An "error" field is read with a limit of 4,000 and then passes through
            // Bounded.
            var reason = CatalogOptionalText(root, "reason", 512);
            return reason is null ? null : new(false, false, reason,
                Bounded(CatalogOptionalText(root, "error", 4_000)));
        }
        catch (CloudAuthException) { return null; }
    }
}
