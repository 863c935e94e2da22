/*
 * Builds the mesh witness request body and turns witness responses into results. Success bodies go
 * through ParseWitnessAnswer, which throws CloudAuthException on any shape violation.
 * TryParseWitnessAnswer turns that exception into null. Error bodies go through
 * WitnessUnavailable, which reads an optional short code with WitnessCode. WitnessCode returns
 * null for a body it cannot parse, so a malformed error body still maps by HTTP status alone. The
 * answer and error parsers pass different limits to CatalogDocument: 6 for the answer and 4 for
 * the error code.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Net;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Contracts.Mesh;

namespace RenvaTor.Runtime.Core.Authentication.Cloud;

internal sealed partial class CloudDeviceAuthTransport
{
    /// <summary>
    /// Arm order matters. A 404 whose code is exactly "mesh_not_found" becomes a Rejected refusal.
    /// Every other 404 falls through to the later arm and means the witness endpoint is
    /// unsupported. A 400 with no readable code reaches the default arm as Uncertain. A 503 without
    /// a code still carries a refusal, using "witness_unavailable" as both its code and its error.
    /// </summary>
    private static CloudAuthResult<CloudMeshWitnessAnswer> WitnessUnavailable(HttpStatusCode status, ReadOnlyMemory<byte> bytes)
    {
        var code = WitnessCode(bytes);
        return status switch
        {
            HttpStatusCode.NotFound when code == "mesh_not_found" => new(CloudAuthDisposition.Rejected, CloudMeshWitnessAnswer.Refusal(code), code),
            HttpStatusCode.BadRequest when code is not null => new(CloudAuthDisposition.Rejected, CloudMeshWitnessAnswer.Refusal(code), code),
            HttpStatusCode.Unauthorized => new(CloudAuthDisposition.Rejected, null, "cloud_auth_credential_rejected"),
            HttpStatusCode.Forbidden => new(CloudAuthDisposition.Rejected, null, "cloud_mesh_witness_not_permitted"),
            HttpStatusCode.TooManyRequests => new(CloudAuthDisposition.Unavailable, null, "cloud_auth_rate_limited"),
            HttpStatusCode.ServiceUnavailable => new(CloudAuthDisposition.Unavailable, CloudMeshWitnessAnswer.Refusal(code ?? "witness_unavailable"), code ?? "witness_unavailable"),
            HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed or HttpStatusCode.NotImplemented => new(CloudAuthDisposition.Unavailable, null, "cloud_mesh_witness_unsupported"),
            _ => new(CloudAuthDisposition.Uncertain, null, "cloud_mesh_witness_uncertain")
        };
    }

    /// <summary>
    /// Keys use ordinal comparison. Endpoints and subnets are copied into arrays with ToArray, so
    /// they serialize as JSON arrays of the descriptor's current contents.
    /// </summary>
    private static Dictionary<string, object?> Holder(CloudMeshWitnessDescriptor descriptor) => new(StringComparer.Ordinal)
    {
        ["machineName"] = descriptor.MachineName,
        ["protocolVersion"] = descriptor.ProtocolVersion,
        ["endpoints"] = descriptor.Endpoints.Select(endpoint => new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["scheme"] = endpoint.Scheme, ["address"] = endpoint.Address, ["port"] = endpoint.Port,
            ["subnetPrefix"] = endpoint.SubnetPrefix, ["kind"] = endpoint.Kind,
            ["tlsFingerprint"] = endpoint.TlsFingerprint
        }).ToArray(),
        ["subnets"] = descriptor.Subnets.ToArray()
    };

    private static CloudMeshWitnessAnswer? TryParseWitnessAnswer(ReadOnlyMemory<byte> bytes)
    {
        // Only CloudAuthException is swallowed; any other exception from parsing still propagates
        // to the caller.
        try { return ParseWitnessAnswer(bytes); } catch (CloudAuthException) { return null; }
    }

    private static CloudMeshWitnessAnswer ParseWitnessAnswer(ReadOnlyMemory<byte> bytes)
    {
        using var document = CatalogDocument(bytes, 6);
        var root = CatalogObject(document.RootElement);
        var endpoints = ImmutableArray.CreateBuilder<CloudMeshWitnessEndpoint>();
        // A missing or null "endpoints" value gives an empty list. Anything else must be an array
        // of at most 8 objects, or the whole answer is rejected.
        if (root.TryGetProperty("endpoints", out var endpointValue) && endpointValue.ValueKind != JsonValueKind.Null)
        {
            if (endpointValue.ValueKind != JsonValueKind.Array || endpointValue.GetArrayLength() > 8)
                throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("endpoints_kind", "endpoints"));
            foreach (var item in endpointValue.EnumerateArray())
            {
                var endpoint = CatalogObject(item);
                // For example, a port of 0 or 70000 fails "port_range" and discards the whole
                // answer, not just that endpoint.
                var port = CatalogInt(endpoint, "port");
                if (port is < 1 or > 65535)
                    throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("port_range", "port"));
                // The fingerprint is optional and read with a limit of 64. When present, it must
                // also pass MeshSignedClaim.IsFingerprint.
                var fingerprint = CatalogOptionalText(endpoint, "tlsFingerprint", 64);
                if (fingerprint is not null && !MeshSignedClaim.IsFingerprint(fingerprint))
                    throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("fingerprint_kind", "tlsFingerprint"));
                endpoints.Add(new CloudMeshWitnessEndpoint(
                    CatalogText(endpoint, "scheme", 16),
                    CatalogText(endpoint, "address", 255), port,
                    CatalogOptionalText(endpoint, "subnetPrefix", MaximumPackageStateLength),
                    CatalogText(endpoint, "kind", 16), fingerprint));
            }
        }

        // "generation" defaults to 0 when absent or null. Otherwise it must be a non-negative
        // integer that fits in Int64, so values like 1.5 or -3 throw "generation_kind".
        var generation = 0L;
        if (root.TryGetProperty("generation", out var generationValue) && generationValue.ValueKind != JsonValueKind.Null)
        {
            if (generationValue.ValueKind != JsonValueKind.Number || !generationValue.TryGetInt64(out generation) || generation < 0)
                throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("generation_kind", "generation"));
        }
        Guid? holderId = null;
        // Unlike generation, "holderNodeId" is lenient. A non-string, unparsable or all-zero Guid
        // leaves holderId null rather than failing the answer.
        if (root.TryGetProperty("holderNodeId", out var holderValue) && holderValue.ValueKind == JsonValueKind.String && Guid.TryParse(holderValue.GetString(), out var parsedHolder) && parsedHolder != Guid.Empty)
            holderId = parsedHolder;

        // An absent "expiresInSeconds" or "retryAfterSeconds" becomes 0. Both machine names pass
        // through Bounded before they are stored.
        return new CloudMeshWitnessAnswer(
            CatalogBool(root, "granted", false), holderId, generation, CatalogOptionalText(root, "proof", 128),
            CatalogOptionalInt(root, "expiresInSeconds") ?? 0, CatalogOptionalText(root, "errorCode", 64),
            Bounded(CatalogOptionalText(root, "holderMachineName", 256)),
            CatalogOptionalInt(root, "retryAfterSeconds") ?? 0, CatalogBool(root, "reachable", false), endpoints.ToImmutable(),
            CatalogStrings(root, "subnets", 64),
            CatalogOptionalGuid(root, "newHolderNodeId"), Bounded(CatalogOptionalText(root, "newHolderMachineName", 256)),
            CatalogOptionalText(root, "errorDetail", 64),
            CatalogOptionalText(root, "warning", 64));
    }

    private static string? WitnessCode(ReadOnlyMemory<byte> bytes)
    {
        try
        {
            using var document = CatalogDocument(bytes, 4);
            var root = CatalogObject(document.RootElement);
            // "code" takes precedence; "errorCode" is consulted only when "code" is absent.
            return CatalogOptionalText(root, "code", 64)
                ?? CatalogOptionalText(root, "errorCode", 64);
        }
        catch (CloudAuthException) { return null; }
    }
}
