/*
 * Serves locomotive speed profile reads and selections, queues and uploads block measurements, and
 * builds and starts this process's mesh service. Profile requests first check that the owner's
 * account operates locally and is the account the caller saw. The work then runs inside an
 * organization operation, and the native speed inventory is projected into paged, per-variant
 * snapshots. Queued measurement uploads are sent to the cloud one pass at a time, and each upload
 * is completed, noted or left waiting. The mesh service gets its authority inputs as delegates
 * over the session authority, the witness and the transport, and a displaced node relinquishes,
 * stops, releases and closes in that order.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Core;
using RenvaTor.Runtime.Core.Authentication.Cloud;
using RenvaTor.Runtime.Core.Mesh;
using RenvaTor.Runtime.Core.Organizations;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Contracts.Mesh;

namespace RenvaTor.Runtime.Host;

internal sealed partial class RuntimeProcessState : IAsyncDisposable
{
    /// <summary>
    /// Selecting reuses the shared profile path with a read at offset zero, no filter and no save,
    /// so the reply is the first unfiltered page with the selected locomotive's variants.
    /// </summary>
    internal Task<LocomotiveSpeedProfilesResult> SelectLocomotiveSpeedProfileAsync(
        OperatorAccountOwner owner, SelectLocomotiveSpeedProfileRequest request,
        UserAccountSnapshot requestAccount, CancellationToken token)
        => LocomotiveSpeedProfilesAsync(
            owner,
            new ReadLocomotiveSpeedProfilesRequest(
                request.MountId,
                request.ExpectedCatalogRevision,
                request.LocomotiveId,
                0,
                null),
            null,
            request,
            requestAccount,
            token);

    /// <summary>
    /// The result pairs a success flag with the owner's latest account snapshot, and an error code
    /// such as auth_required or auth_account_changed when the run is refused or the account moves
    /// underneath it.
    /// </summary>
    private async Task<LocomotiveSpeedProfilesResult> LocomotiveSpeedProfilesAsync(
        OperatorAccountOwner owner, ReadLocomotiveSpeedProfilesRequest request,
        SaveLocomotiveSpeedProfileRequest? save,
        SelectLocomotiveSpeedProfileRequest? select, UserAccountSnapshot requestAccount,
        CancellationToken token)
    {
        UserAccountSnapshot account = owner.Snapshot;
        // Refuses unless the account operates locally and carries both an authorized organization
        // and a non-empty user id, which become the organization and operator for the operation.
        if (!UserAccountOperating.OperatesLocally(account) ||
            account.AuthorizedOrganizationId is not { } organization ||
            account.UserId is not { } operatorId ||
            operatorId == Guid.Empty)
            return new LocomotiveSpeedProfilesResult(
                false, account, OrganizationFilesSnapshot.Empty, null, "auth_required");
        // The caller's account must still be the owner's current account, so a request built
        // against an earlier sign-in is turned away before any files are touched.
        if (account != requestAccount)
            return new LocomotiveSpeedProfilesResult(
                false, account, OrganizationFilesSnapshot.Empty, null, "auth_account_changed");
        // The read, save or select runs on the mounted files inside the organization operation;
        // the projected profiles come back through the one-element slot.
        var profiles = new LocomotiveSpeedProfilesSnapshot?[1];
        // The delegate checks the account again against the one the operation runs under,
        // returning auth_account_changed instead of reading when they differ.
        UserAccountResult outcome = await owner.RunOrganizationOperationAsync(
            organization,
            current => current != account
                ? Task.FromResult<string?>("auth_account_changed")
                : ReadLocomotiveSpeedProfilesAsync(request, save, select, organization, operatorId, profiles),
            token,
            account,
            null).ConfigureAwait(false);
        // The snapshot is read again after the await because the account can change while the
        // operation runs; a mismatch with the outcome's account discards the result.
        UserAccountSnapshot result = owner.Snapshot;
        if (result != outcome.Account)
            return new LocomotiveSpeedProfilesResult(
                false, result, OrganizationFilesSnapshot.Empty, null,
                "auth_account_changed");
        // Organization files are observed for the final account, and profiles are handed back only
        // on success, so a failed save or select never returns a stale slot.
        return new LocomotiveSpeedProfilesResult(
            outcome.Success, result, ObserveOrganizationFiles(result),
            outcome.Success ? profiles[0] : null, outcome.ErrorMessage);
    }

    /// <summary>
    /// Returns null when the selection may be applied, otherwise a refusal code. When both ids are
    /// empty the locomotive error wins; a known locomotive with no library, or a variant id absent
    /// from its library, gives selection_invalid.
    /// </summary>
    private static string? SelectLocomotiveSpeedProfileRefusal(
        OrganizationLocomotiveSpeedInventory inventory,
        SelectLocomotiveSpeedProfileRequest request)
    {
        if (request.LocomotiveId == Guid.Empty || request.VariantId == Guid.Empty)
            return request.LocomotiveId == Guid.Empty
                ? "native_speed_profile_locomotive_invalid"
                : "native_speed_profile_selection_invalid";
        if (inventory.Sources.FirstOrDefault(row => row.LocomotiveId == request.LocomotiveId) is not { } source)
            return "native_speed_profile_locomotive_invalid";
        NativeLocomotiveSpeedLibrary? current = inventory.Libraries.FirstOrDefault(
            row => row.LocomotiveId == request.LocomotiveId);
        NativeLocomotiveSpeedVariant? variant = current?.Variants.FirstOrDefault(
            row => row.VariantId == request.VariantId);
        if (variant is null)
            return "native_speed_profile_selection_invalid";
        return ProfileApplicabilityReason(source, variant);
    }

    /// <summary>
    /// Converts contract timings to native measurements; a default or empty array yields an empty
    /// array, so callers never receive a default ImmutableArray.
    /// </summary>
    private static ImmutableArray<NativeLocomotiveSpeedMeasurement> Timings(
        ImmutableArray<LocomotiveSpeedTiming> timings) =>
        !timings.IsDefaultOrEmpty
            ? [.. timings.Select(row => new NativeLocomotiveSpeedMeasurement(row.Step, row.DistanceMm, row.ElapsedSeconds))]
            : [];

    /// <summary>
    /// Builds one page of choices plus the detail of one selected locomotive. Libraries are keyed
    /// by locomotive id, and TryAdd keeps the first library when two share an id. Paging applies to
    /// filtered matches only: an offset past the match count gives an empty page while the totals
    /// still report both counts, and a negative offset skips nothing.
    /// </summary>
    private static LocomotiveSpeedProfilesSnapshot ProjectLocomotiveSpeedProfiles(
        OrganizationLocomotiveSpeedInventory inventory, Guid? locomotiveId,
        int offset, string? filter, bool editable)
    {
        Dictionary<Guid, NativeLocomotiveSpeedLibrary> libraries = [];
        foreach (NativeLocomotiveSpeedLibrary library in inventory.Libraries)
            libraries.TryAdd(library.LocomotiveId, library);
        // An empty or null filter matches every source; otherwise it matches the name or the
        // locomotive id's text form, ignoring case.
        var matches = inventory.Sources
            .Where(row => string.IsNullOrEmpty(filter) ||
                row.Name.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                row.LocomotiveId.ToString().Contains(filter, StringComparison.OrdinalIgnoreCase))
            .ToImmutableArray();
        OrganizationLocomotiveSpeedSource? selectedSource = null;
        // The selected locomotive is looked up among all sources, not just the filtered matches,
        // so a filter cannot hide it.
        if (locomotiveId is { } selectedId)
            selectedSource = inventory.Sources.FirstOrDefault(row => row.LocomotiveId == selectedId);
        NativeLocomotiveSpeedLibrary? selected =
            selectedSource is not null && libraries.TryGetValue(
                selectedSource.LocomotiveId, out NativeLocomotiveSpeedLibrary? found)
            ? found
            : null;
        // A missing library gives revision zero, no selected variant and no variants. A read-only
        // projection carries organization_session_active as its reason.
        return new(
            inventory.MountId,
            inventory.OrganizationId,
            inventory.CatalogRevision,
            inventory.Sources.Length,
            matches.Length,
            offset,
            filter,
            [.. matches.Skip(offset).Take(MaximumSpeedProfilesPerPage)
                .Select(row => Choice(row, libraries, editable))],
            selectedSource is null ? null : Choice(selectedSource, libraries, editable),
            selected?.LibraryRevision ?? 0,
            selected?.SelectedVariantId,
            selected is null
                ? []
                : [.. selected.Variants.Select(row => Variant(row, selectedSource))],
            editable,
            editable ? null : "organization_session_active",
            ProjectBrakingObservations(selected));
    }

    /// <summary>
    /// A choice counts as complete only when editing is allowed and the source is bound and
    /// available. The source's own unavailable reason takes precedence over the session-active
    /// reason.
    /// </summary>
    private static LocomotiveSpeedProfileChoice Choice(
        OrganizationLocomotiveSpeedSource source,
        Dictionary<Guid, NativeLocomotiveSpeedLibrary> libraries,
        bool editable)
    {
        libraries.TryGetValue(source.LocomotiveId, out NativeLocomotiveSpeedLibrary? library);
        bool complete = editable && source.Binding is not null && source.UnavailableReason is null;
        return new(
            source.LocomotiveId,
            source.Name,
            source.ScaleRatio,
            library?.Variants.Length ?? 0,
            library?.SelectedVariantId,
            complete,
            source.UnavailableReason ?? (editable ? null : "organization_session_active"));
    }

    /// <summary>
    /// The variant's applicability flag and reason come from the same check, so an applicable
    /// variant always has a null reason.
    /// </summary>
    private static LocomotiveSpeedProfileVariant Variant(
        NativeLocomotiveSpeedVariant variant, OrganizationLocomotiveSpeedSource source)
    {
        string? reason = ProfileApplicabilityReason(source, variant);
        return new(
            variant.VariantId,
            variant.Name,
            variant.OperatorId,
            variant.RecordedAtUtc,
            variant.Binding.ScaleRatio,
            variant.Binding.DecoderKind,
            variant.Binding.MetadataDigest,
            variant.Binding.Cv3,
            variant.Binding.Cv4,
            Timings(variant.Forward),
            Timings(variant.Reverse),
            reason is null,
            reason);
    }

    private static ImmutableArray<LocomotiveSpeedTiming> Timings(
        ImmutableArray<NativeLocomotiveSpeedMeasurement> timings) =>
        !timings.IsDefaultOrEmpty
            ? [.. timings.Select(row => new LocomotiveSpeedTiming(
                row.Step, row.DistanceMm, row.ElapsedSeconds))]
            : [];

    /// <summary>
    /// Checks run in order: missing source, the source's own unavailable reason, no binding, then a
    /// binding the variant does not match. Only a source that passes all four returns null.
    /// </summary>
    private static string? ProfileApplicabilityReason(
        OrganizationLocomotiveSpeedSource source, NativeLocomotiveSpeedVariant variant)
    {
        if (source is null)
            return "native_speed_profile_source_missing";
        if (source.UnavailableReason is not null)
            return source.UnavailableReason;
        if (source.Binding is null)
            return "native_speed_profile_source_unavailable";
        if (!variant.Matches(source.Binding))
            return BindingMismatch;
        return null;
    }

    /// <summary>
    /// Known profile error codes travel back unchanged as the message; any other exception is
    /// mapped by FileFailure.
    /// </summary>
    private static string LocomotiveSpeedProfileFailure(Exception error) =>
        error.Message switch
        {
            "native_speed_profile_source_missing" or
            "native_speed_profile_source_unavailable" or
            "native_speed_profile_locomotive_invalid" or
            "native_speed_profile_source_ambiguous" or
            BindingMismatch or
            "native_speed_profile_operator_invalid" or
            "native_speed_profile_selection_invalid" or
            "native_speed_profile_name_invalid" or
            "native_speed_profile_measurement_invalid" or
            "native_speed_profile_variant_invalid" or
            "native_speed_profile_payload_invalid" or
            "native_speed_profile_binding_invalid" or
            "native_speed_profile_library_revision_conflict" or
            "native_speed_profile_capacity" or
            "native_speed_profile_scale_invalid" =>
                error.Message,
            _ => FileFailure(error)
        };

    /// <summary>
    /// Replaces the measurement clock and device label. A null clock throws before either field
    /// changes; a null device falls back to the machine name when read.
    /// </summary>
    internal void UseMeasurementClockForTest(TimeProvider clock, string device)
    {
        measurementClock = clock ?? throw new ArgumentNullException(nameof(clock));
        measurementDevice = device;
    }

    /// <summary>
    /// Strips control characters first, then trims, then cuts to 100 characters. For example, a
    /// label of two spaces, "Bench", a tab, "1" and two spaces becomes "Bench1".
    /// </summary>
    private string MeasurementDevice()
    {
        string device = measurementDevice ?? Environment.MachineName;
        string cleared = new([.. device.Where(character => !char.IsControl(character))]);
        cleared = cleared.Trim();
        return cleared.Length <= 100
            ? cleared
            : cleared[..100];
    }

    /// <summary>
    /// Drops sub-millisecond ticks and pins the offset to zero. With TicksPerMillisecond at 10000,
    /// UtcTicks 12345678 becomes 12340000.
    /// </summary>
    private DateTimeOffset MeasuredNow()
    {
        DateTimeOffset now = measurementClock.GetUtcNow();
        return new DateTimeOffset(
            now.UtcTicks - now.UtcTicks % TimeSpan.TicksPerMillisecond, TimeSpan.Zero);
    }

    /// <summary>
    /// Drains at most MaximumMeasurementUploadsPerPass queued uploads in the order they were read.
    /// The result reports uploaded and refused counts, the count still waiting, the first reason
    /// and message, and whether the account changed.
    /// </summary>
    private async Task<MeasurementDrain> DrainMeasurementUploadsAsync(
        OperatorAccountOwner owner, OrganizationFileOwner files,
        Guid mountId, Guid layoutId, UserAccountSnapshot account, CancellationToken token)
    {
        ImmutableArray<OrganizationBlockMeasurementUpload> waiting =
            await files.ReadMeasurementUploadsAsync(mountId, layoutId, token).ConfigureAwait(false);
        // A package operator uploads nothing: every queued upload is reported as waiting, with
        // measurement_upload_pending only when the queue is non-empty.
        if (UserAccountOperating.IsPackageOperator(account))
            return new(0, 0, waiting.Length,
                waiting.Length == 0 ? null : "measurement_upload_pending", null, false);
        int uploaded = 0;
        int refused = 0;
        string? reason = null;
        string? message = null;
        foreach (OrganizationBlockMeasurementUpload upload in waiting
            .Take(MaximumMeasurementUploadsPerPass))
        {
            OperatorAccountOwner.CatalogOutcome<CloudBlockMeasurementReceipt> outcome =
                await owner.RecordBlockMeasurementAsync(account, new CloudBlockMeasurementRequest(
                    layoutId, upload.BlockCellId, upload.LengthMm, upload.MeasuredAtUtc,
                    upload.Device,
                    upload.StopMarkers.IsDefault
                        ? default
                        : [.. upload.StopMarkers.Select(row => new CloudBlockStopMarker(
                            row.Type, row.ParentIndicatorId, row.DistanceMm, row.RampMm,
                            row.AnchorKind, row.End))]), token).ConfigureAwait(false);
            if (outcome.Success)
            {
                await files.CompleteMeasurementUploadAsync(
                    mountId, layoutId, upload.Id, token).ConfigureAwait(false);
                uploaded++;
                continue;
            }
            // The cloud rejected the measurement itself, so the upload is logged and completed
            // like a success instead of being left queued; only the first refusal's reason and
            // message are kept.
            if (outcome.Reason is "measurement_invalid" or "block_not_found")
            {
                RuntimeTrace.Write(
                    $"measurement upload {upload.Kind} for block {upload.BlockId:D} refused: {outcome.Reason}");
                await files.CompleteMeasurementUploadAsync(
                    mountId, layoutId, upload.Id, token).ConfigureAwait(false);
                refused++;
                reason ??= outcome.Reason;
                message ??= outcome.OperatorMessage;
                continue;
            }
            // The pass stops at once without touching this upload. Waiting is computed rather than
            // reread: with 10 queued, 3 uploaded and 1 refused, 6 are reported.
            if (outcome.Reason == "auth_account_changed")
                return new(uploaded, refused,
                    waiting.Length - uploaded - refused, outcome.Reason, null, true);
            // Any other failure, including one with no reason, is noted on the upload and ends the
            // pass, so later uploads keep their place behind it.
            string waitingReason = outcome.Reason ?? "catalog_unavailable";
            await files.NoteMeasurementUploadAsync(
                mountId, layoutId, upload.Id, waitingReason, token).ConfigureAwait(false);
            reason ??= waitingReason;
            break;
        }
        // The queue is reread so the waiting count reflects completions and anything queued during
        // the pass.
        waiting = await files.ReadMeasurementUploadsAsync(
            mountId, layoutId, token).ConfigureAwait(false);
        return new(uploaded, refused, waiting.Length, reason, message, false);
    }

    private async Task OpenMeshAsync(
        Func<MeshHostContext, IMeshService>? factory, RuntimeMeshOptions? options,
        RuntimeMeshComposition? composition, CancellationToken cancellationToken)
    {
        // Without a transport, the local identity is built from this node and instance id, the
        // current time, the machine-derived node name and the name returned alongside the
        // transport.
        TimeProvider clock = composition?.Clock ?? TimeProvider.System;
        (MeshTlsTransport? transport, string name) = await OpenMeshTransportAsync(
            options, composition, clock, cancellationToken).ConfigureAwait(false);
        MeshHostContext context = new(
            transport?.Local ?? new MeshNodeIdentity(
                NodeId, InstanceId, clock.GetUtcNow(), MeshComposition.NodeName(Environment.MachineName), name),
            clock,
            (composition?.Timing ?? MeshTimingOptions.Default).Validated(),
            ReadNodeCapability, transport!);
        // A supplied factory replaces the default composition; a factory returning null fails
        // opening. Only a service that is also an authority service has its gate attached to the
        // session authority.
        mesh = (factory ?? (built => MeshComposition.Create(built, ComposeMeshAuthority()))).Invoke(context)
            ?? throw new InvalidOperationException("The mesh composition returned no service.");
        if (mesh is IMeshAuthorityService service)
            authority.AttachMeshActuation(service.Gate);
    }

    /// <summary>
    /// Each input is a delegate, so every value is read when the authority asks for it rather than
    /// when the mesh is composed.
    /// </summary>
    private MeshAuthorityComposition ComposeMeshAuthority() => new(
        new FileMeshAuthorityStore(root),
        new MeshAuthorityInputs(
            HasSourceTenure: () => HoldsMeshSourceTenure(),
            HasHardwareIo: () => ReadNodeCapability().HasHardware,
            CpuScore: () => ReadNodeCapability().CpuScore,
            LayoutId: () =>
            {
                SessionAuthoritySnapshot? session = authority.Snapshot;
                // A layout is reported only for an active session with a non-empty layout id.
                return session is { Active: true } && session.LayoutId != Guid.Empty
                    ? session.LayoutId
                    : null;
            },
            StoreGeneration: () => null,
            Seeds: () => meshTransport?.LinkedPeers() ?? [],
            EnrolledHardware: () => [],
            EngageLayoutStop: EngageMeshLayoutStopAsync,
            ReportMembership: ReportMeshMembershipAsync,
            DialRoundSettled: MeshDialRoundSettled,
            OnDisplaced: RelinquishDisplacedSessionAsync),
        MeshAuthorityOptions.Default);

    /// <summary>
    /// Enters the layout's controlled stop and returns its failure, or null
    /// when there is nothing to stop or the controlled stop is confirmed.
    /// </summary>
    internal Task<string?> EngageMeshLayoutStopAsync(string hold)
    {
        // The receiving physical owner is captured once per call; with none there is nothing to
        // stop and the result is null.
        NativePhysicalStartupOwner? receiving = CaptureReceivingPhysicalOwner();
        return receiving is null
            ? Task.FromResult<string?>(null)
            : receiving.ServiceStopLayoutAsync(hold, null);
    }

    /// <summary>
    /// Whether this node holds the mesh source tenure: the witness's lease
    /// while the witness is online, otherwise an active, non-projected
    /// session that has not been relinquished.
    /// </summary>
    internal bool HoldsMeshSourceTenure()
    {
        // The witness is read once so the online check and the lease check use the same client.
        // While it is offline, tenure falls back to the local session state.
        MeshWitnessClient? witness = meshWitness;
        if (witness is null || !witness.IsOnline)
        {
            SessionAuthoritySnapshot? session = authority.Snapshot;
            return session is not null
                && session.Active && !session.Projected
                && authority.RelinquishedRefusal(session.SessionId) is null;
        }
        return witness.HoldsLease;
    }

    /// <summary>Relinquishes this node's session, enters the controlled stop,
    /// releases the witness lease for the displacement, then closes the
    /// simulation session.</summary>
    internal async Task RelinquishDisplacedSessionAsync()
    {
        // The simulation is captured under the account gate before any await. A failed stop is
        // only logged, so the lease release and the session close still run.
        OrganizationSimulationSession? closing;
        lock (accountGate)
            closing = simulation;
        SessionAuthoritySnapshot? session = authority.Snapshot;
        if (session is not null && session.Active && !session.Projected)
            authority.Relinquish(session.SessionId, "mesh_displaced_by_takeover");
        string? stopFailure = await EngageMeshLayoutStopAsync("mesh_displaced_by_takeover").ConfigureAwait(false);
        if (stopFailure is not null)
            RuntimeTrace.Write($"mesh displaced: the controlled stop was not confirmed: {stopFailure}");
        MeshWitnessClient? witness = meshWitness;
        if (witness is not null)
            await witness.ReleaseForDisplacementAsync(CancellationToken.None).ConfigureAwait(false);
        if (closing is not null)
        {
            string? endFailure = await closing.CloseAsync().ConfigureAwait(false);
            if (endFailure is not null)
                RuntimeTrace.Write($"mesh displaced: the session did not end: {endFailure}");
        }
    }

    /// <summary>
    /// The transport starts before the mesh service; with no mesh service only the transport
    /// starts.
    /// </summary>
    internal void StartMesh()
    {
        StartMeshTransport();
        mesh?.Start();
    }

    /// <summary>
    /// Throws ObjectDisposedException while stopping, or when there is no mesh service or it
    /// reports no status.
    /// </summary>
    internal MeshStatusSnapshot ReadMeshStatus() =>
        (!stopping ? mesh?.Status : null) ?? throw new ObjectDisposedException(nameof(RuntimeProcessState));

    internal IMeshActuationGate? MeshActuationGate => authority.MeshActuation;

    /// <summary>
    /// Null while stopping, or when the mesh service does not implement the authority interface.
    /// </summary>
    internal IMeshAuthorityService? MeshAuthority => stopping
        ? null : mesh as IMeshAuthorityService;
}
