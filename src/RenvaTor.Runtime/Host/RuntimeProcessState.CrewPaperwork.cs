/*
 * Exports crew paperwork to a PDF file and serves the phone side of the runtime: throttle,
 * function and stop commands, pairing codes, device revocation, the listener endpoint and
 * telemetry. All of it reads shared fields (stopping, organizationFiles, simulation,
 * simulationAccount, physicalStartup, phonePairing, phoneEndpoint, hardwareRuntime) as a snapshot
 * under accountGate and works on the copies outside the lock. An export runs in order: check the
 * account, take the paperworkExport semaphore, capture the document inside an organization
 * operation, render it off-thread, write a temporary file, then move it into place inside a second
 * organization operation after rechecking the publication.
 */
using System.IO;
using RenvaTor.Runtime.Core;
using RenvaTor.Runtime.Core.Paperwork;
using RenvaTor.Runtime.Core.Organizations;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Host;

internal sealed partial class RuntimeProcessState : IAsyncDisposable
{
    /// <summary>
    /// Four known organization messages pass through unchanged, as does an InvalidDataException
    /// whose message is a reader token; anything else goes to FileFailure. For example,
    /// InvalidDataException("roster_bad_row") keeps its message, while InvalidDataException("Roster
    /// bad") does not.
    /// </summary>
    private static string PackageRosterFailure(Exception error)
    {
        var reason = error.Message;
        return reason is "organization_mount_changed"
            or "organization_layout_not_found" or "organization_files_changing"
            or "package_roster_consist_too_large" ? error.Message :
            error is InvalidDataException && IsReaderToken(error.Message) ? error.Message :
            FileFailure(error);
    }
    /// <summary>
    /// A reader token starts with "roster_" or "consist_", is at most 128 characters long, and uses
    /// only lowercase ASCII letters, digits and underscores. So "consist_2" qualifies, but
    /// "consist_X" fails because of the uppercase letter.
    /// </summary>
    private static bool IsReaderToken(string reason) =>
        (reason.StartsWith("roster_", StringComparison.Ordinal) ||
            reason.StartsWith("consist_", StringComparison.Ordinal)) &&
        reason.Length <= 128 && reason.All(character => character is
            >= 'a' and <= 'z' or >= '0' and <= '9' or '_');
    /// <summary>
    /// Returns a failed result carrying a "paperwork_*" reason rather than throwing for every
    /// expected failure; exceptions that match none of the catch filters still propagate after the
    /// finally block runs.
    /// </summary>
    internal async Task<CrewPaperworkExportResult> ExportCrewPaperworkAsync(
        OperatorAccountOwner owner,
        CrewPaperworkExportRequest request,
        UserAccountSnapshot expected,
        CancellationToken cancellation)
    {
        var account = owner.Snapshot;
        // The account must operate locally, be authorized for the requested organization, have a
        // non-empty user id, and still equal the snapshot the caller captured.
        if (!UserAccountOperating.OperatesLocally(account)
            || account.AuthorizedOrganizationId != request.OrganizationId
            || account.UserId is not { } paperworkUser || paperworkUser == Guid.Empty
            || account != expected)
        {
            return Fail("paperwork_account_changed");
        }
        // WaitAsync(0) never queues: if another export holds the semaphore, this one fails at once
        // as busy. Both early returns happen before the try, so Release in the finally runs only
        // when the semaphore was actually taken.
        try { if (!await paperworkExport.WaitAsync(0, cancellation).ConfigureAwait(false)) { return Fail("paperwork_busy"); } }
        catch (OperationCanceledException) { return Fail("paperwork_cancelled"); }
        string? temporary = null;
        try
        {
            cancellation.ThrowIfCancellationRequested();
            // GetFullPath resolves a relative path against the current directory. The parent
            // directory must already exist, the target must not be a directory, and an existing
            // file is replaced only when Overwrite is set.
            var destination = Path.GetFullPath(request.OutputPath);
            var parent = Path.GetDirectoryName(destination);
            if (string.IsNullOrWhiteSpace(parent) || !Directory.Exists(parent) || Directory.Exists(destination))
                return Fail("paperwork_request_invalid");
            if (File.Exists(destination) && !request.Overwrite) return Fail("paperwork_output_exists");
            CrewPaperworkDocument? captured = null;
            // The callback's argument is compared with the captured account, as is owner.Snapshot.
            // The callback returns null to continue or a reason string, and the document itself
            // reaches the outer code through the captured variable.
            var result = await owner.RunOrganizationOperationAsync(request.OrganizationId, _ =>
            {
                if (owner.Snapshot != account || _ != account)
                    return Task.FromResult<string?>("paperwork_account_changed");
                var capture = CapturePaperworkLocked(request, _, out var captureFailure);
                captured = capture;
                return Task.FromResult(captureFailure);
            }, cancellation, account).ConfigureAwait(false);
            if (!result.Success || captured is null) return Fail(PaperworkReason(result.ErrorMessage));
            // The account can change while the operation is queued, so it is checked again before
            // rendering.
            if (owner.Snapshot != account) return Fail("paperwork_account_changed");
            var document = captured;
            CrewPaperworkPdf pdf;
            try
            {
                // Rendering runs on the thread pool, with the token given both to the renderer and
                // to Task.Run.
                pdf = await Task.Run(() => CrewPaperworkPdfRenderer.Render(document, cancellation), cancellation).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return Fail("paperwork_cancelled"); }
            catch (Exception error) { return Fail(PaperworkReason(error)); }
            if (pdf is null || pdf.Bytes is null) return Fail("paperwork_unavailable");
            // The page count and byte length are bounded by the protocol before anything touches
            // the disk.
            if (CrewPaperworkProtocol.ExceedsRenderedBounds(pdf.PageCount, pdf.Bytes.Length))
                return Fail("paperwork_capacity");
            if (owner.Snapshot != account) return Fail("paperwork_account_changed");
            // The digest is SHA-256 of the exact bytes written, as 64 lowercase hex characters,
            // and goes into the receipt.
            var digest = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(pdf.Bytes));
            // The temporary file sits beside the destination, for example "crew.pdf.<32 hex
            // digits>.tmp", so the later File.Move stays in one directory. CreateNew fails rather
            // than reuse an existing file.
            temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536,
                FileOptions.None))
            {
                cancellation.ThrowIfCancellationRequested();
                await output.WriteAsync(pdf.Bytes, cancellation).ConfigureAwait(false);
                await output.FlushAsync(cancellation).ConfigureAwait(false);
                // Flush(true) also asks the operating system to write its buffers to disk before
                // the stream is closed.
                output.Flush(true);
            }
            // Returning here leaves temporary set, so the finally block deletes the written file.
            if (cancellation.IsCancellationRequested) return Fail("paperwork_cancelled");
            var moved = false;
            // The move is queued with CancellationToken.None; cancellation is checked inside the
            // callback instead, before the move happens.
            result = await owner.RunOrganizationOperationAsync(request.OrganizationId, currentAccount =>
            {
                if (cancellation.IsCancellationRequested) return Task.FromResult<string?>("paperwork_cancelled");
                if (owner.Snapshot != account || currentAccount != account) return Task.FromResult<string?>("paperwork_account_changed");
                // Confirms the live session or startup still publishes the captured document, so a
                // stale export is never moved into place.
                if (!MatchesPublication(document, request)) return Task.FromResult<string?>("paperwork_session_changed");
                // The destination checks are repeated because the file system may have changed
                // while rendering and writing.
                if (Directory.Exists(destination) || string.IsNullOrWhiteSpace(Path.GetDirectoryName(destination))
                    || !Directory.Exists(Path.GetDirectoryName(destination)!))
                    return Task.FromResult<string?>("paperwork_request_invalid");
                if (File.Exists(destination) && !request.Overwrite) return Task.FromResult<string?>("paperwork_output_exists");
                // On an I/O or access failure, a file that now exists without Overwrite reports
                // "paperwork_output_exists"; any other failure reports "paperwork_output_failed".
                try { File.Move(temporary!, destination, request.Overwrite); moved = true; return Task.FromResult<string?>(null); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                { return Task.FromResult<string?>(File.Exists(destination) && !request.Overwrite ? "paperwork_output_exists" : "paperwork_output_failed"); }
            }, CancellationToken.None, account).ConfigureAwait(false);
            // After a successful move the temporary path no longer exists, so clearing it skips
            // the delete in finally. If the move failed, the path stays set and the file is
            // deleted.
            if (moved) temporary = null;
            if (!moved) return Fail(PaperworkReason(result.ErrorMessage));
            // A size mismatch with the rendered bytes is treated as a failed write even though the
            // move succeeded.
            if (new FileInfo(destination).Length != pdf.Bytes.Length) return Fail("paperwork_output_failed");
            return new CrewPaperworkExportResult(true, new CrewPaperworkReceipt(document.DocumentId, document.Mode, document.OrganizationId,
                document.MountId, document.LayoutId, document.OperatingSessionId, request.EngineerJobId, destination,
                document.Revision, document.CompletedTick, pdf.Bytes.Length, digest, pdf.PageCount), null);
        }
        catch (OperationCanceledException) { return Fail("paperwork_cancelled"); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException) { return Fail("paperwork_output_failed"); }
        catch (Exception error) when (IsFileFailure(error)) { return Fail(PaperworkReason(error)); }
        finally
        {
            // Cleanup errors are swallowed so that the semaphore below is still released.
            if (temporary is not null)
            {
                try { File.Delete(temporary); }
                catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            }
            paperworkExport.Release();
        }
    }
    /// <summary>
    /// Copies the session fields under accountGate, then validates them outside the lock. A null
    /// organizationFiles fails the first comparison, so it reports "paperwork_scope_changed". The
    /// file owner's snapshot must match the organization, mount and layout, and must be neither
    /// changing nor stopping.
    /// </summary>
    private CrewPaperworkDocument? CapturePaperworkLocked(CrewPaperworkExportRequest request,
        UserAccountSnapshot? admitted, out string? failure)
    {
        OrganizationFileOwner? files; OrganizationSimulationSession? session; UserAccountSnapshot? sessionAccount;
        lock (accountGate) { if (stopping) { failure = "paperwork_session_changed"; return null; }
            files = organizationFiles; session = simulation; sessionAccount = simulationAccount; }
        if (files?.Snapshot.OrganizationId != request.OrganizationId || files.Snapshot.MountId != request.MountId
            || files.Snapshot.SelectedLayoutId != request.LayoutId || files.Snapshot.IsChanging || files.Snapshot.IsStopping)
        { failure = "paperwork_scope_changed"; return null; }
        if (request.Mode == "virtual")
        {
            // A virtual capture also requires the account admitted by the operation to be the one
            // the simulation was started for.
            if (session is null || admitted != sessionAccount) { failure = "paperwork_session_changed"; return null; }
            var capture = session.CapturePaperwork(request); failure = capture.Failure; return capture.Document;
        }
        // Any mode other than "virtual" is handled as physical and looked up through
        // FindPhysicalControl using request.Startup.
        var startup = FindPhysicalControl(new PhysicalControlRequest(request.Startup, null, null, null, true, false));
        if (startup is null) { failure = "paperwork_scope_changed"; return null; }
        if (startup.Scope.OrganizationId != request.OrganizationId)
        { failure = "paperwork_scope_changed"; return null; }
        var captured = startup.CapturePaperwork(request); failure = captured.Reason; return captured.Document;
    }
    /// <summary>
    /// Compares the captured document's identity fields with the request, then asks the current
    /// simulation session or physical startup whether that document is still its capture. A missing
    /// session or startup yields false.
    /// </summary>
    private bool MatchesPublication(CrewPaperworkDocument document, CrewPaperworkExportRequest request)
    {
        if (document.OrganizationId != request.OrganizationId || document.MountId != request.MountId
            || document.LayoutId != request.LayoutId || document.OperatingSessionId != request.SessionId
            || document.Engineer.JobId != request.EngineerJobId || document.Mode != request.Mode) return false;
        if (request.Mode == "virtual")
        {
            OrganizationSimulationSession? session; lock (accountGate) { session = simulation; }
            return session?.MatchesCapturedPaperwork(document) == true;
        }
        var startup = FindPhysicalControl(new PhysicalControlRequest(request.Startup, null, null, null, true, false));
        return startup?.MatchesCapturedPaperwork(document) == true;
    }
    private static CrewPaperworkExportResult Fail(string? reason) => new(false, null, reason);
    /// <summary>
    /// Protocol reasons pass through unchanged, and known account, session and scope codes are
    /// mapped into the paperwork vocabulary. For example, "auth_account_busy" becomes
    /// "paperwork_busy", and any unlisted code becomes "paperwork_unavailable".
    /// </summary>
    private static string PaperworkReason(string? reason) =>
        CrewPaperworkProtocol.IsReason(reason) ? reason! : reason switch
        {
            "auth_required" or "auth_account_changed" or "auth_account_stopped" => "paperwork_account_changed",
            "auth_account_busy" => "paperwork_busy",
            "simulation_session_changed" or "physical_startup_changed" => "paperwork_session_changed",
            "organization_mount_changed" or "organization_definition_revision_conflict" => "paperwork_scope_changed",
            "organization_operation_failed" => "paperwork_unavailable",
            _ => "paperwork_unavailable"
        };
    /// <summary>
    /// A cancellation becomes "paperwork_cancelled", an exception whose message is a protocol
    /// reason keeps that message, and anything else becomes "paperwork_unavailable".
    /// </summary>
    private static string PaperworkReason(Exception error) => error is OperationCanceledException
        ? "paperwork_cancelled" : CrewPaperworkProtocol.IsReason(error.Message) ? error.Message : "paperwork_unavailable";
    /// <summary>
    /// Throttle and function commands go through RunPhonePositiveAsync, which refuses when stopping
    /// or when no physical startup runs.
    /// </summary>
    internal Task<NativePhoneCommandResult> CommandPhoneThrottleAsync(
        NativePhoneTrainGrant grant, int virtualAddress, int speedStep, bool forward, Guid sessionId,
        long leaseGeneration, CancellationToken cancellation) => RunPhonePositiveAsync(virtualAddress,
        owner => owner.CommandPhoneThrottleAsync(grant, virtualAddress, speedStep, forward, sessionId,
            leaseGeneration, cancellation));
    internal Task<NativePhoneCommandResult> CommandPhoneFunctionAsync(
        NativePhoneTrainGrant grant, int virtualAddress, int function, bool on, Guid sessionId,
        long leaseGeneration, CancellationToken cancellation) => RunPhonePositiveAsync(virtualAddress,
        owner => owner.CommandPhoneFunctionAsync(grant, virtualAddress, function, on, sessionId,
            leaseGeneration, cancellation));
    internal Task<NativePhoneCommandResult> StopPhoneTrainAsync(
        Guid requestedTrain, Guid signedTrain, Guid phoneSubject)
    {
        // Unlike RunPhonePositiveAsync, this path does not check stopping, so stop commands still
        // reach a startup owner that is present during shutdown. Their results report address 0.
        var owner = CaptureReceivingPhysicalOwner();
        return owner is null
            ? Task.FromResult(NativePhoneCommandResult.Operate(false, "physical_startup_changed", 0))
            : RunPhoneStopAsync(() => owner.StopPhoneTrainAsync(requestedTrain, signedTrain, phoneSubject));
    }
    internal Task<NativePhoneCommandResult> StopPhoneAllAsync()
    {
        var owner = CaptureReceivingPhysicalOwner();
        return owner is null
            ? Task.FromResult(NativePhoneCommandResult.Operate(false, "physical_startup_changed", 0))
            : RunPhoneStopAsync(owner.StopPhoneAllAsync);
    }
    private NativePhysicalStartupOwner? CaptureReceivingPhysicalOwner()
        { lock (accountGate) { return physicalStartup; } }
    private Task<NativePhoneCommandResult> RunPhonePositiveAsync(int virtualAddress,
        Func<NativePhysicalStartupOwner, Task<NativePhoneCommandResult>> run)
    {
        NativePhysicalStartupOwner? owner;
        lock (accountGate)
        {
            // A refusal here is an authorization refusal, not an operation failure.
            owner = stopping ? null : physicalStartup;
        }
        return owner is null
            ? Task.FromResult(NativePhoneCommandResult.AuthRefuse("physical_startup_changed"))
            : AwaitPhoneOwnerAsync(virtualAddress, () => run(owner), true);
    }
    private static async Task<NativePhoneCommandResult> RunPhoneStopAsync(
        Func<Task<NativePhoneCommandResult>> run)
    {
        // ObjectDisposedException derives from InvalidOperationException, so its catch has to come
        // before the general one.
        try { return await run().ConfigureAwait(false); }
        catch (ObjectDisposedException) { return NativePhoneCommandResult.Operate(false, "physical_startup_changed", 0); }
        catch (InvalidDataException error) { return NativePhoneCommandResult.Operate(false, error.Message, 0); }
        catch (InvalidOperationException error) { return NativePhoneCommandResult.Operate(false, error.Message, 0); }
    }
    /// <summary>
    /// With authorityInvalid true, which every caller here passes, a disposed owner reads as a
    /// closed pairing. With false it would read as a changed startup.
    /// </summary>
    private static async Task<NativePhoneCommandResult> AwaitPhoneOwnerAsync(
        int virtualAddress, Func<Task<NativePhoneCommandResult>> run, bool authorityInvalid)
    {
        try { return await run().ConfigureAwait(false); }
        catch (ObjectDisposedException) { return authorityInvalid ? NativePhoneCommandResult.AuthRefuse("pairing_closed") : NativePhoneCommandResult.Operate(false, "physical_startup_changed", virtualAddress); }
        catch (InvalidDataException error) { return NativePhoneCommandResult.Operate(false, error.Message, virtualAddress); }
        catch (InvalidOperationException error) { return NativePhoneCommandResult.Operate(false, error.Message, virtualAddress); }
    }
    internal NativePhoneCertificateStore OpenPhoneCertificates(string advertisedHost)
    {
        VerifyRoot();
        return NativePhoneCertificateStore.Open(root, advertisedHost);
    }
    internal void PublishPhoneEndpoint(NativePhoneEndpoint endpoint)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        // The port must be within 1 to 65535, and the host and certificate hash must not be blank.
        // Failures throw ArgumentException with the message "phone_endpoint_invalid".
        if (endpoint.TlsPort is < 1 or > 65535 || string.IsNullOrWhiteSpace(endpoint.Host)
            || string.IsNullOrWhiteSpace(endpoint.CertificateSha256))
            throw new ArgumentException("phone_endpoint_invalid");
        // Throwing under the lock means no endpoint can be published once stopping is set.
        lock (accountGate) { ObjectDisposedException.ThrowIf(stopping, this); phoneEndpoint = endpoint; }
    }
    internal void ClearPhoneEndpoint() { lock (accountGate) { phoneEndpoint = null; } }
    internal NativePhonePairingOwner? CurrentPhonePairing()
    {
        lock (accountGate) return stopping ? null : phonePairing;
    }
    internal NativePhysicalStartupOwner? CurrentPhysicalStartup()
    {
        lock (accountGate) return stopping ? null : physicalStartup;
    }
    /// <summary>
    /// An account that fails the local checks yields "auth_required", while one that passes them
    /// but differs from expected yields "auth_account_changed". The consist must parse as a
    /// non-empty Guid.
    /// </summary>
    internal async Task<NativePhonePairingIssuerResult> MintPhonePairingAsync(
        OperatorAccountOwner owner, NativePhonePairingMintRequest request, UserAccountSnapshot expected,
        CancellationToken cancellation)
    {
        var account = owner.Snapshot;
        if (!UserAccountOperating.OperatesLocally(account)
            || account.AuthorizedOrganizationId is not { } organization
            || account.UserId is not { } actor || actor == Guid.Empty)
            return new(false, null, "auth_required");
        if (account != expected)
            return new(false, null, "auth_account_changed");
        if (!Guid.TryParse(request.Consist, out var trainId) || trainId == Guid.Empty
            || string.IsNullOrWhiteSpace(request.Role))
            return new(false, null, "phone_pairing_request_invalid");
        NativePhonePairingIssuerResult? result = null;
        var document = await owner.RunOrganizationOperationAsync(organization, currentAccount =>
        {
            NativePhonePairingOwner? pairing;
            NativePhoneEndpoint? endpoint; OrganizationFileOwner? files; NativePhysicalStartupOwner? startup;
            lock (accountGate) { pairing = phonePairing; endpoint = phoneEndpoint; files = organizationFiles; startup = physicalStartup; }
            // A missing endpoint is reported before a missing pairing or startup, and the
            // organization and layout must agree across the file owner and the startup scope.
            if (endpoint is null) return Task.FromResult<string?>("phone_listener_unconfigured");
            if (pairing is null || startup is null) return Task.FromResult<string?>("physical_startup_changed");
            if (startup.Scope.OrganizationId != organization || files?.Snapshot.OrganizationId != organization
                || files.Snapshot.SelectedLayoutId != startup.Scope.LayoutId)
                return Task.FromResult<string?>("organization_mount_changed");
            // The TTL defaults to 300 seconds. The callback lets the pairing recheck the account
            // and returns a reason string when it has changed.
            var minted = pairing.Mint(actor, trainId, request.Role, request.TtlSeconds ?? 300,
                () => owner.Snapshot == currentAccount ? null : "auth_account_changed");
            if (!minted.Accepted || minted.Grant is null || string.IsNullOrEmpty(minted.Code))
                return Task.FromResult<string?>(minted.Reason ?? "native_physical_authority_changed");
            // The TTL is recomputed from the actual expiry: 299.2 seconds left rounds up to 300.
            // The clamp keeps the result within 1 to 3600, so an expiry already in the past
            // reports 1.
            var ttl = Math.Clamp((int)Math.Ceiling((minted.ExpiresAt - DateTimeOffset.UtcNow).TotalSeconds), 1, 3600);
            result = new(true, new(minted.Code, endpoint.Host, endpoint.TlsPort, ttl, minted.ExpiresAt,
                minted.Grant.Role, minted.Grant.TrainId.ToString("D"), minted.Grant.DeviceId,
                minted.Grant.OwnerSessionId, minted.Grant.LeaseGeneration, minted.Grant.TrainId,
                Uri.UriSchemeHttps, endpoint.TlsPort, endpoint.CertificateSha256,
                endpoint.CertificateSha256), null);
            return Task.FromResult<string?>(null);
        }, cancellation, account).ConfigureAwait(false);
        // The mint result is returned only when the operation succeeded; otherwise the operation's
        // error, or "pairing_unavailable", is used.
        return document.Success && result is not null ? result
            : new(false, null, document.ErrorMessage ?? "pairing_unavailable");
    }
    internal Task<NativePhonePairingInvalidateResult> InvalidatePhonePairingAsync(
        OperatorAccountOwner owner, string code, UserAccountSnapshot expected, CancellationToken cancellation) =>
        ChangePhoneInvitationAsync(owner, expected, cancellation,
            (actor, authorization, pairing) => pairing.Invalidate(actor, code, authorization));

    internal Task<NativePhonePairingInvalidateResult> RevokePhoneDeviceAsync(
        OperatorAccountOwner owner, Guid deviceId, UserAccountSnapshot expected, CancellationToken cancellation) =>
        ChangePhoneInvitationAsync(owner, expected, cancellation,
            (actor, authorization, pairing) => pairing.RevokeDevice(actor, deviceId, authorization));

    /// <summary>
    /// An issuer's change to the phone invitations (invalidate a code, revoke a device): a locally
    /// operating account still equal to the one the route captured, run as an organization
    /// operation against the running pairing, which rechecks the account through the callback.
    /// </summary>
    private async Task<NativePhonePairingInvalidateResult> ChangePhoneInvitationAsync(
        OperatorAccountOwner owner, UserAccountSnapshot expected, CancellationToken cancellation,
        Func<Guid, Func<string>, NativePhonePairingOwner, NativePhonePairingInvalidateResult> change)
    {
        var account = owner.Snapshot;
        if (!UserAccountOperating.OperatesLocally(account)
            || account.AuthorizedOrganizationId is not { } organization
            || account.UserId is not { } actor || actor == Guid.Empty)
            return new(false, "auth_required");
        if (account != expected)
            return new(false, "auth_account_changed");
        NativePhonePairingInvalidateResult? result = null;
        var operation = await owner.RunOrganizationOperationAsync(organization, currentAccount =>
        {
            NativePhonePairingOwner? pairing;
            // Unlike minting, this also treats a stopping runtime as having no pairing.
            lock (accountGate) pairing = stopping ? null : phonePairing;
            if (pairing is null) return Task.FromResult<string?>("physical_startup_changed");
            result = change(actor, () => owner.Snapshot == currentAccount ? null! : "auth_account_changed", pairing);
            return Task.FromResult(result.Accepted ? null : result.Reason ?? "pairing_unavailable");
        }, cancellation, account).ConfigureAwait(false);
        // When the operation failed with the change's own reason, the change's result is returned
        // unchanged; any other failure is rebuilt from the operation's error.
        if (result is not null && (operation.Success || operation.ErrorMessage == result.Reason)) return result;
        return new(false, operation.ErrorMessage ?? "pairing_unavailable");
    }

    /// <summary>
    /// The phone's telemetry read: the hardware runtime's view of the throttles, over the address
    /// pool of the running physical startup (the default pool when none runs).
    /// </summary>
    internal NativePhoneTelemetrySnapshot SnapshotPhoneTelemetry()
    {
        NativeHardwareConnectionOwner? hardware;
        NativePhysicalStartupOwner? startup;
        lock (accountGate)
        {
            // Throws ObjectDisposedException once stopping is set, and a missing hardware runtime
            // throws InvalidDataException below.
            ObjectDisposedException.ThrowIf(stopping, this);
            hardware = hardwareRuntime;
            startup = physicalStartup;
        }
        if (hardware is null) throw new InvalidDataException("hardware_runtime_unavailable");
        return hardware.SnapshotPhoneTelemetry(startup?.SnapshotPhoneAddressPool() ?? ConsistAddressRegistry.DefaultPool);
    }
}
