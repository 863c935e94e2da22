/*
 * Wires the mesh TLS transport, the micro-node host and node calibration into the runtime process
 * state, and sends calibration results to the cloud account. Each part follows the same steps: an
 * Open method builds it, a Start method starts it, a Stop method asks it to halt, and a Release
 * method disposes it. OpenNodeCalibration must run before OpenMeshTransportAsync, because the
 * latter writes to nodeCalibration through a null-forgiving access. accountGate guards the reads
 * of account, organizationFiles, hardwareRuntime and the witness together with stopping.
 * capabilityGate guards the single queued capability report, which the calibration's Changed
 * callback starts.
 */
using System.Runtime.InteropServices;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Contracts.Mesh;
using RenvaTor.Runtime.Contracts.MicroNodes;
using RenvaTor.Runtime.Core;
using RenvaTor.Runtime.Core.Mesh;
using RenvaTor.Runtime.Core.MicroNodes;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Host;

internal sealed partial class RuntimeProcessState : IAsyncDisposable
{
    /// <summary>
    /// A failed mesh stop request is caught and traced by exception type only, so the transport
    /// stop below still runs.
    /// </summary>
    private void StopMesh()
    {
        try { mesh?.RequestStop(); }
        catch (Exception exception) { RuntimeTrace.Write($"mesh stop request failed: {exception.GetType().Name}"); }
        StopMeshTransport();
    }

    private async Task ReleaseMeshAsync()
    {
        // The finally block releases the transport, discovery, witness and custody even when
        // disposing the mesh throws.
        try { if (mesh is not null) await mesh.DisposeAsync().ConfigureAwait(false); }
        finally { await ReleaseMeshTransportAsync().ConfigureAwait(false); }
    }

    /// <summary>
    /// Returns null once the owner records the report, which the trace shows as "recorded".
    /// Otherwise it returns the owner's refusal reason, or "auth_required" when no signed-in
    /// account with an authorized organization is available.
    /// </summary>
    internal async Task<string?> ReportMeshMembershipAsync(
        MeshRegistryReport report, CancellationToken cancellationToken)
    {
        Task<OperatorAccountOwner>? task;
        lock (accountGate) task = account;
        // The IsCompletedSuccessfully check means a pending or faulted sign-in is never awaited,
        // so the await below completes at once.
        if (task is null || !task.IsCompletedSuccessfully) return "auth_required";
        var owner = await task.ConfigureAwait(false);
        if (owner.Snapshot is not { Status: UserAccountStatus.SignedIn,
                AuthorizedOrganizationId: { } organization }) return "auth_required";
        var reason = await owner.RecordMeshMembershipAsync(
            organization, report, cancellationToken).ConfigureAwait(false);
        RuntimeTrace.Write($"mesh registry report term {report.Term} " +
            $"{(report.Ended ? "ended" : "live")} for organization {organization:D}: " +
            (reason ?? "recorded"));
        return reason;
    }

    private async Task<(MeshTlsTransport? Transport, string? Fingerprint)> OpenMeshTransportAsync(
        RuntimeMeshOptions? options, RuntimeMeshComposition? composition,
        TimeProvider clock, CancellationToken cancellationToken)
    {
        // The composition is kept even when options are null, which leaves the mesh off.
        meshComposition = composition;
        if (options is null)
        {
            // With the mesh off, the latency probe reports NotConfigured and no transport,
            // discovery or witness is created.
            nodeCalibration!.NetworkLatency = static () => NodeNetworkLatency.NotConfigured;
            return (null, null);
        }
        var now = clock.GetUtcNow();
        // "== true" sends a null composition down the OpenAsync path. There, custody opens under
        // root with the native key store unless the composition supplies one.
        meshCustody = composition?.ProcessOnlyKeys == true
            ? MeshIdentityCustody.ProcessOnly(NodeId, now, "mesh_identity_process_only")
            : await MeshIdentityCustody.OpenAsync(
                root, NodeId, composition?.KeyStore ?? new NativeCredentialRootKeyStore(),
                clock, cancellationToken).ConfigureAwait(false);
        // The custody credential's fingerprint goes into the node identity, and that same value is
        // returned as the certificate fingerprint.
        var identity = new MeshNodeIdentity(
            NodeId, InstanceId, now, MeshComposition.NodeName(Environment.MachineName),
            meshCustody.Credentials.Fingerprint);
        var transportOptions = MeshTransportOptions.For(
            options.Port, options.Bind, options.Endpoints);
        // The composition's Tune hook may replace the options built from the port, bind address
        // and endpoints.
        if (composition?.Tune is { } tune) transportOptions = tune(transportOptions);
        var transport = new MeshTlsTransport(identity, meshCustody,
            transportOptions, clock,
            composition?.PackagePairing ?? ReadMountedPackagePairingAsync);
        meshTransport = transport;
        // Discovery is skipped only when DnsSdDiscovery is explicitly false; a null composition or
        // null flag enables it.
        meshDiscovery = composition?.DnsSdDiscovery == false
            ? null : MeshDnsSdDiscovery.ForNetwork(transport, clock);
        meshWitness = new MeshWitnessClient(
            transport, new AccountMeshWitness(this, transport),
            composition?.LocalNetworks ?? MeshLocalNetworks.Read, clock);
        // Each call asks the transport for its latency again. A null latency is reported with the
        // reason "mesh_no_reachable_peer".
        nodeCalibration!.NetworkLatency = () =>
        {
            var (latency, reachable) = transport.Latency();
            return new NodeNetworkLatency(latency, reachable,
                latency is null ? "mesh_no_reachable_peer" : null);
        };
        return (transport, identity.CertificateFingerprint);
    }

    private async ValueTask<MeshPackagePairing?> ReadMountedPackagePairingAsync(
        CancellationToken cancellationToken)
    {
        OrganizationFileOwner? owner;
        // Returns null while stopping, when no organization files are open, or when no mount and
        // layout are selected.
        lock (accountGate) owner = stopping ? null : organizationFiles;
        if (owner?.Snapshot is not
            { MountId: { } mountId, SelectedLayoutId: { } layoutId })
            return null;
        return await owner.ReadMeshPairingAsync(
            mountId, layoutId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Once stopping is set, this throws even though the transport still exists, so operator calls
    /// stop before release.
    /// </summary>
    private MeshTlsTransport RequireMeshTransport() =>
        (stopping ? null : meshTransport)
        ?? throw new InvalidOperationException("mesh_transport_not_configured");

    /// <summary>
    /// Unlike RequireMeshTransport, this ignores stopping.
    /// </summary>
    internal bool MeshTransportConfigured => meshTransport is not null;

    internal async Task<MeshTransportStatus> ReadMeshTransportStatusAsync(
        CancellationToken cancellationToken)
    {
        var transport = RequireMeshTransport();
        var pairing = await transport.ReadPackagePairingAsync(
            cancellationToken).ConfigureAwait(false);
        // The status text is "available" only when the package pairing can be read. The witness
        // status is null when no witness runs.
        var status = transport.Status(pairing is null
            ? "mesh_pairing_secret_absent" : "available");
        return status with { Witness = meshWitness?.Status() };
    }

    internal MeshSessionPin ReadMeshSessionPin() => RequireMeshTransport().SessionPin();

    internal MeshTransportReceipt AddMeshEndpoint(MeshEndpointRequest request) =>
        RequireMeshTransport().AddEndpoint(
            new MeshStaticEndpoint(request.Host, request.Port), "operator", request.Pin);

    internal MeshTransportReceipt RemoveMeshEndpoint(MeshEndpointRequest request) =>
        RequireMeshTransport().RemoveEndpoint(
            new MeshStaticEndpoint(request.Host, request.Port));

    /// <summary>
    /// Every path returns a status string. It is "rotated" on success; "refused" when the
    /// organization differs or the catalog denies the request; and "not_rotated_offline" for a
    /// missing account or any other failure. For example, reason "layout_not_found" maps to
    /// refused, while an unlisted reason maps to offline.
    /// </summary>
    private async Task<string?> RotatePairingSecretAsync(
        MeshTlsTransport transport, CancellationToken cancellationToken)
    {
        var pairing = await transport.ReadPackagePairingAsync(cancellationToken).ConfigureAwait(false);
        if (pairing is null) return "mesh_pairing_secret_absent";
        OperatorAccountOwner owner;
        // An InvalidOperationException from GetAccountAsync counts as being offline, not as a
        // refusal.
        try { owner = await GetAccountAsync(cancellationToken).ConfigureAwait(false); }
        catch (InvalidOperationException) { return "mesh_pairing_secret_not_rotated_offline"; }
        if (owner.Snapshot is not { Status: UserAccountStatus.SignedIn } account)
            return "mesh_pairing_secret_not_rotated_offline";
        // Rotation is refused when the signed-in organization is not the one the mounted pairing
        // belongs to.
        if (account.AuthorizedOrganizationId != pairing.OrganizationId)
            return "mesh_pairing_secret_rotation_refused";
        var outcome = await owner.RotateMeshPairingAsync(
            account, pairing.LayoutId, cancellationToken).ConfigureAwait(false);
        if (outcome.Success) return "rotated";
        RuntimeTrace.Write($"mesh transport: pairing secret not rotated ({outcome.Reason})");
        return outcome.Reason is "mesh_pairing_rotate_not_permitted"
            or "layout_not_found" or "catalog_not_permitted" or "catalog_request_rejected"
            or "catalog_unsupported"
            ? "mesh_pairing_secret_rotation_refused" : "mesh_pairing_secret_not_rotated_offline";
    }

    /// <summary>
    /// Returns null when the signed-in user holds the Owner or Admin role in the authorized
    /// organization. Otherwise it returns "mesh_revocation_requires_admin", including when the
    /// account is unavailable or the directory lookup fails.
    /// </summary>
    private async Task<string?> AuthorizeMeshRevocationAsync(CancellationToken cancellationToken)
    {
        OperatorAccountOwner owner;
        try
        {
            owner = await GetAccountAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidOperationException)
        {
            return "mesh_revocation_requires_admin";
        }
        if (owner.Snapshot is not { Status: UserAccountStatus.SignedIn,
                AuthorizedOrganizationId: { } organization })
            return "mesh_revocation_requires_admin";
        var directory = await owner.GetOrganizationsAsync(cancellationToken).ConfigureAwait(false);
        // A failed directory read yields a null role, which falls through to the admin-required
        // answer.
        var role = directory.Success
            ? directory.Organizations.FirstOrDefault(
                row => row.OrganizationId == organization)?.Role
            : null;
        return role is "Owner" or "Admin" ? null : "mesh_revocation_requires_admin";
    }

    private void StartMeshTransport()
    {
        // The transport starts first, then discovery, then the witness; each is skipped when the
        // mesh was not opened.
        meshTransport?.Start();
        meshDiscovery?.Start();
        meshWitness?.Start();
    }

    /// <summary>
    /// A missing transport or discovery counts as settled, so with the mesh off this is true at
    /// once.
    /// </summary>
    private bool MeshDialRoundSettled() => (meshTransport?.FirstDialRoundSettled() ?? true) &&
        (meshDiscovery?.FirstBrowseDone ?? true);

    private void StopMeshTransport()
    {
        try { meshTransport?.RequestStop(); }
        catch (Exception exception) { RuntimeTrace.Write($"mesh transport stop request failed: {exception.GetType().Name}"); }
    }

    private async Task ReleaseMeshTransportAsync()
    {
        // Disposal runs in the reverse of creation order: witness, discovery, transport, then
        // custody. The fields keep their references afterwards.
        if (meshWitness is not null) await meshWitness.DisposeAsync().ConfigureAwait(false);
        if (meshDiscovery is not null) await meshDiscovery.DisposeAsync().ConfigureAwait(false);
        if (meshTransport is not null) await meshTransport.DisposeAsync().ConfigureAwait(false);
        meshCustody?.Dispose();
    }

    /// <summary>
    /// A null result from TakeOverAsync is reported as "taken". A missing or offline witness gives
    /// "mesh_witness_offline".
    /// </summary>
    internal async Task<string?> TakeOverMeshWitnessAsync(CancellationToken cancellationToken) =>
        meshWitness is null ? "mesh_witness_offline" :
            (meshWitness.IsOnline
                ? await meshWitness.TakeOverAsync(cancellationToken).ConfigureAwait(false) ?? "taken"
                : "mesh_witness_offline");

    /// <summary>
    /// Wakes the witness for an immediate lease attempt; the answer is the witness's role after
    /// the wake, or null when no witness runs (the mesh is off or the host is stopping).
    /// </summary>
    internal Task<string?> RestartMeshWitnessAsync(CancellationToken cancellationToken)
    {
        // Cancellation is checked only on entry; the rest runs synchronously, so the results are
        // already-completed tasks.
        cancellationToken.ThrowIfCancellationRequested();
        MeshWitnessClient? witness;
        // Reading under accountGate keeps the stopping flag and the witness reference consistent
        // with each other.
        lock (accountGate) witness = stopping ? null : meshWitness;
        if (witness is null) return Task.FromResult<string?>(null);
        witness.Wake();
        return Task.FromResult<string?>(witness.Status().Role);
    }

    private void OpenMicroNodes(Func<MicroNodeHostOptions, MicroNodeHostOptions>? configure)
    {
        // The identity store and the trust store both live under root. The identity store is kept
        // in a field so it can be released after the host.
        microNodeIdentity = MicroNodeServerIdentityStore.Open(root);
        var trust = MicroNodeTrustStore.Open(Path.Combine(root, "micro-node-trust"));
        var credential = microNodeIdentity;
        // A hardware transport ownership is created only when no factory is injected; otherwise
        // OpenSerial uses the injected factory.
        var ownership = hardwareTransportFactory is null ? CreateHardwareTransportOwnership() : null;
        // Placement is evaluated on each call, so it follows the mesh's current workload plan; the
        // plan is null when the mesh is absent or offers no plan.
        var defaults = new MicroNodeHostOptions
        {
            LocalNodeId = NodeId.ToString("N"),
            LocalMeshNodeId = NodeId,
            Identity = credential.Identity,
            Trust = trust,
            PairingPin = () => credential.PairingPin,
            OpenSerial = hardwareTransportFactory ?? ((endpoint, cancellation) =>
                HardwareTransportFactory.OpenAsync(ownership, endpoint, cancellation)),
            Placement = () => MicroNodeBrokerPlacementPolicy.FromPlan(
                (mesh as IMeshWorkloadPlanSource)?.CurrentPlan, NodeId),
            Advertiser = new MicroNodeDnsSdAdvertiser(TimeProvider.System),
            // Port 0: the listener takes any free port and the endpoint reports the one it got.
            OpenEnrollment = host => RuntimeMicroNodeEnrollmentListener.StartAsync(
                host, host.ServerCertificate, 0),
        };
        // A configure delegate receives the defaults and may return altered options.
        microNodes = new MicroNodeHost(configure is null ? defaults : configure(defaults));
    }

    internal void StartMicroNodes() => microNodes?.Start();

    internal MicroNodeHost? MicroNodes => stopping ? null : microNodes;

    internal MicroNodeServerIdentityStore? MicroNodeIdentity => stopping ? null : microNodeIdentity;

    /// <summary>
    /// Throws ObjectDisposedException both while stopping and when the micro-node host was never
    /// opened.
    /// </summary>
    internal MicroNodeHostSnapshot ReadMicroNodeStatus() => (stopping ? null : microNodes)?.Snapshot()
        ?? throw new ObjectDisposedException(nameof(RuntimeProcessState));

    private async Task ReleaseMicroNodesAsync()
    {
        // The host is disposed before the identity store that supplied its server identity.
        if (microNodes is not null) await microNodes.DisposeAsync().ConfigureAwait(false);
        microNodeIdentity?.Dispose();
    }

    /// <summary>
    /// The command stations the hardware runtime holds live right now: connected, transport not
    /// released. None without a hardware runtime.
    /// </summary>
    private int LiveCommandStations()
    {
        NativeHardwareConnectionOwner? hardware;
        // The runtime is read under accountGate together with stopping; a stopping host reports
        // zero.
        lock (accountGate) hardware = stopping ? null : hardwareRuntime;
        if (hardware is null) return 0;
        try
        {
            // Connections (Connected, not released), (Connected, released) and (Connecting) give a
            // count of 1.
            return hardware.Snapshot().Connections.Count(row => !row.TransportReleased && row.Phase == "Connected");
        }
        catch (ObjectDisposedException)
        {
            // A runtime disposed after the read above also reports zero instead of throwing.
            return 0;
        }
    }

    private void OpenNodeCalibration(NodeCalibrationOptions? options)
    {
        // The clock from the calibration options also stamps capability reports in
        // ReportNodeCapabilityAsync.
        var calibration = options ?? new NodeCalibrationOptions();
        capabilityClock = calibration.Clock;
        var name = Environment.MachineName is { Length: > 0 } value
            ? value : "This computer";
        // LiveCommandStations is passed as a delegate, so the count is read each time the
        // calibration asks for it.
        nodeCalibration = new NodeCalibrationOwner(NodeId, name, calibration,
            LiveCommandStations)
        { Changed = RequestNodeCapabilityReport };
    }

    internal void StartNodeCalibration()
    {
        nodeCalibration?.StartAtStartup();
    }

    internal NodeCapabilityReceipt RequestNodeCalibrationRun() =>
        nodeCalibration?.RequestRun() ?? new NodeCapabilityReceipt(false, 0, "benchmark_stopped");

    internal NodeCapabilityReceipt ReportNodeRender(NodeRenderReport report) =>
        nodeCalibration?.ReportRender(report) ?? new NodeCapabilityReceipt(false, 0, "benchmark_stopped");

    internal NodeCapabilitySnapshot ReadNodeCapability()
    {
        NodeCapabilityReportState cloud;
        // The cloud report state is copied under capabilityGate and then merged into the local
        // calibration snapshot.
        lock (capabilityGate) cloud = capabilityReport;
        return nodeCalibration?.Snapshot(cloud)
            ?? throw new ObjectDisposedException(nameof(RuntimeProcessState));
    }

    internal Task NodeCapabilityReportsSettledAsync()
    {
        // Returns the task held in capabilityWork when called.
        lock (capabilityGate) return capabilityWork;
    }

    private void RequestNodeCapabilityReport()
    {
        // Nothing is reported before the first measurement or once stopping.
        if (nodeCalibration is not { Measured: true } || stopping) return;
        // At most one report runs and one waits at a time; capabilityQueued stays set until the report
        // task begins, so a burst of Changed calls collapses into a single report that reads the
        // latest capability.
        lock (capabilityGate) if (!capabilityQueued && !capabilityStop.IsCancellationRequested)
            {
                capabilityQueued = true;
                var token = capabilityStop.Token;
                // SuppressFlow throws if flow is already suppressed, hence the check. Suppressing
                // keeps the queued report from inheriting the caller's async-local context, and
                // disposing the flow control restores it.
                if (ExecutionContext.IsFlowSuppressed())
                    QueueCapabilityReport(token);
                else using (ExecutionContext.SuppressFlow())
                        QueueCapabilityReport(token);
            }
    }

    private async Task ReportNodeCapabilityAsync(CancellationToken token)
    {
        // Clearing the flag first lets a Changed call arriving during this report queue one more
        // report with newer results.
        lock (capabilityGate) capabilityQueued = false;
        if (token.IsCancellationRequested) return;
        try
        {
            Task<OperatorAccountOwner>? cloudTask;
            lock (accountGate) cloudTask = account;
            if (cloudTask is null || !cloudTask.IsCompletedSuccessfully)
            {
                RecordNodeCapabilityOutcome("waiting", "auth_required", null);
                return;
            }
            var owner = await cloudTask.ConfigureAwait(false);
            if (owner.Snapshot is not { Status: UserAccountStatus.SignedIn,
                    AuthorizedOrganizationId: { } organization })
            {
                RecordNodeCapabilityOutcome("waiting", "auth_required", null);
                return;
            }
            // If calibration is gone, ReadNodeCapability throws ObjectDisposedException. The
            // general catch below then records "waiting" with "cloud_unavailable".
            var capability = ReadNodeCapability();
            var now = capabilityClock.GetUtcNow();
            // Truncates to whole milliseconds: UtcTicks 1_234_567 minus 1_234_567 % 10_000 (4_567)
            // gives 1_230_000. The retry after registration reuses this same timestamp.
            var at = new DateTimeOffset(
                now.UtcTicks - now.UtcTicks % TimeSpan.TicksPerMillisecond, TimeSpan.Zero);
            var platform = $"{RuntimeInformation.OSDescription} {RuntimeInformation.OSArchitecture}";
            var answer = await owner.RecordNodeCapabilityAsync(organization, capability, at,
                platform, Version, token).ConfigureAwait(false);
            // An unregistered device triggers one install registration and a single retry. If
            // registration fails, the first answer is kept with the registration's reason, when it
            // has one.
            if (answer.Outcome == NodeCapabilityOutcome.DeviceNotRegistered)
            {
                var install = await EnsureInstallRegisteredAsync(
                    owner, organization, token, true).ConfigureAwait(false);
                answer = install.Registered
                    ? await owner.RecordNodeCapabilityAsync(organization, capability, at,
                        platform, Version, token).ConfigureAwait(false)
                    : answer with { Reason = install.Reason ?? answer.Reason };
            }
            // Recorded and AlreadyRecorded both count as recorded. Rejected counts as refused. Any
            // other outcome leaves the report waiting, with "cloud_unavailable" when no reason is
            // given.
            switch (answer.Outcome)
            {
                case NodeCapabilityOutcome.Recorded or NodeCapabilityOutcome.AlreadyRecorded:
                    RecordNodeCapabilityOutcome("recorded", null, at);
                    RuntimeTrace.Write("node capability run " +
                        $"{capability.Run} {(answer.Outcome == NodeCapabilityOutcome.Recorded
                            ? "recorded" : "already recorded")} for organization {organization:D}");
                    break;
                case NodeCapabilityOutcome.Rejected:
                    RecordNodeCapabilityOutcome("refused", answer.Reason, null);
                    RuntimeTrace.Write("node capability refused for organization " +
                        $"{organization:D}: {answer.Reason ?? "-"}");
                    break;
                default:
                    RecordNodeCapabilityOutcome("waiting", answer.Reason ?? "cloud_unavailable", null);
                    RuntimeTrace.Write("node capability waiting for organization " +
                        $"{organization:D}: {answer.Reason ?? "-"}");
                    break;
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            RecordNodeCapabilityOutcome("waiting", "cloud_unavailable", null);
            RuntimeTrace.Write("node capability report failed: " +
                $"{exception.GetType().Name}: {RuntimeTrace.Bounded(exception.Message)}");
        }
    }

    private async Task ReleaseNodeCalibrationAsync()
    {
        Task work;
        lock (capabilityGate)
        {
            // Cancelling under the gate stops further reports from queueing before the outstanding
            // work is awaited.
            capabilityStop.Cancel();
            work = capabilityWork;
        }
        // Failures of the outstanding report are only traced, so calibration disposal still runs.
        try { await work.ConfigureAwait(false); }
        catch (Exception exception)
        {
            RuntimeTrace.Write($"node capability release failed: {exception.GetType().Name}");
        }
        if (nodeCalibration is not null) await nodeCalibration.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The cloud plane is allowed only when the startup configuration has a cloud origin.
    /// </summary>
    private bool CloudPlaneAllowedByPolicy => StartupConfiguration.CloudOrigin is not null;
}
