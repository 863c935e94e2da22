/*
 * Handles the mesh-related cloud calls: install registration, listing layouts, rotating a layout's
 * pairing code, reporting registry membership, and acquiring, taking over and releasing the mesh
 * witness. Each entry point first validates the organization grant and its own arguments, throwing
 * CloudAuthException("cloud_auth_request_invalid") on bad input. It then passes Admit a delegate
 * that calls SendAsync with a path, a body, the access token, a fallback result factory and a
 * status mapper. The mapper turns the HTTP status into a CloudAuthResult whose disposition is
 * Observed, Rejected, Unavailable or Uncertain. Success parsers throw on malformed bodies, while
 * refusal parsers swallow CloudAuthException and return null so the mapper can fall back to a
 * generic result.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security;
using System.Text.Json;
using RenvaTor.Runtime.Core.Mesh;

namespace RenvaTor.Runtime.Core.Authentication.Cloud;

internal sealed partial class CloudDeviceAuthTransport : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Registers or refreshes this Organization install's public key with the signed-in staff
    /// human identity. The server resolves the one organization LCC node it may admit; on a
    /// confident answer it reports that node's two-hex byte explicitly so this node can pin its
    /// responder address before any mesh traffic.
    /// </summary>
    internal Task<CloudAuthResult<CloudInstallRegistration>> RegisterInstallAsync(
        CloudAccessGrant grant, Guid installId, byte[] publicKey, CancellationToken cancellationToken = default)
    {
        // The grant is checked before the arguments. A null key or a key whose length differs from
        // MaximumPackageStateLength throws before any request is built.
        ValidateOrganizationGrant(grant);
        if (installId == Guid.Empty || publicKey is null || publicKey.Length != MaximumPackageStateLength) throw new CloudAuthException("cloud_auth_request_invalid");
        // The key travels as base64 text inside the JSON body, next to the install id.
        string encoded = Convert.ToBase64String(publicKey);
        // The parameterless factory yields the same Uncertain result as the mapper's default arm,
        // so registration never reports plain failure when the outcome is unknown. Registration
        // passes the stored session proof and asks for uncertain refusals.
        return Admit(cancellationToken, use => SendAsync(
            use,
            "/api/rc/installs/register",
            new { installId, publicKey = encoded },
            grant.AccessToken,
            () => new CloudAuthResult<CloudInstallRegistration>(CloudAuthDisposition.Uncertain, null, "cloud_install_registration_uncertain"),
            (status, bytes) =>
            {
                // 400 is handled before the switch because its body may carry a server error
                // string. An unparseable body still yields Rejected, with a null error, because
                // the CloudAuthException from parsing is swallowed.
                if (status == HttpStatusCode.BadRequest)
                {
                    string? error = null;
                    try
                    {
                        using JsonDocument document = CloudAuthProtocol.Document(bytes);
                        // Only a JSON string "error" is kept, and Bounded strips control
                        // characters and caps it at 512 characters. A number or object under
                        // "error" leaves the error null.
                        if (document.RootElement.TryGetProperty("error", out JsonElement errorValue) && errorValue.ValueKind is JsonValueKind.String)
                            error = Bounded(errorValue.GetString());
                    }
                    catch (CloudAuthException) { }
                    return new CloudAuthResult<CloudInstallRegistration>(
                        CloudAuthDisposition.Rejected,
                        new CloudInstallRegistration(false, error, null, null),
                        "cloud_install_registration_rejected");
                }

                // 200 is parsed, and a malformed body throws out of the mapper rather than
                // becoming a result. 401 and 403 are rejections, and 404, 405 and 501 mean the
                // endpoint is unsupported. 429 is rate limiting, and any other status, such as
                // 500, is Uncertain.
                return status switch
                {
                    HttpStatusCode.OK => new CloudAuthResult<CloudInstallRegistration>(CloudAuthDisposition.Observed, ParseInstallRegistration(bytes), null),
                    HttpStatusCode.Unauthorized => new CloudAuthResult<CloudInstallRegistration>(CloudAuthDisposition.Rejected, null, "cloud_auth_credential_rejected"),
                    HttpStatusCode.Forbidden => new CloudAuthResult<CloudInstallRegistration>(CloudAuthDisposition.Rejected, null, "cloud_install_registration_not_permitted"),
                    HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed or HttpStatusCode.NotImplemented => new CloudAuthResult<CloudInstallRegistration>(CloudAuthDisposition.Unavailable, null, "cloud_install_registration_unsupported"),
                    HttpStatusCode.TooManyRequests => new CloudAuthResult<CloudInstallRegistration>(CloudAuthDisposition.Unavailable, null, "cloud_auth_rate_limited"),
                    _ => new CloudAuthResult<CloudInstallRegistration>(CloudAuthDisposition.Uncertain, null, "cloud_install_registration_uncertain"),
                };
            },
            uncertainRefusals: true,
            maximumResponseBytes: MaximumPreferencesResponseBytes,
            sessionProof: grant.Stored.SessionProof));
    }

    /// <summary>
    /// Requires a boolean "accepted" and reads an optional reason, node suffix and node id. A JSON
    /// null is treated the same as an absent property.
    /// </summary>
    private static CloudInstallRegistration ParseInstallRegistration(ReadOnlyMemory<byte> bytes)
    {
        using JsonDocument document = CloudAuthProtocol.Document(bytes);
        JsonElement root = document.RootElement;
        // Only JSON true or false is accepted here; a string "true" or the number 1 is invalid.
        if (!root.TryGetProperty("accepted", out JsonElement accepted) || accepted.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw CloudAuthProtocol.Invalid();
        string? reason = null;
        if (root.TryGetProperty("reason", out JsonElement reasonValue) && reasonValue.ValueKind is not JsonValueKind.Null)
        {
            // A reason that is present and not null must be a string, which is then normalized by
            // Bounded.
            if (reasonValue.ValueKind is not JsonValueKind.String) throw CloudAuthProtocol.Invalid();
            reason = Bounded(reasonValue.GetString());
        }

        byte? suffix = null;
        if (root.TryGetProperty("lccNodeIdSuffix", out JsonElement suffixValue) && suffixValue.ValueKind is not JsonValueKind.Null)
        {
            // The suffix must be an integer from 0 to 255. For example, 300 and -1 fail the range
            // check, and 1.5 fails TryGetInt32, so each of them throws.
            if (suffixValue.ValueKind is not JsonValueKind.Number || !suffixValue.TryGetInt32(out int value) || value is < 0 or > 255) throw CloudAuthProtocol.Invalid();
            suffix = (byte)value;
        }
        string? layoutId = null;
        if (root.TryGetProperty("lccNodeId", out JsonElement layoutValue) && layoutValue.ValueKind is not JsonValueKind.Null)
        {
            // The node id must be a string that passes TextValid with a limit of 64.
            if (layoutValue.ValueKind is not JsonValueKind.String || !CloudAuthProtocol.TextValid(layoutValue.GetString(), 64)) throw CloudAuthProtocol.Invalid();
            layoutId = layoutValue.GetString()!;
        }
        // An accepted answer must name a suffix, while a refusal may omit it. For example,
        // {"accepted":true} throws, and {"accepted":false,"reason":"x"} yields (false, "x", null,
        // null).
        if (accepted.GetBoolean() && suffix is null) throw CloudAuthProtocol.Invalid();
        return new CloudInstallRegistration(accepted.GetBoolean(), reason, suffix, layoutId);
    }

    /// <summary>
    /// Normalizes server-supplied text for display. Null or whitespace-only input returns null,
    /// control characters are removed, the rest is trimmed, and the result is capped at 512
    /// characters.
    /// </summary>
    internal static string? Bounded(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        string normalized = new([.. value.Where(character => !char.IsControl(character))]);
        normalized = normalized.Trim();
        return normalized.Length == 0 ? null : normalized.Length <= 512 ? normalized : normalized[..512];
    }

    /// <summary>Enumerates the layouts the cloud knows about, for operator-initiated mesh enrollment.</summary>
    internal Task<CloudAuthResult<CloudLayoutDirectory>> GetLayoutsAsync(CloudAccessGrant grant, CancellationToken cancellationToken = default)
    {
        // This is a GET with no body, no session proof and uncertainRefusals false. Statuses other
        // than 200, 404, 405 and 501 go to Refusal with false.
        ValidateOrganizationGrant(grant);
        // A read-only listing uses an Unavailable fallback rather than Uncertain, since no server
        // state is changed.
        return Admit(cancellationToken, use => SendAsync(
            use,
            "/api/rc/layouts",
            body: null,
            grant.AccessToken,
            () => new CloudAuthResult<CloudLayoutDirectory>(CloudAuthDisposition.Unavailable, null, "cloud_auth_unavailable"),
            (status, bytes) => status switch
            {
                HttpStatusCode.OK => new CloudAuthResult<CloudLayoutDirectory>(CloudAuthDisposition.Observed, ParseLayouts(bytes), null),
                HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed or HttpStatusCode.NotImplemented => new CloudAuthResult<CloudLayoutDirectory>(CloudAuthDisposition.Unavailable, null, "cloud_layouts_unsupported"),
                _ => Refusal<CloudLayoutDirectory>(status, false),
            },
            uncertainRefusals: false,
            method: HttpMethod.Get,
            maximumResponseBytes: MaximumLayoutResponseBytes));
    }

    /// <summary>
    /// Parses the body directly rather than through CloudAuthProtocol.Document, with its own size
    /// check and a nesting depth of 8.
    /// </summary>
    private static CloudLayoutDirectory ParseLayouts(ReadOnlyMemory<byte> bytes)
    {
        // An empty body or one larger than MaximumLayoutResponseBytes is invalid before any
        // parsing is done.
        if (bytes.IsEmpty || bytes.Length > MaximumLayoutResponseBytes) throw CloudAuthProtocol.Invalid();
        // Any JsonException raised while parsing or enumerating is turned into the
        // protocol-invalid exception by the catch below.
        try
        {
            using JsonDocument document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 8 });
            JsonElement root = document.RootElement;
            // The root must be an array of at most 4,096 rows, so a bare object or a 4,097-row
            // array throws.
            if (root.ValueKind is not JsonValueKind.Array || root.GetArrayLength() > 4_096) throw CloudAuthProtocol.Invalid();
            // The builder is sized from the array length, which has already been checked against
            // the 4,096 limit.
            ImmutableArray<CloudLayoutRow>.Builder layouts = ImmutableArray.CreateBuilder<CloudLayoutRow>(root.GetArrayLength());
            // Tracks ids across all rows, so a layout that appears twice rejects the whole
            // directory.
            HashSet<Guid> layoutIds = [];
            foreach (JsonElement element in root.EnumerateArray())
            {
                // Every row must be an object; a string or number entry invalidates the whole
                // response.
                if (element.ValueKind is not JsonValueKind.Object) throw CloudAuthProtocol.Invalid();

                // Duplicate JSON names make the admitted authority ambiguous
                // even when the currently required fields are valid.
                HashSet<string> propertyNames = new(StringComparer.Ordinal);
                // The count is checked after Add, so a row with 65 distinct properties throws on
                // the 65th, and a repeated name throws on its second occurrence.
                foreach (JsonProperty property in element.EnumerateObject())
                    if (!propertyNames.Add(property.Name) || propertyNames.Count > 64) throw CloudAuthProtocol.Invalid();

                // The limit of 36 matches the length of a hyphenated GUID in "D" form.
                string identity = CloudAuthProtocol.Text(element, "id", 36);
                // Only the hyphenated "D" form parses. The empty GUID and an id already seen in an
                // earlier row are both invalid.
                if (!Guid.TryParseExact(identity, "D", out Guid id) || id == Guid.Empty
                    || !layoutIds.Add(id))
                    throw CloudAuthProtocol.Invalid();
                // A layout name is required text of up to 512 characters.
                layouts.Add(new CloudLayoutRow(id, CloudAuthProtocol.Text(element, "name", 512)));
            }
            // The builder is copied into an immutable array for the directory.
            return new CloudLayoutDirectory([.. layouts]);
        }
        catch (JsonException) { throw CloudAuthProtocol.Invalid(); }
    }


    // ---- Mesh pairing code (cloud catalog contract) -----------------------------------

    /// <summary>
    /// Rotates and returns the current mesh pairing code for a layout. The cloud answers
    /// <c>403 mesh_pairing_rotate_not_permitted</c> for a viewer-only (non-in-layout) device and
    /// <c>404 layout_not_found</c> outside the organization; both are bounded refusals, not
    /// transport failures.
    /// </summary>
    internal Task<CloudAuthResult<CloudMeshPairingRotation>> RotateMeshPairingAsync(
        CloudAccessGrant grant, Guid layoutId, CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        // An empty layout id throws before the path is formatted.
        if (layoutId == Guid.Empty) throw new CloudAuthException("cloud_auth_request_invalid");

        // This is a POST with no body and no session proof, and the layout id is formatted in "D"
        // form in the path. A 403 or 404 becomes a typed Rejected result only when its body
        // carries the exact expected reason; otherwise it falls through to CatalogRefusal with
        // uncertain set.
        return Admit(cancellationToken, use => SendAsync(
            use,
            $"/api/rc/layouts/{layoutId:D}/mesh-pairing/rotate",
            body: null,
            grant.AccessToken,
            () => new CloudAuthResult<CloudMeshPairingRotation>(CloudAuthDisposition.Uncertain, null, "cloud_catalog_write_uncertain"),
            (status, bytes) => status switch
            {
                HttpStatusCode.OK => new CloudAuthResult<CloudMeshPairingRotation>(CloudAuthDisposition.Observed, ParseMeshPairingRotated(bytes), null),
                HttpStatusCode.Forbidden when ParseMeshPairingRefusal(bytes, MeshPairingRotateNotPermitted) is { } refusal
                    => new CloudAuthResult<CloudMeshPairingRotation>(CloudAuthDisposition.Rejected, refusal, refusal.Reason),
                HttpStatusCode.NotFound when ParseMeshPairingRefusal(bytes, MeshPairingLayoutNotFound) is { } refusal
                    => new CloudAuthResult<CloudMeshPairingRotation>(CloudAuthDisposition.Rejected, refusal, refusal.Reason),
                var other => CatalogRefusal<CloudMeshPairingRotation>(other, uncertain: true),
            },
            uncertainRefusals: true,
            method: HttpMethod.Post,
            maximumResponseBytes: MaximumDriverUsageBatchBytes));
    }

    /// <summary>
    /// A successful rotation must carry a parseable rotatedAt; only that field is read from the
    /// body.
    /// </summary>
    private static CloudMeshPairingRotation ParseMeshPairingRotated(ReadOnlyMemory<byte> bytes)
    {
        using JsonDocument document = CatalogDocument(bytes, 4);
        JsonElement root = CatalogObject(document.RootElement);
        string? text = CatalogOptionalText(root, "rotatedAt", 512);
        // A timestamp without an offset is read as UTC, and one with an offset is converted to
        // UTC. A missing or unparseable value throws with the rotated_at rule.
        if (text is null || !DateTimeOffset.TryParse(
                text, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTimeOffset at))
            throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("rotated_at", "rotatedAt"));
        // Holds the accepted flag and the rotation time, with no refusal reason.
        return new CloudMeshPairingRotation(true, at, null);
    }

    /// <summary>
    /// Recognizes a typed refusal body by its exact <c>reason</c> token, and only that token.
    /// The token is the entire mapping input: the adjacent human <c>error</c> string is never
    /// compared, substring-matched, or otherwise allowed to select a branch.
    /// </summary>
    private static CloudMeshPairingRotation? ParseMeshPairingRefusal(ReadOnlyMemory<byte> bytes, string reason)
    {
        // Any CloudAuthException from parsing returns null, so a malformed refusal body makes the
        // switch's `when` guard fail and the next arm handle the status.
        try
        {
            using JsonDocument document = CatalogDocument(bytes, 4);
            JsonElement root = CatalogObject(document.RootElement);
            string? token = CatalogOptionalText(root, "reason", 512);
            // The string == comparison is ordinal and case-sensitive, so a reason differing only
            // in case is not recognized.
            return token == reason
                ? new CloudMeshPairingRotation(false, null, reason)
                : null;
        }
        catch (CloudAuthException) { return null; }
    }

    // ---- Mesh registry membership (cloud catalog contract) ----------------------------

    /// <summary>
    /// Reports this primary's LCC footprint to the organization registry. One request per mesh
    /// session, idempotent under the cloud's
    /// <c>(MeshSessionId, Term, Role.Hub)</c> key. A bounded refusal is surfaced rather than thrown
    /// so an operator knows the report failed and why; this is never silent.
    /// </summary>
    internal Task<CloudAuthResult<CloudMeshRegistryReceipt>> RecordMeshMembershipAsync(
        CloudAccessGrant grant, MeshRegistryReport report, CancellationToken cancellationToken = default)
    {
        // The report must have non-empty session and primary ids, a term of at least 1, and a node
        // list that is neither default nor empty. ReportedAtUtc must also carry a zero offset; a
        // value at +02:00 throws even though it names the same instant.
        ValidateOrganizationGrant(grant);
        ArgumentNullException.ThrowIfNull(report);
        if (report.MeshSessionId == Guid.Empty || report.PrimaryNodeId == Guid.Empty || report.Term < 1
            || report.Nodes.IsDefaultOrEmpty || report.ReportedAtUtc.Offset != TimeSpan.Zero)
            throw new CloudAuthException("cloud_auth_request_invalid");

        // Keys are spelled out in an ordinal dictionary so the JSON names do not depend on
        // serializer naming rules. The timestamp is written with milliseconds and a literal Z,
        // which is correct only because a zero offset was enforced above.
        var body = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["meshSessionId"] = report.MeshSessionId,
            ["layoutId"] = report.LayoutId,
            // No multi-layout federation yet, so the graph set is present and deliberately empty.
            ["multiLayoutGraphIds"] = Array.Empty<Guid>(),
            ["primaryNodeId"] = report.PrimaryNodeId,
            ["term"] = report.Term,
            ["leaderNodeId"] = report.LeaderNodeId,
            ["ended"] = report.Ended,
            ["reportedAtUtc"] = report.ReportedAtUtc.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
            ["nodes"] = report.Nodes.Select(node => new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["nodeId"] = node.NodeId,
                ["machineName"] = node.MachineName,
                ["liveness"] = node.Liveness,
                ["isPrimary"] = node.IsPrimary,
                ["isClockMaster"] = node.IsClockMaster,
                ["cpuScore"] = node.CpuScore,
                ["hasHardware"] = node.HasHardware,
                // No occupied-platform inspector or operator designation exists
                // yet. The property remains present because the LCC cloud
                // DTO declares it; its value is Null only in that truthful,
                // pre-implementation state.
                ["platform"] = null,
            }).ToArray(),
        };

        // For 400 and 409, only the two known reasons become typed refusals. An unknown 400 is a
        // generic rejection, while an unknown 409 is Uncertain, because the session may or may not
        // have been recorded.
        return Admit(cancellationToken, use => SendAsync(
            use,
            MeshRegistryPath,
            body,
            grant.AccessToken,
            () => new CloudAuthResult<CloudMeshRegistryReceipt>(CloudAuthDisposition.Uncertain, null, "cloud_mesh_registry_uncertain"),
            (status, bytes) => status switch
            {
                HttpStatusCode.OK => new CloudAuthResult<CloudMeshRegistryReceipt>(CloudAuthDisposition.Observed, ParseMeshRegistryRecorded(bytes), null),
                HttpStatusCode.BadRequest => ParseMeshRegistryRefusal(bytes) is { Reason: MeshReportInvalid or MeshSessionConflict } refusal
                    ? new CloudAuthResult<CloudMeshRegistryReceipt>(CloudAuthDisposition.Rejected, refusal, refusal.Reason)
                    : new CloudAuthResult<CloudMeshRegistryReceipt>(CloudAuthDisposition.Rejected, null, "cloud_mesh_registry_rejected"),
                HttpStatusCode.Conflict => ParseMeshRegistryRefusal(bytes) is { Reason: MeshReportInvalid or MeshSessionConflict } refusal
                    ? new CloudAuthResult<CloudMeshRegistryReceipt>(CloudAuthDisposition.Rejected, refusal, refusal.Reason)
                    : new CloudAuthResult<CloudMeshRegistryReceipt>(CloudAuthDisposition.Uncertain, null, "cloud_mesh_registry_uncertain"),
                HttpStatusCode.Unauthorized => new CloudAuthResult<CloudMeshRegistryReceipt>(CloudAuthDisposition.Rejected, null, "cloud_auth_credential_rejected"),
                HttpStatusCode.Forbidden => new CloudAuthResult<CloudMeshRegistryReceipt>(CloudAuthDisposition.Rejected, null, "cloud_mesh_registry_not_permitted"),
                HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed or HttpStatusCode.NotImplemented
                    => new CloudAuthResult<CloudMeshRegistryReceipt>(CloudAuthDisposition.Unavailable, null, "cloud_mesh_registry_unsupported"),
                HttpStatusCode.TooManyRequests => new CloudAuthResult<CloudMeshRegistryReceipt>(CloudAuthDisposition.Unavailable, null, "cloud_auth_rate_limited"),
                _ => new CloudAuthResult<CloudMeshRegistryReceipt>(CloudAuthDisposition.Uncertain, null, "cloud_mesh_registry_uncertain"),
            },
            uncertainRefusals: true,
            maximumResponseBytes: MaximumPreferencesResponseBytes,
            sessionProof: grant.Stored.SessionProof));
    }

    /// <summary>
    /// The body must report success as true, with false given as CatalogBool's fallback, and must
    /// carry a boolean "recorded". A recorded value of false is still an Observed receipt.
    /// </summary>
    private static CloudMeshRegistryReceipt ParseMeshRegistryRecorded(ReadOnlyMemory<byte> bytes)
    {
        using JsonDocument document = CatalogDocument(bytes, 4);
        JsonElement root = CatalogObject(document.RootElement);
        if (!CatalogBool(root, "success", false)) throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("success_false", "success"));
        if (!root.TryGetProperty("recorded", out JsonElement recorded)
            || recorded.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("bool_missing", "recorded"));
        // The receipt's first argument is true in every case; the server's recorded flag is
        // carried separately.
        return new CloudMeshRegistryReceipt(true, recorded.GetBoolean(), null, null);
    }

    /// <summary>
    /// Returns a refusal only when the body has a reason text. Any parsing error returns null, so
    /// the mapper uses its generic arm instead.
    /// </summary>
    private static CloudMeshRegistryReceipt? ParseMeshRegistryRefusal(ReadOnlyMemory<byte> bytes)
    {
        try
        {
            using JsonDocument document = CatalogDocument(bytes, 4);
            JsonElement root = CatalogObject(document.RootElement);
            string? reason = CatalogOptionalText(root, "reason", 512);
            // The error text is read up to 4,000 characters and then cut by Bounded to 512. A
            // refusal always records false for both flags.
            return reason is null ? null : new CloudMeshRegistryReceipt(false, false, reason, Bounded(CatalogOptionalText(root, "error", 4_000)));
        }
        catch (CloudAuthException) { return null; }
    }

    // ---- Mesh witness coordination (organization cloud catalog) -------------------

    /// <summary>
    /// Acquires the mesh witness for <paramref name="layoutId"/> on behalf of
    /// <paramref name="nodeId"/>. One witness holder exists per layout graph; a second node asking
    /// for a mesh this organization subscription has already seen is coordinated AWAY (a denial
    /// carrying the authoritative generation, so this node can later take the mesh over) rather
    /// than left to invent a second primary. <paramref name="proof"/> authenticates this node as
    /// that layout's member.
    /// </summary>
    internal Task<CloudAuthResult<CloudMeshWitnessAnswer>> AcquireMeshWitnessAsync(
        CloudAccessGrant grant, Guid layoutId, Guid nodeId, string proof,
        CloudMeshWitnessDescriptor descriptor, CancellationToken cancellationToken = default)
    {
        // Only the descriptor, layout id and node id are checked here; the proof is passed through
        // as given.
        ValidateOrganizationGrant(grant);
        ArgumentNullException.ThrowIfNull(descriptor);
        if (layoutId == Guid.Empty || nodeId == Guid.Empty) throw new CloudAuthException("cloud_auth_request_invalid");

        // The layout id is sent as "meshId", and the node id is sent twice, as "nodeId" and as
        // "deviceId". The descriptor is converted by Holder.
        var body = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["meshId"] = layoutId,
            ["nodeId"] = nodeId,
            ["deviceId"] = nodeId,
            ["proof"] = proof,
            ["holder"] = Holder(descriptor),
        };
        // Acquire and takeover share SendWitnessAsync, and therefore the same status mapping.
        return SendWitnessAsync(grant, "/api/backshop/assistant/mesh/witness/acquire", body, cancellationToken);
    }

    /// <summary>
    /// Takes the witness over from a holder whose cloud heartbeat has gone stale. The cloud names
    /// that exact holder and the generation it reported; a takeover against a holder that has since
    /// renewed, or that was never the holder, is refused, never granted blind.
    /// </summary>
    internal Task<CloudAuthResult<CloudMeshWitnessAnswer>> TakeOverMeshWitnessAsync(
        CloudAccessGrant grant, Guid layoutId, Guid nodeId, Guid expectedHolderNodeId,
        long expectedGeneration, CloudMeshWitnessDescriptor descriptor, CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        ArgumentNullException.ThrowIfNull(descriptor);
        // A generation below 1 cannot name an existing holder, so it is refused locally, as is any
        // empty id.
        if (layoutId == Guid.Empty || nodeId == Guid.Empty || expectedHolderNodeId == Guid.Empty || expectedGeneration < 1)
            throw new CloudAuthException("cloud_auth_request_invalid");

        // The takeover body names the holder and generation this node expects to replace and
        // carries no proof field.
        var body = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["meshId"] = layoutId,
            ["nodeId"] = nodeId,
            ["deviceId"] = nodeId,
            ["expectedHolderNodeId"] = expectedHolderNodeId,
            ["expectedGeneration"] = expectedGeneration,
            ["holder"] = Holder(descriptor),
        };
        // Takeover goes through the same witness status mapping as acquire.
        return SendWitnessAsync(grant, "/api/backshop/assistant/mesh/witness/takeover", body, cancellationToken);
    }

    /// <summary>
    /// Releases a witness this node holds, at its current generation. The cloud refuses a release
    /// whose generation is not this node's CURRENT generation, and a stale release must never
    /// invalidate the authority a NEWER holder has since taken over — it returns
    /// <c>404 not_held</c>.
    /// </summary>
    internal Task<CloudAuthResult<CloudMeshWitnessAnswer>> ReleaseMeshWitnessAsync(
        CloudAccessGrant grant, Guid layoutId, Guid nodeId, long generation, string proof,
        CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        // Release is the only witness call here that also requires a non-blank proof.
        if (layoutId == Guid.Empty || nodeId == Guid.Empty || generation < 1 || string.IsNullOrWhiteSpace(proof))
            throw new CloudAuthException("cloud_auth_request_invalid");

        var body = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["meshId"] = layoutId,
            ["nodeId"] = nodeId,
            ["deviceId"] = nodeId,
            ["generation"] = generation,
            ["proof"] = proof,
        };
        // 200 and 204 both count as a granted release with code "released". 404 yields an
        // Observed, ungranted "not_held" answer rather than a rejection, and every other status
        // goes to WitnessUnavailable.
        return Admit(cancellationToken, use => SendAsync(
            use,
            "/api/backshop/assistant/mesh/witness/release",
            body,
            grant.AccessToken,
            () => new CloudAuthResult<CloudMeshWitnessAnswer>(CloudAuthDisposition.Uncertain, null, "cloud_mesh_witness_uncertain"),
            (status, bytes) => status switch
            {
                HttpStatusCode.OK or HttpStatusCode.NoContent
                    => new CloudAuthResult<CloudMeshWitnessAnswer>(CloudAuthDisposition.Observed, CloudMeshWitnessAnswer.Refusal("released") with { Granted = true }, null),
                HttpStatusCode.NotFound => new CloudAuthResult<CloudMeshWitnessAnswer>(CloudAuthDisposition.Observed, CloudMeshWitnessAnswer.Refusal("not_held"), null),
                _ => WitnessUnavailable(status, bytes),
            },
            uncertainRefusals: true,
            maximumResponseBytes: MaximumPreferencesResponseBytes,
            sessionProof: grant.Stored.SessionProof));
    }

    /// <summary>
    /// 200 is parsed strictly. The `when` guard applies to both 400 and 409, which become Rejected
    /// only when TryParseWitnessAnswer produces an error code. Anything else, including a 400 with
    /// no code, is handled by WitnessUnavailable.
    /// </summary>
    private Task<CloudAuthResult<CloudMeshWitnessAnswer>> SendWitnessAsync(
        CloudAccessGrant grant, string path, object body, CancellationToken cancellationToken)
        => Admit(cancellationToken, use => SendAsync(
            use,
            path,
            body,
            grant.AccessToken,
            () => new CloudAuthResult<CloudMeshWitnessAnswer>(CloudAuthDisposition.Uncertain, null, "cloud_mesh_witness_uncertain"),
            (status, bytes) => status switch
            {
                HttpStatusCode.OK => new CloudAuthResult<CloudMeshWitnessAnswer>(CloudAuthDisposition.Observed, ParseWitnessAnswer(bytes), null),
                HttpStatusCode.BadRequest or HttpStatusCode.Conflict when TryParseWitnessAnswer(bytes) is { ErrorCode: not null } refusal
                    => new CloudAuthResult<CloudMeshWitnessAnswer>(CloudAuthDisposition.Rejected, refusal, refusal.ErrorCode),
                _ => WitnessUnavailable(status, bytes),
            },
            uncertainRefusals: true,
            maximumResponseBytes: MaximumPreferencesResponseBytes,
            sessionProof: grant.Stored.SessionProof));
}
