using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;
using RenvaTor.Runtime.Core.Organizations;
using NorraTia.RenvaTor.Rendering;

namespace RenvaTor.Runtime.Host;

internal sealed partial class RuntimeProcessState : IAsyncDisposable
{
    private static BlockStopGeometrySnapshot ProjectBlockStopGeometry(
        OrganizationBlockStopGeometryCapture capture,
        ReadBlockStopGeometryRequest request,
        bool editable)
    {
        var native = capture.Catalog;
        // Bindings are counted per block so the "Unmeasured" filter can drop only the blocks that
        // have exactly one binding. Blocks with no binding or with several bindings both stay in
        // the list.
        var counts = native.Bindings.GroupBy(row => row.Edit.BlockId)
            .ToDictionary(group => group.Key, group => group.Count());
        // Any other filter value keeps every block. Sorting by BlockId gives a stable order, so
        // Offset paging stays consistent between calls.
        var blocks = native.Blocks.Where(row =>
            request.Filter != "Unmeasured" || !counts.TryGetValue(row.BlockId, out var count) || count != 1)
            .OrderBy(row => row.BlockId).ToArray();

        BlockStopGeometryDetail? detail = null;
        if (request.BlockId is { } selectedId)
        {
            // An unknown selected id throws instead of returning a page without detail.
            // BlockStopGeometryFailure lets this message through as it is.
            var selected = native.Blocks.SingleOrDefault(row => row.BlockId == selectedId)
                ?? throw new InvalidDataException("organization_stop_geometry_block_unknown");
            // Without a layout there is no end ordering. Without an ordering no direction
            // projection is attempted either, so the edges get no Direction.
            var ordering = native.Layout is null ? null : BlockEndOrders.For(native.Layout, selectedId);
            var projection = native.Layout is null || ordering is null
                ? null
                : BlockEndDirections.Project(native.Layout, selectedId);
            // The empty map means every edge's Direction ends up null, not missing.
            var directions = projection is null ? [] : HomeDirections(projection, ordering);
            detail = new BlockStopGeometryDetail(
                ProjectBlockStopSummary(selected),
                native.EdgesWithEnds(selected).Select(row => new BlockStopGeometryEdge(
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
                // The direction stays null when there is no layout.
                RailroadDirection = native.Layout?.RailroadDirection.ForBlock(selectedId),
                End1FirstOnScreen = ordering is not { IsOrdered: true, End1: { } end1, End2: { } end2 }
                    || BlockEndScreenOrder.End1IsFirst(end1.Col, end1.Row, end2.Col, end2.Row)
            };
        }

        // The total is the unfiltered block count, and the second count is the filtered one. The
        // page holds at most MaximumMeasurementUploadsPerPass summaries starting at Offset. An
        // Offset past the end yields an empty page. When not editable, the reason code is fixed to
        // "organization_session_active".
        return new BlockStopGeometrySnapshot(
            capture.MountId, native.OrganizationId, native.LayoutId,
            capture.CatalogRevision, native.DefinitionRevision, capture.LayoutName,
            native.Blocks.Length, blocks.Length, request.Offset, request.Filter,
            blocks.Skip(request.Offset).Take(MaximumMeasurementUploadsPerPass)
                .Select(ProjectBlockStopSummary).ToImmutableArray(), detail, editable,
            editable ? null : "organization_session_active");
    }

    /// <summary>
    /// This maps edge id to direction from the one drawing on the home panel that contains the home
    /// marker cell. With no marker cell, or no such drawing, the map is empty.
    /// </summary>
    private static Dictionary<Guid, string> HomeDirections(
        BlockEndProjection projection, BlockEndOrdering ordering)
    {
        // Default (uninitialized) immutable arrays are checked first, because enumerating them
        // would throw.
        var drawing = projection.Drawings.IsDefaultOrEmpty ? null : projection.Drawings.FirstOrDefault(row =>
            row.PanelId == ordering.HomePanelId && ordering.HomeMarkerCellId is { } cell
                && !row.CellIds.IsDefault && row.CellIds.Contains(cell));
        // Ends without a direction are skipped. If an edge has several ends, the first one's
        // direction wins, so duplicates don't make ToDictionary throw.
        return drawing is null ? [] : drawing.Ends.Where(row => row.Direction is not null)
            .GroupBy(row => row.EdgeId).ToDictionary(group => group.Key, group =>
                group.First().Direction!);
    }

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

    private static OrganizationBlockStopGeometryEdit ToNativeStopGeometry(BlockStopGeometryEdit row) =>
        new(row.BindingId, row.BlockId, row.EdgeId, row.SourceNodeId, row.TargetNodeId, row.EdgeLengthMm,
            row.EntryOffsetMm, row.ExitOffsetMm, row.ReferenceKind, row.ReferenceId, row.ReferenceOffsetMm,
            row.ExpectedSourceSha256, row.ExplicitlyReplacesSource,
            row.Markers.Select(marker => new OrganizationBlockStopGeometryMarker(
                marker.MarkerId, marker.Type, marker.DistanceMm, marker.RampMm)).ToImmutableArray())
        { EntryEnd = row.EntryEnd };

    private static BlockStopGeometryEdit FromNativeStopGeometry(OrganizationBlockStopGeometryEdit row) =>
        new(row.BindingId, row.BlockId, row.EdgeId, row.SourceNodeId, row.TargetNodeId, row.EdgeLengthMm,
            row.EntryOffsetMm, row.ExitOffsetMm, row.ReferenceKind, row.ReferenceId,
            row.ReferenceOffsetMm, row.ExpectedSourceSha256, row.ExplicitlyReplacesSource,
            row.Markers.Select(marker => new BlockStopGeometryMarker(
                marker.MarkerId, marker.Type, marker.DistanceMm, marker.RampMm)).ToImmutableArray())
        { EntryEnd = row.EntryEnd };

    /// <summary>
    /// Only two fixed conflict codes, and stop-geometry codes raised as InvalidDataException, reach
    /// the caller verbatim. A stop-geometry code must use lowercase letters and underscores only
    /// and be at most 120 characters. Every other message goes through FileFailure.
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

    internal Task<BrakingCaptureResult> BeginBrakingCaptureAsync(
        OperatorAccountOwner owner,
        BeginBrakingCaptureRequest request,
        UserAccountSnapshot requestAccount,
        CancellationToken token) => BrakingCaptureAsync(owner, request.Startup.MountId,
            requestAccount, token, true, false, async (currentAccount, actor, fileOwner, output) =>
            {
                // The checks run from the broadest conflict to the narrowest. Another physical
                // capture, or a braking capture on a different mount, blocks the start before the
                // lifecycle lock is looked at.
                if (CurrentPhysicalCapture(RuntimeReceiverOwner.PhysicalMountParticipantId) is not null)
                    return "physical_receiver_active";
                if (await ActiveBrakingCaptureMount() is { } active && active != request.Startup.MountId)
                    return "physical_receiver_active";
                if (_brakingCaptureProcessCancellation is not null)
                    return "braking_capture_lifecycle_busy";
                var startup = request.Startup;
                // A start is refused when the mount has a non-retained entry. It is also refused
                // unless this mount is the connected, unpaused physical session owned by the file
                // owner, in the idle or braking state.
                if (RetainedBrakingCaptureFor(startup.MountId) is { Retained: false } || startup.MountId !=
                        _physicalMount || _physicalSession?.EngineerId != fileOwner.OperatorId
                        || _physicalCaptureKind is not (RuntimePhysicalCaptureKind.Idle
                            or RuntimePhysicalCaptureKind.Braking) || _physicalSession is
                        not { State: RuntimeSessionState.Connected, Paused: false })
                    return "physical_receiver_active";
                // The mode is checked only when a snapshot is available. A null snapshot does not
                // fail the start.
                if (await PhysicalReceiverSnapshotAsync() is var (serial, snapshot)
                        && (_physicalSession?.Serial != serial || !snapshot.ModeControlSupported
                            || snapshot.Mode != ReceiverMode.Braking))
                    return "receiver_mode_mismatch";
                var assistance = startup.Assistance;
                var speed = startup.Speed;
                var creation = await owner.CreateBrakingCaptureAsync(fileOwner, output.TrackId!.Value,
                    output.OrganizationProfileId!.Value, request.LayoutDistanceUnitId,
                    assistance.DecelerationMms2, assistance.SlowdownLengthMm,
                    assistance.AttachedAssistanceUnitCount, assistance.Reason, speed.Mph,
                    speed.WarningSpeedMph, speed.OverSpeedMph, speed.Reason, request.Notes,
                    currentAccount.Id, _receiverName, _receiverHash, token);
                // The created capture must match the startup exactly: same host instance, same
                // sequence counter with low water at 0, same run id and same receiver unique id.
                // Trust must also be established.
                if (creation.Status != NativeReceiverStatusOutcome.Succeeded || creation.Captures is not { } captures
                        || creation.LoadedAutomaticTrustState is not ReceiverStateTrustState.Established
                        || CurrentPhysicalRun(_physicalMount) is not { } current
                        || current.HostInstanceId != _identity?.HostInstanceId
                        || current.SequenceWindowCounter != startup.SequenceCounter
                        || current.SequenceLowWater != 0
                        || captures.RunId != startup.RunId
                        || captures.ReceiverUniqueId != current.ObservedUniqueId)
                {
                    // The created capture is disposed on every mismatch, so a rejected start
                    // leaves nothing open.
                    await creation.DisposeAsync();
                    return "braking_capture_scope_mismatch";
                }
                // Ownership is bound before registration so the retained entry refers to an owned
                // capture.
                captures.BindOwner(_brakingCaptures);
                RegisterRetainedBrakingCapture(_physicalMount, current, captures,
                    creation.Recording!, currentAccount.LoginName, request.Notes);
                creation.Recording!.BrakingCaptureProvenance.LayoutDistanceUnitName = request.LayoutDistanceUnitName;
                output.Capture = ProjectBrakingCapture(creation.Recording, true, false);
                // Registration has already happened by this point, so a publish failure returns
                // its code while the capture stays registered.
                if (PublishBrakingCaptureRecording(
                        RetainedBrakingCaptureFor(startup.MountId)!, creation.Recording) is { } publishFailure)
                    return publishFailure;
                // A null result from the session publish means success. Anything else is reported
                // as a notification failure, even though the capture exists.
                return await PublishPhysicalSessionAsync(
                        _physicalSession, RuntimeSessionState.Connected) is null
                    ? null
                    : "braking_capture_completion_notification_failed";
            });

    internal Task<BrakingCaptureResult> MarkBrakingCaptureAsync(
        OperatorAccountOwner owner,
        MarkBrakingCaptureRequest request,
        UserAccountSnapshot requestAccount,
        CancellationToken token) => BrakingCaptureAsync(owner, request.MountId, requestAccount,
        token, false, false, async (currentAccount, actor, _, output) =>
        {
            // Marking needs a live run; retained entries cannot be marked.
            if (RequireBrakingCaptureRun(request.MountId) is not { } live)
                return "physical_receiver_offline";
            // Every branch returns a code. When the beeper yields a capture, that capture is
            // projected first so the caller still sees its state. Which code comes back depends
            // only on DisplayAlarmAccepted.
            if (await _beeper.MarkBrakingCaptureAsync(live, actor, false, this, token)
                    is { Capture: { } captureOutcome } outcome)
            {
                output.Capture = ProjectBrakingCapture(captureOutcome, false, false);
                await AddProjectionAsync(RuntimeProjectionDescriptors.ConfigurationChanged()).ConfigureAwait(false);
                return outcome.DisplayAlarmAccepted is false
                    ? "braking_capture_alarm_finalization_failed"
                    : "braking_capture_mark_finalization_failed";
            }
            // With no outcome, the live run is projected as it stands.
            output.Capture = ProjectBrakingCapture(live, false, false);
            return "braking_capture_completion_notification_failed";
        });

    internal Task<BrakingCaptureResult> ReadBrakingCaptureAsync(
        OperatorAccountOwner owner, ReadBrakingCaptureRequest request, UserAccountSnapshot requestAccount,
        CancellationToken token) => BrakingCaptureAsync(owner, request.MountId, requestAccount, token, true, false,
            (currentAccount, actor, _, output) =>
        {
            // Entry lookup failures are returned as they are, before any live receiver is touched.
            if (RequireBrakingCaptureEntry(owner, currentAccount, request.MountId, actor, request.RunId,
                    out var entry) is { } failure) return Task.FromResult<string?>(failure);
            if (entry.Retained)
            {
                // The run survives on the record; the receiver need not be online just to render it.
                output.Capture = ProjectBrakingCapture(entry.Recording, true, entry.Saved);
                return Task.FromResult<string?>(null);
            }
            // A non-retained entry whose live owner is gone is reported as released, not as
            // missing.
            if (FindLiveBrakingCaptureOwner(entry.Recording) is not { } live)
                return Task.FromResult<string?>("braking_capture_released");
            live.ReadBrakingCapture(request.RunId, actor);
            // A recording for a different run than the entry is treated as missing, so one run's
            // data is never shown under another.
            if (live.CaptureBrakingCapture() is not { } recording || recording.RunId != entry.Recording.RunId)
                return Task.FromResult<string?>("braking_capture_run_missing");
            // The publish result is not checked here, and the read still succeeds.
            PublishBrakingCaptureRecording(entry, recording);
            output.Capture = ProjectBrakingCapture(recording, false, entry.Saved);
            return Task.FromResult<string?>(null);
        });

    internal Task<BrakingCaptureResult> RestBrakingCaptureAsync(
        OperatorAccountOwner owner, RestBrakingCaptureRequest request, UserAccountSnapshot requestAccount,
        CancellationToken token) => BrakingCaptureAsync(owner, request.MountId, requestAccount, token, true, false,
            (currentAccount, actor, _, output) =>
        {
            if (RequireBrakingCaptureEntry(owner, currentAccount, request.MountId, actor, request.RunId,
                    out var entry) is { } failure) return Task.FromResult<string?>(failure);
            // A retained run is corrected from its record.
            if (entry.Retained)
                return Task.FromResult<string?>(RestRetainedBrakingCapture(entry, request.ExpectedRevision, output));
            // Live corrections are tagged "operator-observed" and carry ExpectedRevision so a
            // concurrent change can be detected.
            return Task.FromResult(MutateLiveBrakingCapture(entry, request.ExpectedRevision, output, live =>
                live.SubmitBrakingRest(request.RunId, actor, request.DistanceFromReferenceMm,
                    "operator-observed", request.ExpectedRevision)));
        });

    internal Task<BrakingCaptureResult> CancelBrakingCaptureAsync(
        OperatorAccountOwner owner, CancelBrakingCaptureRequest request, UserAccountSnapshot requestAccount,
        CancellationToken token) => BrakingCaptureAsync(owner, request.MountId, requestAccount, token, true, false,
            (currentAccount, actor, _, output) =>
        {
            if (RequireBrakingCaptureEntry(owner, currentAccount, request.MountId, actor, request.RunId,
                    out var entry) is { } failure) return Task.FromResult<string?>(failure);
            // Retained runs are cancelled from the record; a live run needs its live owner.
            if (entry.Retained)
                return Task.FromResult<string?>(CancelRetainedBrakingCapture(entry, request.ExpectedRevision, output));
            return Task.FromResult(MutateLiveBrakingCapture(entry, request.ExpectedRevision, output, live =>
                live.CancelBrakingCapture(request.RunId, actor, request.ExpectedRevision)));
        });
}
