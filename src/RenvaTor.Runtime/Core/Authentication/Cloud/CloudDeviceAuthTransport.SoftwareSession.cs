namespace RenvaTor.Runtime.Core.Authentication.Cloud;

using System.Buffers;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenvaTor.Runtime.Contracts;

/// <summary>Exchanges the operator's verification code for a Cloud dispatch grant and manages the operating session. No secret leaves the device but the reviewed dispatch-token exchange — the verification code itself — and the returned operating-session tokens are stored opaquely and presented as Bearer tokens on catalog requests.</summary>
internal sealed partial class CloudDeviceAuthTransport : IDisposable, IAsyncDisposable
{
    /// <summary>Creates the authorized-account organization set and marks one organization current without migrating Catalog ownership.</summary>
    internal async Task<CloudAuthResult<CloudOrganizationDirectory>> OpenOrganizationDirectoryAsync(CloudAccessGrant grant, CancellationToken cancellationToken) =>
        await this.SendAsync(new CloudRequestCancellation(cancellationToken), "/api/rc/organizations/open", new Dictionary<string, object>(StringComparer.Ordinal),
            grant.AccessToken,
            () => new CloudAuthResult<CloudOrganizationDirectory>(CloudAuthDisposition.Uncertain, null, "cloud_catalog_write_uncertain"),
            static (status, bytes) => status == HttpStatusCode.OK
                ? new CloudAuthResult<CloudOrganizationDirectory>(CloudAuthDisposition.Observed, ParseOrganizationDirectory(bytes), null)
                : CatalogRefusal<CloudOrganizationDirectory>(status, true)).ConfigureAwait(false);

    /// <summary>Switches only the durable current Organization and projects the existing Cloud authority under the same session and device.</summary>
    internal async Task<CloudAuthResult<CloudAccessGrant>> SetCurrentOrganizationAsync(
        CloudAccessGrant prior, Guid targetOrganizationId, CloudRequestCancellation use)
    {
        // If the switch gets no usable answer, the result is reported as Unavailable rather than
        // Uncertain. The caller then keeps the prior grant as its current authority.
        return await this.SendAsync(use, "/api/rc/preferences/current-organization",
            new Dictionary<string, object>(StringComparer.Ordinal) { ["organizationId"] = targetOrganizationId.ToString("D") },
            prior.AccessToken,
            () => new CloudAuthResult<CloudAccessGrant>(CloudAuthDisposition.Unavailable, null, "cloud_organization_switch_unavailable"),
            (status, bytes) =>
            {
                // Any non-OK answer goes to the organization-switch refusal mapping before the
                // body is parsed, so a refusal body is never read as a grant.
                if (status != HttpStatusCode.OK) return OrganizationSwitchRefusal(status, bytes);
                using var document = CloudAuthProtocol.Document(bytes);
                // The grant is bound to this transport's origin and node id. The identity checks
                // below then compare it with the prior grant.
                var grant = CloudAuthProtocol.Grant(document.RootElement, this.origin, this.nodeId);
                // The new grant must keep the same user id and email as the prior grant and must
                // name exactly the requested organization. When the organization really changes,
                // the session id must also change. Re-selecting the current organization may keep
                // the same session. Any mismatch throws instead of returning Granted, so a grant
                // for another user, another organization or a reused session is never handed back.
                if (grant.Stored.Identity.UserId != prior.Stored.Identity.UserId
                    || grant.Stored.Identity.Email != prior.Stored.Identity.Email
                    || grant.Stored.Identity.OrganizationId != targetOrganizationId
                    || targetOrganizationId != prior.Stored.Identity.OrganizationId && grant.Stored.SessionId == prior.Stored.SessionId)
                    throw CloudAuthProtocol.Invalid();
                return new CloudAuthResult<CloudAccessGrant>(CloudAuthDisposition.Granted, grant, null);
            }).ConfigureAwait(false);
    }

    /// <summary>Counts one subject's throws at one switch from the Cloud dispatch record. True count: the AUTHORITATIVE odometer, or null when uncounted. The Cloud receipt is last-local-dispatch-wins by construction — each switch posts a COMPLETE snapshot of the catalog's ODOMETER_THROWS fact slots for that one device, and the server replaces that device's prior snapshot rather than merging (POST /api/rc/switch-throw-counts). So seeding a fresh catalog from this number and then climbing by real decoder edges can never be double-counted: every dispatch the count covers is already INSIDE it, and every throw after it arrives as a later local fact.</summary>
    internal async Task<CloudAuthResult<CloudSwitchThrowCountReceipt>> DispatchSwitchThrowCountsAsync(IReadOnlyList<CloudSwitchThrowCount> counts, CloudRequestCancellation use)
    {
        // Only realized counts with a non-empty accessory id are posted. If every input count is
        // filtered out, an empty "counts" array is still sent.
        var rows = counts.Where(count => count.Realized && count.AccessoryId != Guid.Empty).Select(count => new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["accessoryId"] = count.AccessoryId.ToString("D"), ["subjectId"] = count.SubjectId.ToString("D"), ["markCode"] = count.MarkCode, ["counted"] = count.Counted
        }).ToArray();
        // No access token is passed here, unlike the grant-based calls. An answer that never
        // arrives is reported as Uncertain, because the write may already have been applied.
        return await this.SendAsync(use, "/api/rc/switch-throw-counts", new Dictionary<string, object>(StringComparer.Ordinal) { ["counts"] = rows },
            null,
            () => new CloudAuthResult<CloudSwitchThrowCountReceipt>(CloudAuthDisposition.Uncertain, null, "cloud_catalog_write_uncertain"),
            (status, bytes) => status == HttpStatusCode.OK
                ? new CloudAuthResult<CloudSwitchThrowCountReceipt>(CloudAuthDisposition.Observed, ParseSwitchThrowCounts(bytes), null)
                : CatalogRefusal<CloudSwitchThrowCountReceipt>(status, true)).ConfigureAwait(false);
    }

    /// <summary>Requests one package export for the granted account.</summary>
    internal async Task<CloudAuthResult<CloudPackageExportOutcome>> RequestPackageExportAsync(CloudAccessGrant grant, CloudPackageExportPayload payload, CancellationToken cancellationToken) =>
        await this.SendAsync(new CloudRequestCancellation(cancellationToken), "/api/rc/packages/exports", payload.ToStoredContractObject(), grant.AccessToken,
            () => new CloudAuthResult<CloudPackageExportOutcome>(CloudAuthDisposition.Uncertain, null, "cloud_catalog_write_uncertain"),
            this.ParsePackageExportResponse).ConfigureAwait(false);

    /// <summary>Reads the owner package queue into caller-owned immutable states.</summary>
    internal async Task<CloudAuthResult<CloudPackageJobStatus>> FetchPackageJobsAsync(CloudAccessGrant grant, CancellationToken cancellationToken) =>
        await this.SendAsync(new CloudRequestCancellation(cancellationToken), "/api/rc/packages/jobs", new Dictionary<string, object>(StringComparer.Ordinal), grant.AccessToken,
            () => new CloudAuthResult<CloudPackageJobStatus>(CloudAuthDisposition.Unavailable, null, "cloud_packages_unavailable"),
            static (status, bytes) => status == HttpStatusCode.OK
                ? new CloudAuthResult<CloudPackageJobStatus>(CloudAuthDisposition.Observed, ParsePackageJobs(bytes), null)
                : CatalogRefusal<CloudPackageJobStatus>(status, false)).ConfigureAwait(false);

    /// <summary>Reads Cloud-owned Stored UI preferences after normal Cloud session transport.</summary>
    internal async Task<CloudAuthResult<CloudInterfacePreferences>> FetchInterfacePreferencesAsync(Uri origin, string accessToken, CancellationToken cancellationToken)
    {
        // This call builds its own session client from the given origin and token and does not go
        // through the shared send path. Cancellation and transport failures therefore surface as
        // exceptions instead of an Uncertain or Unavailable result.
        using var client = await SessionClient(origin, accessToken, cancellationToken).ConfigureAwait(false);
        using var response = await client.PostAsync("/api/rc/preferences/lookup",
            new StringContent("{}", Encoding.UTF8, "application/json"), cancellationToken).ConfigureAwait(false);
        // The body is read before the status is checked, because a successful answer is parsed
        // from it.
        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        // Any status other than 200 becomes Unavailable with a fixed reason, and the response body
        // is ignored.
        return response.StatusCode == HttpStatusCode.OK
            ? new(CloudAuthDisposition.Observed, CloudPreferencesCodec.Parse(bytes), null)
            : new(CloudAuthDisposition.Unavailable, null, "cloud_interface_preferences_unavailable");
    }

    /// <summary>Writes one snapshot-confirmed interface change; the exact received object must echo.</summary>
    internal async Task<CloudAuthResult<CloudInterfacePreferences>> WriteInterfacePreferencesAsync(
        Uri origin, string accessToken, CloudInterfacePreferenceChange change, CancellationToken cancellationToken)
    {
        // A null change throws before any client is opened, so nothing is sent.
        if (change is null) throw CloudPreferencesCodec.Invalid(null);
        using var client = await SessionClient(origin, accessToken, cancellationToken).ConfigureAwait(false);
        // The body is the codec's encoding of the expected received bytes. It is turned back into
        // a UTF-8 string only because StringContent needs text. The server must echo this same
        // object for the write to count.
        using var request = new StringContent(Encoding.UTF8.GetString(CloudPreferencesCodec.Encode(change.ExpectedReceivedBytes)), Encoding.UTF8, "application/json");
        using var response = await client.PostAsync("/api/rc/preferences/write", request, cancellationToken).ConfigureAwait(false);
        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        // The refusal reason is decoded from every response body, including OK ones, but it is
        // only used on the failure branch. When the body carries no reason, the generic
        // write-unavailable reason is used.
        var failed = CloudPreferencesCodec.Reason(bytes);
        // Only 200 OK is parsed as preferences. Any other status takes its disposition from the
        // decoded refusal and not from the HTTP status.
        return response.StatusCode == HttpStatusCode.OK
            ? new(CloudAuthDisposition.Observed, CloudPreferencesCodec.Parse(bytes), null)
            : new(failed.Disposition, null, failed.Reason ?? "cloud_interface_preference_write_unavailable");
    }

    /// <summary>Loads the server-owned, room-GROUPED panel answer the caller's role earns, for the Cover tab. The Cloud does the grouping and the flattening prohibition; this reader only decodes. A role with no surface at all — no tenancy, an inert edge, or an unknown word — is answered with 404 and is therefore Unavailable-with-refusal, which the face renders as nothing rather than as an empty wall.</summary>
    internal async Task<CloudAuthResult<CloudRolePanelSnapshot>> GetRolePanelAsync(CloudAccessGrant grant, CloudRequestCancellation use) =>
        await this.SendAsync(use, "/api/operating/role-panel", new Dictionary<string, object>(StringComparer.Ordinal), grant.AccessToken,
            () => new CloudAuthResult<CloudRolePanelSnapshot>(CloudAuthDisposition.Uncertain, null, "cloud_catalog_write_uncertain"),
            (status, bytes) => status == HttpStatusCode.OK
                ? new CloudAuthResult<CloudRolePanelSnapshot>(CloudAuthDisposition.Observed, ParseRolePanel(bytes), null)
                : CatalogRefusal<CloudRolePanelSnapshot>(status, false)).ConfigureAwait(false);

    /// <summary>Lists the realized operating-session repository (POST /api/rc/operating-sessions/realized-list), Layout-scoped when an owned anchor is given. The Layout list is the picker's ONLY honest witness of what the Cloud actually realized — a fresh catalog where this comes back empty may offer Start, because a second Start supersedes nothing and proves which operating unit just ran (live proof 2026-08-18b). Trains, movements, and session locks ride alone in trainKeys/openMovements/sessionLocks, each resolving against the session's OWN train_keys — a movement priced on crew from any earlier Tracking stint is published under no key, so it can never present as a live operating unit (live proof 2026-08-23a, which showed a week-old priced move owning a session's only displayed train). Item 034 adds pending business, completed trips, and a train's real movement/trip key maps; one Operating and one Operating Change remain separate top-level lanes. The server's CALL NOW decision and its own marshalling answer ride in avCallNow and avMarshalling. An empty answer is the valid state of a layout never operated under Cloud. Read-only.</summary>
    internal async Task<CloudAuthResult<RenvaTor.Runtime.Contracts.CloudOperatingSessionSnapshot>> FetchOperatingSessionRepositoryAsync(CloudAccessGrant grant, Guid? layoutAnchorId, CloudRequestCancellation use)
    {
        // The body starts empty, so a call without an anchor asks for the unscoped repository
        // list.
        var body = new Dictionary<string, object>(StringComparer.Ordinal);
        // The layout anchor is added only when one is given. It is formatted as a hyphenated GUID
        // ("D"), like every id this class sends.
        if (layoutAnchorId is { } anchor) body["layoutAnchorId"] = anchor.ToString("D");
        return await this.SendAsync(use, "/api/rc/operating-sessions/realized-list", body, grant.AccessToken,
            () => new CloudAuthResult<RenvaTor.Runtime.Contracts.CloudOperatingSessionSnapshot>(CloudAuthDisposition.Uncertain, null, "cloud_catalog_write_uncertain"),
            (status, bytes) => status == HttpStatusCode.OK
                ? new CloudAuthResult<RenvaTor.Runtime.Contracts.CloudOperatingSessionSnapshot>(CloudAuthDisposition.Observed, ParseOperatingSessionRepository(bytes), null)
                : CatalogRefusal<RenvaTor.Runtime.Contracts.CloudOperatingSessionSnapshot>(status, true)).ConfigureAwait(false);
    }

    /// <summary>Reads the Engine's ONLY authority on who this installation is: `GET /authority/session`, a session-gated exchange over the ALREADY built authority code path — every fact re-observed at the moment of the read, never a remembered answer. Item 1 of the governing rewrite retires the Software-escalation catalog fetch, which is exactly what kept mislabelling a primary Engine as a Software one; and the profile is replaced here only by an AUTHORITATIVE answer, so an Offline or Rejected disposition leaves the previous value in place rather than inventing one.</summary>
    internal async Task<CloudAuthResult<RenvaTor.Runtime.Contracts.CloudSessionAuthority>> FetchSessionAuthorityAsync(CloudAccessGrant grant, CloudRequestCancellation use) =>
        await this.SendAsync(use, "/api/rc/authority/session", new Dictionary<string, object>(StringComparer.Ordinal), grant.AccessToken,
            () => new CloudAuthResult<RenvaTor.Runtime.Contracts.CloudSessionAuthority>(CloudAuthDisposition.Uncertain, null, "cloud_catalog_write_uncertain"),
            (status, bytes) => status == HttpStatusCode.OK
                ? new CloudAuthResult<RenvaTor.Runtime.Contracts.CloudSessionAuthority>(CloudAuthDisposition.Observed, CatalogRequests.ParseSessionAuthority(bytes), null)
                : CatalogRefusal<RenvaTor.Runtime.Contracts.CloudSessionAuthority>(status, false)).ConfigureAwait(false);

    /// <summary>Reads the Hosted Capability's read-only readiness at session open (Item 024: POST /api/rc/ops/readiness) and retains it — opening the Hosted operating surface is the first point the Desktop declares which plane it is. Optional by design: an older host that lacks Item 023 answers 404/400 and the gate simply stays on its built-in profile until a later call succeeds or a founder enables an override.</summary>
    internal async Task<CloudAuthResult<RenvaTor.Runtime.Contracts.CloudOpsReadinessSnapshot>> FetchOpsReadinessAsync(CloudAccessGrant grant, CloudRequestCancellation use) =>
        await this.SendAsync(use, "/api/rc/ops/readiness", new Dictionary<string, object>(StringComparer.Ordinal), grant.AccessToken,
            () => new CloudAuthResult<RenvaTor.Runtime.Contracts.CloudOpsReadinessSnapshot>(CloudAuthDisposition.Uncertain, null, "cloud_catalog_write_uncertain"),
            (status, bytes) => status == HttpStatusCode.OK
                ? new CloudAuthResult<RenvaTor.Runtime.Contracts.CloudOpsReadinessSnapshot>(CloudAuthDisposition.Observed, ParseOpsReadiness(bytes), null)
                : CatalogRefusal<RenvaTor.Runtime.Contracts.CloudOpsReadinessSnapshot>(status, true)).ConfigureAwait(false);

    /// <summary>Loads the Projection Reader's read-only picker for one layout, through the subordinate Software escalation session when one is already open (Item 4).</summary>
    internal async Task<CloudAuthResult<RenvaTor.Runtime.Contracts.CloudOpsSessionSnapshot>> FetchOpsSessionsAsync(Guid layoutAnchorId, CloudRequestCancellation use)
    {
        // There is no grant parameter. Authorization comes from the Software-session send path.
        var body = new Dictionary<string, object>(StringComparer.Ordinal) { ["layoutAnchorId"] = layoutAnchorId.ToString("D") };
        return await this.SendUnderSoftwareSessionAsync(use, "/api/rc/ops/sessions/lookup", body,
            () => new CloudAuthResult<RenvaTor.Runtime.Contracts.CloudOpsSessionSnapshot>(CloudAuthDisposition.Uncertain, null, "cloud_catalog_write_uncertain"),
            (status, bytes) => status == HttpStatusCode.OK
                ? new CloudAuthResult<RenvaTor.Runtime.Contracts.CloudOpsSessionSnapshot>(CloudAuthDisposition.Observed, ParseOpsSessions(bytes), null)
                : CatalogRefusal<RenvaTor.Runtime.Contracts.CloudOpsSessionSnapshot>(status, true)).ConfigureAwait(false);
    }

    /// <summary>Declares the operating online (Item 012 blocks until its Devices answer Idle — POST /api/rc/ops/sessions/start-all, the operator's one AC action), under the subordinate Software session when one is open.</summary>
    internal async Task<CloudAuthResult<RenvaTor.Runtime.Contracts.CloudOpsSessionSnapshot>> StartAllOpsSessionsAsync(Guid layoutAnchorId, CloudRequestCancellation use)
    {
        // Same body shape as the lookup. The answer is parsed as the same session snapshot, so a
        // start returns the resulting picker state.
        var body = new Dictionary<string, object>(StringComparer.Ordinal) { ["layoutAnchorId"] = layoutAnchorId.ToString("D") };
        return await this.SendUnderSoftwareSessionAsync(use, "/api/rc/ops/sessions/start-all", body,
            () => new CloudAuthResult<RenvaTor.Runtime.Contracts.CloudOpsSessionSnapshot>(CloudAuthDisposition.Uncertain, null, "cloud_catalog_write_uncertain"),
            (status, bytes) => status == HttpStatusCode.OK
                ? new CloudAuthResult<RenvaTor.Runtime.Contracts.CloudOpsSessionSnapshot>(CloudAuthDisposition.Observed, ParseOpsSessions(bytes), null)
                : CatalogRefusal<RenvaTor.Runtime.Contracts.CloudOpsSessionSnapshot>(status, true)).ConfigureAwait(false);
    }

    /// <summary>Declares the operating offline (Item 012 blocks until its Devices answer Stopped), under the subordinate Software session when one is open.</summary>
    internal async Task<CloudAuthResult<RenvaTor.Runtime.Contracts.CloudOpsSessionSnapshot>> StopAllOpsSessionsAsync(Guid layoutAnchorId, CloudRequestCancellation use)
    {
        // Mirrors start-all against the stop endpoint, and the answer is parsed as the same
        // snapshot type.
        var body = new Dictionary<string, object>(StringComparer.Ordinal) { ["layoutAnchorId"] = layoutAnchorId.ToString("D") };
        return await this.SendUnderSoftwareSessionAsync(use, "/api/rc/ops/sessions/stop-all", body,
            () => new CloudAuthResult<RenvaTor.Runtime.Contracts.CloudOpsSessionSnapshot>(CloudAuthDisposition.Uncertain, null, "cloud_catalog_write_uncertain"),
            (status, bytes) => status == HttpStatusCode.OK
                ? new CloudAuthResult<RenvaTor.Runtime.Contracts.CloudOpsSessionSnapshot>(CloudAuthDisposition.Observed, ParseOpsSessions(bytes), null)
                : CatalogRefusal<RenvaTor.Runtime.Contracts.CloudOpsSessionSnapshot>(status, true)).ConfigureAwait(false);
    }

    /// <summary>Registers a new offline Track Plan in the operator's Catalog under the subordinate Software escalation session when one is already open (POST /api/rc/ops/sessions — Item 4). 200 OK or 201 Created is the observed success; a refusal's list-argument codes ride back UNREDACTED as the receipt's Refusals so the face can present exactly the operator's own mistakes.</summary>
    internal async Task<CloudAuthResult<RenvaTor.Runtime.Contracts.CloudOpsSessionReceipt>> RegisterOpsSessionAsync(Guid layoutAnchorId, string subjectName, CloudRequestCancellation use)
    {
        // The kind is always the offline-design kind. The subject name is sent exactly as given.
        var body = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["kind"] = RenvaTor.Runtime.Contracts.CloudOpsSessionKinds.OfflineDesign,
            ["layoutAnchorId"] = layoutAnchorId.ToString("D"),
            ["subjectName"] = subjectName,
        };
        return await this.SendUnderSoftwareSessionAsync(use, "/api/rc/ops/sessions", body,
            () => new CloudAuthResult<RenvaTor.Runtime.Contracts.CloudOpsSessionReceipt>(CloudAuthDisposition.Uncertain, null, "cloud_catalog_write_uncertain"),
            (status, bytes) =>
            {
                // Both 200 OK and 201 Created count as success, and the created receipt is parsed
                // from the body.
                return status is HttpStatusCode.OK or HttpStatusCode.Created
                ? ParseOpsSessionCreated(bytes)
                : status == HttpStatusCode.BadRequest
                ? new CloudAuthResult<RenvaTor.Runtime.Contracts.CloudOpsSessionReceipt>(CloudAuthDisposition.Rejected, new RenvaTor.Runtime.Contracts.CloudOpsSessionReceipt(Guid.Empty, RefusalWords(bytes)), "cloud_ops_session_rejected")
                : CatalogRefusal<RenvaTor.Runtime.Contracts.CloudOpsSessionReceipt>(status, true);
            }).ConfigureAwait(false);
    }

    /// <summary>Loads the lead's open layout set (GET /api/rc/ops/layout-sessions — Item 012 Build Order 52). A layout lock is an explicit OPEN/ACTIVE row: both authority planes stay offline until its Devices have been driven Off, and its answer carries "this layout: never locked" markers for an empty repository.</summary>
    internal async Task<CloudAuthResult<RenvaTor.Runtime.Contracts.CloudOpsLayoutState>> FetchOpsLayoutStateAsync(CloudRequestCancellation use) =>
        await this.SendAsync(use, "/api/rc/ops/layout-sessions", new Dictionary<string, object>(StringComparer.Ordinal), null,
            () => new CloudAuthResult<RenvaTor.Runtime.Contracts.CloudOpsLayoutState>(CloudAuthDisposition.Uncertain, null, "cloud_catalog_write_uncertain"),
            (status, bytes) => status == HttpStatusCode.OK
                ? new CloudAuthResult<RenvaTor.Runtime.Contracts.CloudOpsLayoutState>(CloudAuthDisposition.Observed, ParseOpsLayoutState(bytes), null)
                : CatalogRefusal<RenvaTor.Runtime.Contracts.CloudOpsLayoutState>(status, true)).ConfigureAwait(false);

    /// <summary>Declares one per-root authority plane offline (Item 012: Desktop Save, codes "Gate the splitter subscriber by claim" and "Define the Realized-vs-Applied pairing"). Desktop Office and Hosted are distinct storage authorities, not their owners' separate rooms; root and direction ride in the receipt's refusals UNREDACTED and the Cloud answer's RefusedActionWords translates them to operator language at the face.</summary>
    internal async Task<CloudAuthResult<RenvaTor.Runtime.Contracts.CloudOpsSessionAction>> StopOpsLayoutRoomSaveDirectionAsync(Guid layoutAnchorId, RenvaTor.Runtime.Contracts.CloudOpsDirection direction, string root, CloudRequestCancellation use)
    {
        // The direction is sent as a word. Upload maps to "upload" and Download maps to
        // "download". Any other enum value, including one added later, is sent as
        // "all-directions".
        var body = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["layoutAnchorId"] = layoutAnchorId.ToString("D"),
            ["direction"] = direction switch { RenvaTor.Runtime.Contracts.CloudOpsDirection.Upload => "upload", RenvaTor.Runtime.Contracts.CloudOpsDirection.Download => "download", _ => "all-directions" },
            ["root"] = root,
        };
        return await this.SendUnderSoftwareSessionAsync(use, "/api/rc/ops/sessions/stop-for-room-save-direction", body,
            () => new CloudAuthResult<RenvaTor.Runtime.Contracts.CloudOpsSessionAction>(CloudAuthDisposition.Uncertain, null, "cloud_catalog_write_uncertain"),
            (status, bytes) => status == HttpStatusCode.OK
                ? new CloudAuthResult<RenvaTor.Runtime.Contracts.CloudOpsSessionAction>(CloudAuthDisposition.Observed, ParseOpsAction(bytes), null)
                : CatalogRefusal<RenvaTor.Runtime.Contracts.CloudOpsSessionAction>(status, true)).ConfigureAwait(false);
    }

    /// <summary>Writes one layout-editor file, or has the Cloud open a Designing from valid bytes (Item 024), and reports the receipt.</summary>
    internal async Task<CloudAuthResult<RenvaTor.Runtime.Contracts.CloudEditorWriteReceipt>> RememberLayoutEditorWriteOrOpenAsync(Guid layoutAnchorId, Guid operatingSessionId, string track, byte[] bytes, string expectedSha256, CloudRequestCancellation use)
    {
        // File bytes are sent as Base64 inside the JSON body. The expected SHA-256 is passed as
        // given and is not computed here, so the caller must supply the hash that belongs to these
        // bytes.
        var body = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["layoutAnchorId"] = layoutAnchorId.ToString("D"),
            ["operatingSessionId"] = operatingSessionId.ToString("D"),
            ["track"] = track,
            ["bytes"] = Convert.ToBase64String(bytes),
            ["expectedSha256"] = expectedSha256,
        };
        return await this.SendUnderSoftwareSessionAsync(use, "/api/rc/layout-editor/files-or-open", body,
            () => new CloudAuthResult<RenvaTor.Runtime.Contracts.CloudEditorWriteReceipt>(CloudAuthDisposition.Uncertain, null, "cloud_catalog_write_uncertain"),
            (status, answerBytes) =>
            {
                // Non-OK statuses never reach the receipt parser.
                if (status != HttpStatusCode.OK) return CatalogRefusal<RenvaTor.Runtime.Contracts.CloudEditorWriteReceipt>(status, true);
                // The track is passed in so the receipt is parsed against the track that was
                // written.
                var receipt = ParseEditorWriteReceipt(track, answerBytes);
                // A 200 answer can still be a rejection: a receipt with a refusal becomes Rejected
                // with the editor-write reason, but the receipt is still returned so its refusal
                // can be shown.
                return new CloudAuthResult<RenvaTor.Runtime.Contracts.CloudEditorWriteReceipt>(
                    receipt.Refusal is null ? CloudAuthDisposition.Observed : CloudAuthDisposition.Rejected,
                    receipt, receipt.Refusal is null ? null : "cloud_editor_write_rejected");
            }).ConfigureAwait(false);
    }

    /// <summary>Reads one operating session's Designings: the entry id whose Bytes are the positive server current. Meant for callers already holding a grant — a floor's product downloads use this shape directly (today 401 for floor grants; the surface is provider-ready).</summary>
    internal async Task<CloudAuthResult<RenvaTor.Runtime.Contracts.CloudEditorDocument>> FetchLayoutEditorOperatingSessionAsync(CloudAccessGrant grant, Guid operatingSessionId, CloudRequestCancellation use)
    {
        // The operating session id is the only field in the request.
        var body = new Dictionary<string, object>(StringComparer.Ordinal) { ["operatingSessionId"] = operatingSessionId.ToString("D") };
        // A refusal here is mapped with the same flag as the other reads, not as a write.
        return await this.SendAsync(use, "/api/rc/layout-editor/files", body, grant.AccessToken,
            () => new CloudAuthResult<RenvaTor.Runtime.Contracts.CloudEditorDocument>(CloudAuthDisposition.Uncertain, null, "cloud_catalog_write_uncertain"),
            (status, bytes) => status == HttpStatusCode.OK
                ? new CloudAuthResult<RenvaTor.Runtime.Contracts.CloudEditorDocument>(CloudAuthDisposition.Observed, ParseEditorDocument(bytes), null)
                : CatalogRefusal<RenvaTor.Runtime.Contracts.CloudEditorDocument>(status, false)).ConfigureAwait(false);
    }

    /// <summary>Ends one operating session (Item 012 Build Order 46 node live-proof companion) under the subordinate Software session when one is open.</summary>
    internal async Task<CloudAuthResult<RenvaTor.Runtime.Contracts.CloudOpsSessionAction>> EndOpsSessionAsync(Guid operatingSessionId, CloudRequestCancellation use)
    {
        // This overload goes through the Software-session path and takes no grant.
        var body = new Dictionary<string, object>(StringComparer.Ordinal) { ["operatingSessionId"] = operatingSessionId.ToString("D") };
        return await this.SendUnderSoftwareSessionAsync(use, "/api/rc/ops/sessions/end", body,
            () => new CloudAuthResult<RenvaTor.Runtime.Contracts.CloudOpsSessionAction>(CloudAuthDisposition.Uncertain, null, "cloud_catalog_write_uncertain"),
            (status, bytes) => status == HttpStatusCode.OK
                ? new CloudAuthResult<RenvaTor.Runtime.Contracts.CloudOpsSessionAction>(CloudAuthDisposition.Observed, ParseOpsAction(bytes), null)
                : CatalogRefusal<RenvaTor.Runtime.Contracts.CloudOpsSessionAction>(status, true)).ConfigureAwait(false);
    }

    /// <summary>Ends one Cloud operating session under an operating grant — the Launcher's Third Transition companion (New Desktop Launcher Build Order 7). THE SESSION'S CLIENT BINDING DECIDES: a session that began under any client — today the Hosted Capability's surface — is reachable only by a grant from that same client, and a grant whose provenance is null answers OPERATING ONLY, so the Hosted resume levers stay on the Software/founder path (which is what the Projection Reader button dispatches). A nil grant is the contract violation, not a plane switch.</summary>
    internal async Task<CloudAuthResult<RenvaTor.Runtime.Contracts.CloudOpsSessionAction>> EndOpsSessionAsync(CloudAccessGrant? grant, Guid operatingSessionId, CloudRequestCancellation use)
    {
        // A null grant is a caller error and throws before any request is built. It does not fall
        // back to the Software-session overload.
        if (grant is null) throw new InvalidOperationException("cloud_operating_end_grant_required");
        // The body matches the Software-session overload. Only the authorization path differs.
        var body = new Dictionary<string, object>(StringComparer.Ordinal) { ["operatingSessionId"] = operatingSessionId.ToString("D") };
        // The grant's own access token is sent, so the server decides by that grant whether the
        // session can be ended.
        return await this.SendAsync(use, "/api/rc/ops/sessions/end", body, grant.AccessToken,
            () => new CloudAuthResult<RenvaTor.Runtime.Contracts.CloudOpsSessionAction>(CloudAuthDisposition.Uncertain, null, "cloud_catalog_write_uncertain"),
            (status, bytes) => status == HttpStatusCode.OK
                ? new CloudAuthResult<RenvaTor.Runtime.Contracts.CloudOpsSessionAction>(CloudAuthDisposition.Observed, ParseOpsAction(bytes), null)
                : CatalogRefusal<RenvaTor.Runtime.Contracts.CloudOpsSessionAction>(status, true)).ConfigureAwait(false);
    }
}
