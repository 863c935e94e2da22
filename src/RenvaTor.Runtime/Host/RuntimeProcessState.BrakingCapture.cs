/*
 * Builds the outward views of an organization's block stop geometry and runs the braking-capture
 * workflow for live runs. ProjectBlockStopGeometry filters and pages the catalog's blocks and,
 * when one block is requested, adds its edges, references, sources and bindings. The two edit
 * mappers convert stop geometry edits between the native and outward shapes. Every braking-capture
 * entry point goes through BrakingCaptureAsync, which checks the account, mount and hardware and
 * then runs one step that fills a shared output. Held runs live in brakingCaptures under
 * accountGate. Changes to a live run go to the physical startup first, and the startup's newer
 * recording then replaces the held one.
 */
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;
using RenvaTor.Runtime.Core.Organizations;
using NorraTia.RenvaTor.Rendering;

namespace RenvaTor.Runtime.Host;

internal sealed partial class RuntimeProcessState : IAsyncDisposable
{
    /// <summary>
    /// Counts the bindings of each block, filters and orders the blocks, and pages them. A detail
    /// view is built only for the block the request names.
    /// </summary>
    private static BlockStopGeometrySnapshot ProjectBlockStopGeometry(
        OrganizationBlockStopGeometryCapture capture,
        ReadBlockStopGeometryRequest request,
        bool editable)
    {
        var native = capture.Catalog;
        // Groups the bindings by block, so bindings for A, A and B give {A: 2, B: 1}. A block with
        // no bindings has no key here and is read as 0 through GetValueOrDefault.
        var counts = native.Bindings.GroupBy(row => row.Edit.BlockId)
            .ToDictionary(group => group.Key, group => group.Count());
        // Any filter other than "Unmeasured" keeps every block. "Unmeasured" drops only blocks
        // with exactly one binding, so blocks with 0 or 2 bindings stay listed. The result is
        // ordered by BlockId so that the page offsets stay stable.
        var blocks = native.Blocks.Where(row =>
            request.Filter != "Unmeasured" || !counts.TryGetValue(row.BlockId, out var count) || count != 1)
            .OrderBy(row => row.BlockId).ToArray();

        // A block's summary carries its own binding count from the counts above; its source reason stays
        // null when its originals are resolved, as the head reads it.
        BlockStopGeometryBlockSummary ProjectBlockStopSummary(OrganizationBlockStopGeometryBlock row) => new(
            row.BlockId, row.Name ?? "", row.SourceSha256 ?? "", row.HasSourceMarkers, row.SourceMarkerCount,
            row.SourceConflict, row.SourceReason!, counts.GetValueOrDefault(row.BlockId));

        // Stays null unless the request names a block, and the snapshot then carries no detail.
        BlockStopGeometryDetail? detail = null;
        if (request.BlockId is { } selectedId)
        {
            // An unknown block id throws an InvalidDataException whose message
            // BlockStopGeometryFailure passes through unchanged. SingleOrDefault also throws if
            // two catalog blocks share the id.
            var selected = native.Blocks.SingleOrDefault(row => row.BlockId == selectedId)
                ?? throw new InvalidDataException("organization_stop_geometry_block_unknown");
            // The ordering and the end projection both need a layout. The projection is computed
            // only when an ordering exists, so without either one the directions map is empty.
            var ordering = native.Layout is null ? null : BlockEndOrders.For(native.Layout, selectedId);
            var projection = native.Layout is null || ordering is null
                ? null
                : BlockEndDirections.Project(native.Layout, selectedId);
            // Maps each edge id to a direction taken from the drawing that holds the home marker
            // cell.
            var directions = projection is null ? [] : HomeDirections(projection, ordering);
            // An edge gets a direction only when it has an end, and the direction comes from the
            // home drawing. The bindings are limited to the selected block, ordered by BindingId
            // and mapped back to the outward edit shape.
            detail = new BlockStopGeometryDetail(
                ProjectBlockStopSummary(selected),
                OrganizationBlockStopGeometry.EdgesWithEnds(native, selected).Select(row => new BlockStopGeometryEdge(
                    row.EdgeId, row.SourceNodeId, row.SourceName, row.TargetNodeId,
                    row.TargetName, row.LengthMm, row.AlongEdge, row.IsBidirectional, row.Reason)
                    {
                        End = row.End,
                        Direction = row.End is null ? null : directions.GetValueOrDefault(row.EdgeId)
                    }).ToImmutableArray(),
                selected.References.Select(row => new BlockStopGeometryReference(
                    row.ReferenceId, row.Name)).ToImmutableArray(),
                selected.Sources.Select(ProjectBlockStopSource).ToImmutableArray(),
                native.Bindings.Where(row => row.Edit.BlockId == selectedId).OrderBy(row => row.Edit.BindingId).Select(row =>
                    new BlockStopGeometryBinding(FromNativeStopGeometry(row.Edit), row.DefinitionRevision,
                        row.OperatorId, row.RecordedAtUtc, row.BindingSha256,
                        row.Sources.Select(ProjectBlockStopSource).ToImmutableArray(), row.Reason)).ToImmutableArray())
            {
                // End1FirstOnScreen defaults to true. It is decided by the two ends' column and
                // row only when the ordering is marked ordered and has both ends.
                RailroadDirection = native.Layout?.RailroadDirection.ForBlock(selectedId),
                End1FirstOnScreen = ordering is not { IsOrdered: true, End1: { } end1, End2: { } end2 }
                    || BlockEndScreenOrder.End1IsFirst(end1.Col, end1.Row, end2.Col, end2.Row)
            };
        }

        // Reports the total number of blocks next to the filtered count. Only one page is
        // returned: it starts at Offset and holds at most MaximumMeasurementUploadsPerPass
        // summaries. A non-editable snapshot carries "organization_session_active" as its reason.
        return new BlockStopGeometrySnapshot(
            capture.MountId, native.OrganizationId, native.LayoutId,
            capture.CatalogRevision, native.DefinitionRevision, capture.LayoutName,
            native.Blocks.Length, blocks.Length, request.Offset, request.Filter,
            blocks.Skip(request.Offset).Take(MaximumMeasurementUploadsPerPass)
                .Select(ProjectBlockStopSummary).ToImmutableArray(), detail, editable,
            editable ? null : "organization_session_active");
    }

    /// <summary>
    /// Chooses the first drawing that lies on the ordering's home panel and contains its home
    /// marker cell. If the ordering has no marker cell, or there are no drawings, no drawing
    /// matches and the map is empty.
    /// </summary>
    private static Dictionary<Guid, string> HomeDirections(
        BlockEndProjection projection, BlockEndOrdering ordering)
    {
        var drawing = projection.Drawings.IsDefaultOrEmpty ? null : projection.Drawings.FirstOrDefault(row =>
            row.PanelId == ordering.HomePanelId && ordering.HomeMarkerCellId is { } cell
                && !row.CellIds.IsDefault && row.CellIds.Contains(cell));
        // For each edge, the first end that has a direction wins. Ends listed for edge E as [none,
        // Left, Right] give E → Left.
        return drawing is null ? [] : drawing.Ends.Where(row => row.Direction is not null)
            .GroupBy(row => row.EdgeId).ToDictionary(group => group.Key, group =>
                group.First().Direction!);
    }

    /// <summary>
    /// Copies a native source field by field into the outward shape, together with its markers and
    /// the markers' init-only extras.
    /// </summary>
    private static BlockStopGeometrySource ProjectBlockStopSource(
        OrganizationBlockStopGeometrySource source) => new(source.ArtifactPath, source.GraphNodeId,
        source.PanelId, source.CellId, source.ConfigSha256, source.ConfigLength,
        source.Markers.Select(row => new BlockStopGeometrySourceMarker(row.Index, row.Sha256,
            row.ByteLength, row.Type, row.Direction, row.ParentIndicatorId, row.DistanceMm,
            row.RampMm, row.Alignment, row.Reason)
        {
            DisplayLossCount = row.DisplayLossCount,
            AnchorEnd = row.AnchorEnd,
            TravelEnd = row.TravelEnd,
            Imported = row.Imported,
            Id = row.Id
        }).ToImmutableArray(), source.Reason);

    /// <summary>
    /// Turns an outward edit into the native one; the markers are copied by id, type, distance and
    /// ramp. EntryEnd is set in the initializer, so a new field has to be added to this mapper and
    /// to FromNativeStopGeometry alike.
    /// </summary>
    private static OrganizationBlockStopGeometryEdit ToNativeStopGeometry(BlockStopGeometryEdit row) =>
        new(row.BindingId, row.BlockId, row.EdgeId, row.SourceNodeId, row.TargetNodeId, row.EdgeLengthMm,
            row.EntryOffsetMm, row.ExitOffsetMm, row.ReferenceKind, row.ReferenceId, row.ReferenceOffsetMm,
            row.ExpectedSourceSha256, row.ExplicitlyReplacesSource,
            row.Markers.Select(marker => new OrganizationBlockStopGeometryMarker(
                marker.MarkerId, marker.Type, marker.DistanceMm, marker.RampMm)).ToImmutableArray())
        { EntryEnd = row.EntryEnd };

    /// <summary>
    /// Turns a native edit back into the outward one for the binding list in the detail view, and
    /// mirrors ToNativeStopGeometry.
    /// </summary>
    private static BlockStopGeometryEdit FromNativeStopGeometry(OrganizationBlockStopGeometryEdit row) =>
        new(row.BindingId, row.BlockId, row.EdgeId, row.SourceNodeId, row.TargetNodeId, row.EdgeLengthMm,
            row.EntryOffsetMm, row.ExitOffsetMm, row.ReferenceKind, row.ReferenceId,
            row.ReferenceOffsetMm, row.ExpectedSourceSha256, row.ExplicitlyReplacesSource,
            row.Markers.Select(marker => new BlockStopGeometryMarker(
                marker.MarkerId, marker.Type, marker.DistanceMm, marker.RampMm)).ToImmutableArray())
        { EntryEnd = row.EntryEnd };

    /// <summary>
    /// The two conflict codes pass through from any exception type. Other stop-geometry codes pass
    /// through only from an InvalidDataException that has the prefix, is at most 120 characters
    /// long and uses only lowercase letters and underscores. For example,
    /// "organization_stop_geometry_block_unknown" passes, while a message with a digit or a space
    /// goes to FileFailure.
    /// </summary>
    private static string BlockStopGeometryFailure(Exception error) =>
        error.Message is "organization_layout_selection_changed" or
            "organization_definition_revision_conflict"
            ? error.Message
            : error is InvalidDataException
                && error.Message.StartsWith("organization_stop_geometry_", StringComparison.Ordinal)
                && error.Message.Length <= 120
                && error.Message.All(character =>
                    character is >= 'a' and <= 'z' or '_')
                ? error.Message
            : FileFailure(error);

    /// <summary>
    /// The frame every braking-capture step runs in, as for sensor calibration: a locally
    /// operating account equal to the captured one, an organization operation on the files of the
    /// request's mount (idle when <paramref name="requireIdleFiles"/>), the hardware runtime present
    /// when <paramref name="holdHardware"/>; the step fills the output, also on a refusal.
    /// </summary>
    private async Task<BrakingCaptureResult> BrakingCaptureAsync(
        OperatorAccountOwner owner,
        Guid mountId,
        UserAccountSnapshot requestAccount,
        CancellationToken token,
        bool holdHardware,
        bool requireIdleFiles,
        Func<UserAccountSnapshot, Guid, OrganizationFileOwner, BrakingCaptureOutput, Task<string?>> step)
    {
        // Refuses unless the account operates locally and has both an authorized organization and
        // a non-empty user id. Early refusals carry the empty files snapshot and no capture or
        // profiles.
        var account = owner.Snapshot;
        if (!UserAccountOperating.OperatesLocally(account) || account.AuthorizedOrganizationId is not { } organization
            || account.UserId is not { } actor || actor == Guid.Empty)
            return new(false, account, OrganizationFilesSnapshot.Empty, null!, null!, "auth_required");
        // The account captured with the request has to equal the owner's current one; otherwise
        // the run would act for a different account.
        if (account != requestAccount)
            return new(false, account, OrganizationFilesSnapshot.Empty, null!, null!, "auth_account_changed");
        // Created outside the operation so that anything the step writes, including the capture it
        // shows on a conflict, reaches the result even when the step refuses.
        var output = new BrakingCaptureOutput();
        var operation = await owner.RunOrganizationOperationAsync(organization, async current =>
        {
            OrganizationFileOwner? files;
            NativeHardwareConnectionOwner? hardware;
            // Files and hardware are read together under accountGate. Files count as unavailable
            // once stopping has begun.
            lock (accountGate)
            {
                files = stopping ? null : organizationFiles;
                hardware = hardwareRuntime;
            }
            if (files is null) return "organization_files_unavailable";
            var snapshot = files.Snapshot;
            // The mounted files have to be the request's mount and belong to the account's
            // organization.
            if (snapshot.MountId != mountId || snapshot.OrganizationId != organization)
                return "organization_mount_changed";
            // Steps that write files require idle files. Steps that only read or touch the live
            // run pass false and may run during a file change.
            if (requireIdleFiles && (snapshot.IsChanging || snapshot.IsStopping)) return "organization_session_active";
            if (holdHardware && hardware is null) return "physical_startup_changed";
            try
            {
                // The step returns null on success or a refusal code, and that code becomes the
                // operation's error message.
                return await step(current, actor, files, output).ConfigureAwait(false);
            }
            catch (Exception error) when (IsFileFailure(error) || error is ArgumentException or InvalidOperationException)
            {
                // Only file failures and argument or invalid-operation exceptions are turned into
                // codes; other exceptions propagate. Messages that start with "braking_capture_"
                // are kept as they are, and the rest are mapped by LocomotiveSpeedProfileFailure.
                return error.Message.StartsWith("braking_capture_", StringComparison.Ordinal)
                    ? error.Message
                    : LocomotiveSpeedProfileFailure(error);
            }
        }, token, account).ConfigureAwait(false);
        // The files snapshot is observed for the account the operation ended with. Capture and
        // Profiles stay null when the step did not set them.
        return new BrakingCaptureResult(operation.Success, operation.Account,
            ObserveOrganizationFiles(operation.Account), output.Capture!, output.Profiles!, operation.ErrorMessage);
    }

    /// <summary>
    /// Needs the hardware runtime and idle files, because it starts a physical run.
    /// </summary>
    internal Task<BrakingCaptureResult> BeginBrakingCaptureAsync(
        OperatorAccountOwner owner,
        BeginBrakingCaptureRequest request,
        UserAccountSnapshot requestAccount,
        CancellationToken token) => BrakingCaptureAsync(owner, request.Startup.MountId,
            requestAccount, token, true, true, async (currentAccount, actor, _, output) =>
            {
                // One run per run id: a second begin for a run still held here is refused before
                // the physical startup is touched.
                lock (accountGate)
                    if (brakingCaptures.Any(row => row.Recording.RunId == request.RunId))
                        return "braking_capture_run_exists";
                // Finds the running startup for the requested train. It must belong to the
                // account's organization.
                var startup = FindPhysicalControl(new PhysicalControlRequest(request.Startup, request.TrainId));
                if (startup is null) return "physical_startup_changed";
                if (startup.Scope.OrganizationId != currentAccount.AuthorizedOrganizationId)
                    return "organization_mount_changed";
                // After the begin, the startup's current recording is read back. It has to carry
                // the requested run id before the run is held here.
                await startup.BeginBrakingCaptureAsync(request.RunId, actor, request.TrainId,
                    request.ReferenceLabel.Trim(),
                    new NativeBrakingLoadEvidence(request.Load.TotalMassGrams, request.Load.Origin),
                    token).ConfigureAwait(false);
                if (startup.CaptureBrakingCapture() is not { } recording || recording.RunId != request.RunId)
                    return "braking_capture_run_missing";
                // The new run is held as live, neither retained nor saved, under the owner and
                // account that began it.
                lock (accountGate)
                    brakingCaptures.Add(new RuntimeBrakingCaptureEntry(owner, currentAccount, recording, false, false));
                output.Capture = ProjectBrakingCapture(recording, false, false);
                return null;
            });

    /// <summary>
    /// The operator marks the reference point: the live run asks for the service stop, and the
    /// run's recording after the stop replaces the held one.
    /// </summary>
    internal Task<BrakingCaptureResult> MarkBrakingCaptureAsync(
        OperatorAccountOwner owner,
        MarkBrakingCaptureRequest request,
        UserAccountSnapshot requestAccount,
        CancellationToken token) => BrakingCaptureAsync(owner, request.MountId, requestAccount,
        token, true, false, async (currentAccount, actor, _, output) =>
        {
            // Needs the hardware runtime but not idle files, because marking touches only the live
            // run.
            if (RequireBrakingCaptureEntry(owner, currentAccount, request.MountId, actor, request.RunId,
                    out var entry) is { } failure) return failure;
            // A retained run, or one that no running startup still holds, can no longer receive
            // the service stop.
            if (entry.Retained || FindLiveBrakingCaptureOwner(entry.Recording) is not { } live)
                return "braking_capture_released";
            await live.RequestBrakingServiceStopAsync(request.RunId, actor, request.ExpectedRevision, token)
                .ConfigureAwait(false);
            if (live.CaptureBrakingCapture() is not { } recording || recording.RunId != request.RunId)
                return "braking_capture_run_missing";
            // The held record is replaced only if the new recording's revision is not older than
            // the held one.
            if (PublishBrakingCaptureRecording(entry, recording) is { } publishFailure) return publishFailure;
            output.Capture = ProjectBrakingCapture(recording, false, entry.Saved);
            return null;
        });

    /// <summary>
    /// Writes a completed run's observation into the locomotive's speed library; the run stays
    /// held and is marked saved, and the library as it stands after the write is returned.
    /// </summary>
    internal Task<BrakingCaptureResult> SaveBrakingCaptureAsync(
        OperatorAccountOwner owner, SaveBrakingCaptureRequest request, UserAccountSnapshot requestAccount,
        CancellationToken token) => BrakingCaptureAsync(owner, request.MountId, requestAccount, token, false, true,
            async (currentAccount, actor, files, output) =>
        {
            // Does not need the hardware runtime, so a completed run can be saved after the
            // startup has gone; the library write needs idle files.
            if (RequireBrakingCaptureEntry(owner, currentAccount, request.MountId, actor, request.RunId,
                    out var entry) is { } failure) return failure;
            var recording = entry.Recording;
            // On a revision mismatch the held capture is returned with the conflict, so the caller
            // can see the current revision.
            if (recording.Snapshot.Revision != request.ExpectedRevision)
            {
                output.Capture = ProjectBrakingCapture(recording, entry.Retained, entry.Saved);
                return "braking_capture_revision_conflict";
            }
            // Only a run that carries an observation can be saved.
            if (recording.Snapshot.Observation is not { } observation) return "braking_capture_not_completed";
            // The library is written once per run. A second save skips the write and reads the
            // library at the catalog revision the request expects, while a first save reads it at
            // the revision the write returned.
            var catalogRevision = request.ExpectedCatalogRevision;
            if (!entry.Saved)
            {
                catalogRevision = (await files.SaveLocomotiveBrakingObservationAsync(request.MountId, observation,
                    request.ExpectedCatalogRevision, request.ExpectedLibraryRevision, actor, token).ConfigureAwait(false))
                    .CatalogRevision;
                lock (accountGate)
                {
                    // The entry is a record snapshot, so Saved is set on the held copy found by
                    // run id and owner. A run that was dropped in the meantime is left as it is.
                    var index = brakingCaptures.FindIndex(row =>
                        row.Recording.RunId == recording.RunId && ReferenceEquals(row.Owner, entry.Owner));
                    if (index >= 0) brakingCaptures[index] = brakingCaptures[index] with { Saved = true };
                }
            }
            output.Capture = ProjectBrakingCapture(recording, entry.Retained, true);
            // Lists the speed profiles of the observation's locomotive, starting at offset 0; the
            // final flag makes them editable only when native file setup is not blocked.
            output.Profiles = ProjectLocomotiveSpeedProfiles(await files.ReadLocomotiveSpeedInventoryAsync(
                request.MountId, catalogRevision).ConfigureAwait(false), observation.OriginalBinding.LocomotiveId, 0, null,
                !NativeFileSetupBlocked);
            return null;
        });

    internal Task<BrakingCaptureResult> ReadBrakingCaptureAsync(
        OperatorAccountOwner owner, ReadBrakingCaptureRequest request, UserAccountSnapshot requestAccount,
        CancellationToken token) => BrakingCaptureAsync(owner, request.MountId, requestAccount, token, true, false,
            (currentAccount, actor, _, output) =>
        {
            // Reads refresh the held record from the live startup; they need hardware but not idle
            // files.
            if (RequireBrakingCaptureEntry(owner, currentAccount, request.MountId, actor, request.RunId,
                    out var entry) is { } failure) return Task.FromResult<string?>(failure);
            if (entry.Retained)
            {
                // The run survives on the record; the receiver need not be online just to render it.
                output.Capture = ProjectBrakingCapture(entry.Recording, true, entry.Saved);
                return Task.FromResult<string?>(null);
            }
            if (FindLiveBrakingCaptureOwner(entry.Recording) is not { } live)
                return Task.FromResult<string?>("braking_capture_released");
            // The held record is refreshed with the startup's recording after the read, and the
            // run id has to match.
            live.ReadBrakingCapture(request.RunId, actor);
            if (live.CaptureBrakingCapture() is not { } recording || recording.RunId != entry.Recording.RunId)
                return Task.FromResult<string?>("braking_capture_run_missing");
            PublishBrakingCaptureRecording(entry, recording);
            output.Capture = ProjectBrakingCapture(recording, false, entry.Saved);
            return Task.FromResult<string?>(null);
        });

    internal Task<BrakingCaptureResult> RestBrakingCaptureAsync(
        OperatorAccountOwner owner, RestBrakingCaptureRequest request, UserAccountSnapshot requestAccount,
        CancellationToken token) => BrakingCaptureAsync(owner, request.MountId, requestAccount, token, true, false,
            (currentAccount, actor, _, output) =>
        {
            // Records the distance at which the train came to rest, measured from the reference.
            if (RequireBrakingCaptureEntry(owner, currentAccount, request.MountId, actor, request.RunId,
                    out var entry) is { } failure) return Task.FromResult<string?>(failure);
            // A retained run is corrected from its record.
            if (entry.Retained)
                return Task.FromResult<string?>(RestRetainedBrakingCapture(entry, request.ExpectedRevision, output));
            // The rest distance always goes in with the origin "operator-observed" and the held
            // revision check of MutateLiveBrakingCapture.
            return Task.FromResult(MutateLiveBrakingCapture(entry, request.ExpectedRevision, output, live =>
                live.SubmitBrakingRest(request.RunId, actor, request.DistanceFromReferenceMm,
                    "operator-observed", request.ExpectedRevision)));
        });

    internal Task<BrakingCaptureResult> CancelBrakingCaptureAsync(
        OperatorAccountOwner owner, CancelBrakingCaptureRequest request, UserAccountSnapshot requestAccount,
        CancellationToken token) => BrakingCaptureAsync(owner, request.MountId, requestAccount, token, true, false,
            (currentAccount, actor, _, output) =>
        {
            // A retained run is cancelled on its held record; a live run is cancelled on the
            // startup that holds it.
            if (RequireBrakingCaptureEntry(owner, currentAccount, request.MountId, actor, request.RunId,
                    out var entry) is { } failure) return Task.FromResult<string?>(failure);
            if (entry.Retained)
                return Task.FromResult<string?>(CancelRetainedBrakingCapture(entry, request.ExpectedRevision, output));
            return Task.FromResult(MutateLiveBrakingCapture(entry, request.ExpectedRevision, output, live =>
                live.CancelBrakingCapture(request.RunId, actor, request.ExpectedRevision)));
        });

    /// <summary>
    /// Finds the held run for this owner, operator and account on the given mount, in the order
    /// missing run, changed control, changed account, changed organization or mount.
    /// </summary>
    private string? RequireBrakingCaptureEntry(
        OperatorAccountOwner owner, UserAccountSnapshot currentAccount, Guid mountId, Guid actor, Guid runId,
        out RuntimeBrakingCaptureEntry entry)
    {
        // The run is looked up by run id alone, and the first match is taken. Only then are its
        // owner, operator, account and scope compared, so each refusal names the first check that
        // fails.
        lock (accountGate)
        {
            var found = brakingCaptures.FirstOrDefault(row => row.Recording.RunId == runId);
            if (found is null)
            {
                entry = null!;
                return "braking_capture_run_missing";
            }
            entry = found;
            // The owner has to be the same instance, and both the recording's operator and the
            // held account's user have to be the acting user.
            if (!ReferenceEquals(found.Owner, owner) || found.Recording.OperatorId != actor
                || found.Account.UserId != actor)
                return "braking_capture_control_changed";
            if (found.Account != currentAccount) return "auth_account_changed";
            if (found.Recording.Scope.OrganizationId != currentAccount.AuthorizedOrganizationId
                || found.Recording.Scope.MountId != mountId)
                return "organization_mount_changed";
            return null;
        }
    }

    /// <summary>The running startup that still holds the recording's run, or null.</summary>
    private NativePhysicalStartupOwner? FindLiveBrakingCaptureOwner(NativeBrakingCaptureRecording recording) =>
        FindPhysicalControl(new PhysicalControlRequest(
            new PhysicalStartupRequest(
                recording.Scope.MountId,
                recording.Scope.LayoutId,
                recording.Scope.CatalogRevision,
                recording.Scope.DefinitionRevision,
                recording.Scope.RuntimeId,
                recording.SessionId),
            recording.TrainId)) is { } live
            && live.CaptureBrakingCapture()?.RunId == recording.RunId
            ? live
            : null;

    /// <summary>
    /// Replaces the held recording of the entry's run with the newer one; a recording with an
    /// older revision than the held one is refused.
    /// </summary>
    private string? PublishBrakingCaptureRecording(RuntimeBrakingCaptureEntry entry, NativeBrakingCaptureRecording recording)
    {
        // Refuses only an older revision, so an equal one is accepted. With 5 held, a new 5 or 6
        // replaces it and a new 4 is refused.
        lock (accountGate)
        {
            var index = brakingCaptures.FindIndex(row =>
                row.Recording.RunId == entry.Recording.RunId && ReferenceEquals(row.Owner, entry.Owner));
            if (index < 0) return "braking_capture_run_missing";
            if (recording.Snapshot.Revision < brakingCaptures[index].Recording.Snapshot.Revision)
                return "braking_capture_revision_conflict";
            brakingCaptures[index] = brakingCaptures[index] with { Recording = recording };
            return null;
        }
    }

    /// <summary>
    /// A held run no longer on a live startup cannot take a rest measurement: the live receiver
    /// is what measures it.
    /// </summary>
    private string? RestRetainedBrakingCapture(RuntimeBrakingCaptureEntry entry, long expectedRevision,
        BrakingCaptureOutput output)
    {
        // Always refuses and returns the held capture. A revision mismatch is reported before
        // "braking_capture_released".
        output.Capture = ProjectBrakingCapture(entry.Recording, true, entry.Saved);
        return entry.Recording.Snapshot.Revision != expectedRevision
            ? "braking_capture_revision_conflict"
            : "braking_capture_released";
    }

    /// <summary>
    /// Cancels the held record without a live startup. The match also requires the held account,
    /// and the revision has to equal the expected one.
    /// </summary>
    private string? CancelRetainedBrakingCapture(RuntimeBrakingCaptureEntry entry, long expectedRevision,
        BrakingCaptureOutput output)
    {
        lock (accountGate)
        {
            var index = brakingCaptures.FindIndex(row =>
                row.Recording.RunId == entry.Recording.RunId && ReferenceEquals(row.Owner, entry.Owner)
                && row.Account == entry.Account);
            if (index < 0) return "braking_capture_run_missing";
            var current = brakingCaptures[index];
            if (current.Recording.Snapshot.Revision != expectedRevision)
            {
                output.Capture = ProjectBrakingCapture(current.Recording, current.Retained, current.Saved);
                return "braking_capture_revision_conflict";
            }
            var cancelled = current.Recording.Cancel();
            brakingCaptures[index] = current with { Recording = cancelled };
            output.Capture = ProjectBrakingCapture(cancelled, current.Retained, current.Saved);
            return null;
        }
    }

    /// <summary>
    /// One change on the live run: the held revision must be the expected one, the live startup
    /// must still hold the run; its recording after the change replaces the held one.
    /// </summary>
    private string? MutateLiveBrakingCapture(RuntimeBrakingCaptureEntry entry, long expectedRevision,
        BrakingCaptureOutput output, Func<NativePhysicalStartupOwner, NativeBrakingCaptureSnapshot> change)
    {
        // The expected revision is compared with the held record before the live startup is
        // touched. The snapshot that the change returns is not used; the startup's recording is
        // read again after the change.
        if (entry.Recording.Snapshot.Revision != expectedRevision)
        {
            output.Capture = ProjectBrakingCapture(entry.Recording, entry.Retained, entry.Saved);
            return "braking_capture_revision_conflict";
        }
        if (FindLiveBrakingCaptureOwner(entry.Recording) is not { } live) return "braking_capture_released";
        change(live);
        if (live.CaptureBrakingCapture() is not { } recording || recording.RunId != entry.Recording.RunId)
            return "braking_capture_run_missing";
        if (PublishBrakingCaptureRecording(entry, recording) is { } failure) return failure;
        output.Capture = ProjectBrakingCapture(recording, entry.Retained, entry.Saved);
        return null;
    }

    /// <summary>
    /// Joins the native session scope with the run's session, train, locomotive and operator ids.
    /// </summary>
    private static BrakingCaptureScope ProjectBrakingScope(NativeSessionScope scope, Guid sessionId, Guid trainId,
        Guid locomotiveId, Guid operatorId) =>
        new(scope.MountId, scope.OrganizationId, scope.LayoutId, scope.CatalogRevision, scope.DefinitionRevision,
            scope.RuntimeId, sessionId, trainId, locomotiveId, operatorId);

    /// <summary>The outward snapshot of a run; retained and saved come from the holder.</summary>
    private static BrakingCaptureSnapshot ProjectBrakingCapture(
        NativeBrakingCaptureRecording recording, bool retained, bool saved)
    {
        // Completed is true exactly when the snapshot carries an observation. The observation id,
        // completion time and summary are null otherwise.
        var source = recording.Snapshot;
        var observation = source.Observation;
        return new BrakingCaptureSnapshot(
            ProjectBrakingScope(recording.Scope, recording.SessionId, recording.TrainId,
                recording.OriginalBinding.LocomotiveId, recording.OperatorId),
            recording.RunId,
            source.Revision,
            source.Status,
            source.Reason,
            recording.SourceVariantId,
            recording.StartedAtUtc,
            observation?.CompletedAtUtc,
            recording.TrainForward,
            new BrakingLoadEvidence(recording.Load.TotalMassGrams, recording.Load.Origin),
            recording.ReferenceLabel,
            observation is not null,
            retained,
            saved,
            observation?.ObservationId,
            observation is null ? null : ProjectBrakingObservation(observation))
        {
            RuntimeObservedStand = source.RuntimeObservedStand,
        };
    }

    /// <summary>
    /// Projects an observation with its running and service-stop receipts, reference, rest and load
    /// evidence.
    /// </summary>
    private static LocomotiveBrakingObservationSummary ProjectBrakingObservation(
        NativeLocomotiveBrakingObservation observation) =>
        new(observation.ObservationId,
            observation.SourceVariantId,
            ProjectBrakingScope(observation.Scope, observation.SessionId, observation.TrainId,
                observation.OriginalBinding.LocomotiveId, observation.OperatorId),
            observation.TrainForward,
            observation.StartedAtUtc,
            observation.CompletedAtUtc,
            [.. observation.RunningReceipts.Select(ProjectBrakingCommand)],
            [.. observation.ServiceStopReceipts.Select(ProjectBrakingCommand)],
            new BrakingDirectedReference(observation.Reference.Grade, observation.Reference.ZoneKey,
                observation.Reference.EdgeIds, observation.Reference.NodeIds, observation.Reference.SourceLayoutId,
                observation.Reference.Label, observation.Reference.Origin, observation.Reference.TriggeredAtUtc),
            new BrakingRestEvidence(observation.Rest.DistanceFromReferenceMm, observation.Rest.ObservedAtUtc,
                observation.Rest.Origin),
            new BrakingLoadEvidence(observation.Load.TotalMassGrams, observation.Load.Origin));

    /// <summary>
    /// A receipt without a speed step reports 0, and one without a direction reports forward.
    /// </summary>
    private static BrakingCommandOutcome ProjectBrakingCommand(NativeBrakingUnitReceipt receipt) =>
        new(receipt.AcknowledgementId, receipt.ControlGeneration, receipt.Command.LocomotiveId,
            receipt.Command.ConnectionId, receipt.Command.Address, receipt.Command.SpeedStep ?? 0,
            receipt.Command.Forward ?? true, receipt.AcknowledgedAtUtc, receipt.StateConfirmed,
            receipt.AlreadySatisfied);

    /// <summary>The library's braking observations as the profile board lists them; none without a library.</summary>
    private static ImmutableArray<LocomotiveBrakingObservationSummary> ProjectBrakingObservations(
        NativeLocomotiveSpeedLibrary? library) =>
        library is null || library.BrakingObservations.IsDefaultOrEmpty
            ? ImmutableArray<LocomotiveBrakingObservationSummary>.Empty
            : [.. library.BrakingObservations.Select(ProjectBrakingObservation)];
}
