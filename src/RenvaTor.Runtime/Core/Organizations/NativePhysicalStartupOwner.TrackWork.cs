/*
 * Handles one track-work request sent to a fixed set of control routes and always answers with a
 * TrackWorkFrame that carries a fresh snapshot of the request. The branch is chosen by which
 * request field is set, tested in a fixed order: point lock, turnout, reset point, section
 * boundary, manual path choice, then position block. Most branches post a command through PostJson
 * or PostJsonWithError and take their success from that call. The reset branch calls the device
 * directly and may await a hardware confirmation, then takes the gate before recording protection.
 */
namespace RenvaTor.Runtime.Core.Organizations;

using System.Collections.Immutable;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Runtime.Contracts;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    // Track work handled by posting to the control routes, written against another version of
    // PhysicalTrackWorkRequest (PostJson); nothing calls it, the current form is ChangeTrackWorkAsync
    // in NativePhysicalStartupOwner.CabTakeover.cs. Kept out of the build by rule.
    internal async Task<PhysicalTrackWorkResult> TrackWorkAsync(PhysicalTrackWorkRequest request, string path,
        Guid actor, CancellationToken cancellation = default,
        Func<string?>? authorization = null)
    {
        // Only these control paths are handled; any other path gets an unavailable frame carrying
        // the current snapshot.
        if (path != "/api/v1/control/authored-position-path"
            && path != "/api/v1/control/authored-position-protect"
            && path != "/api/v1/control/authored-section-boundary"
            && path != "/api/v1/control/authored-manual-path-choice"
            && path != "/api/v1/control/turnout-lock"
            && path != "/api/v1/control/turnout"
            && path != "/api/v1/control/reset-point") return TrackWorkFrame(false,
            TrackWorkSnapshot(request, actor), "physical_track_work_unavailable");
        // A point-lock id takes priority, so any turnout, reset or position fields in the same
        // request are ignored.
        if (request.PointLockTurnoutId is { } pointLockTurnoutId)
        {
            // The manual turnout id arrives as text and must parse as a Guid, because it becomes
            // the reference half of the locked turnout's identity.
            if (!Guid.TryParse(request.ManualTurnoutId, out var pointLockReferenceId))
                return TrackWorkFrame(false, TrackWorkSnapshot(request, actor), "manual_route_saved_track_work_invalid");
            // The lock command is posted with the turnout identity and a fixed Straight position.
            var pointResult = PostJson(path, new InterlockingRouteCreateRequest(
                request.ManualCorridor.LocoId, request.ManualCorridor.Direction,
                request.ManualSignalId, pointLockTurnoutId, pointLockReferenceId, null), actor,
                new TurnoutIdentity(Scope.LayoutId, pointLockTurnoutId, pointLockReferenceId),
                TurnoutPosition.Straight);
            return TrackWorkFrame(pointResult.Success, TrackWorkSnapshot(request, actor), null);
        }
        if (request.TurnoutId is { } turnoutId)
        {
            // With no separate reference id, the turnout's own id serves as its reference, so the
            // identity becomes (layout, id, id).
            var referenceId = request.ReferenceTurnoutId ?? turnoutId;
            // Only a physical Straight or Thrown position is accepted; any other position form or
            // state is refused as invalid.
            if (request.Position is not PhysicalState { State: PhysicalTurnoutPositionState.State.Straight or PhysicalTurnoutPositionState.State.Thrown } state)
                return TrackWorkFrame(false, TrackWorkSnapshot(request, actor), "manual_route_saved_track_work_invalid");
            // Thrown maps to TurnoutPosition.Turnout and Straight maps to
            // TurnoutPosition.Straight.
            var position = state.State == PhysicalTurnoutPositionState.State.Straight ? TurnoutPosition.Straight : TurnoutPosition.Turnout;
            var pointResult = PostJson(path, new ManualTurnoutCommand(turnoutId, position), actor,
                new TurnoutIdentity(Scope.LayoutId, turnoutId, referenceId), position);
            return TrackWorkFrame(pointResult.Success, TrackWorkSnapshot(request, actor), null);
        }
        if (request.ResetPointId is { } resetPointId)
        {
            // A null or empty confirmation is refused here, before the device is called.
            if (string.IsNullOrEmpty(request.ResetPointConfirmation))
                return TrackWorkFrame(false, TrackWorkSnapshot(request, actor), "reset_physical_point_confirmation_required");
            // A null refusal means the device accepted the reset; any text is a refusal code.
            var refusal = DeviceResetPhysicalPoint(resetPointId, request.ResetPointConfirmation, actor,
                request.ResetPointLeverSetup is not { } setup ? null :
                new DeviceResetPhysicalPointLeverSetup(setup.Min, setup.Max, setup.Position));
            if (refusal is null)
            {
                // A reset point uses its own id as both node and reference in its identity.
                RecordUntrustedResetPoint(new TurnoutIdentity(Scope.LayoutId, resetPointId, resetPointId));
                return TrackWorkFrame(true, TrackWorkSnapshot(request, actor), null);
            }
            // Only the uncertain-hardware refusal proceeds to the hardware confirmation path;
            // every other refusal is returned as is.
            if (refusal != "reset_physical_point_hardware_state_uncertain" || turnouts is null)
                return TrackWorkFrame(false, TrackWorkSnapshot(request, actor), refusal);
            // The await runs outside the gate, which is why the state is checked again once the
            // lock is taken.
            var outcome = await turnouts.ResetPointAfterHardwareConfirmationAsync(resetPointId,
                request.ResetPointConfirmation, cancellation).ConfigureAwait(false);
            // Error ordinals up to 1124 are reported to custody adoption as their distance below
            // 1124; ordinals above it map to an uncertain outcome.
            if (outcome.Error.Ordinal is { } ordinal and <= 1124) ObserveCustodyAdoptionOutcome(1124 - ordinal);
            // With no response, an ordinal above 1124 gives the uncertain outcome. A null ordinal
            // or one at or below 1124 gives reset_physical_point_unavailable.
            if (outcome.Response is not { } resetResponse)
                return TrackWorkFrame(false, TrackWorkSnapshot(request, actor), outcome.Error.Ordinal is > 1124 ? AccountOutcomeUncertain : "reset_physical_point_unavailable");
            lock (gate)
            {
                // After the await, state is re-checked under the lock: a different lease holder,
                // ending safety operations, lost authorization or release makes the outcome
                // uncertain and no protection is applied.
                if (actor != lease.Hardware.UserId || controlSafetyOperations != 0 || controlAuthorization?.Invoke() is not null || releaseTask is not null || released)
                    return TrackWorkFrame(false, TrackWorkSnapshot(request, actor), AccountOutcomeUncertain);
                // The protection records the lever id and lever version returned by the device,
                // together with the point's identity.
                var reset = new PhysicalResetPointProtection(new TurnoutIdentity(Scope.LayoutId,
                    resetPointId, resetPointId), resetPointId, resetResponse.LeverId, resetResponse.LeverVersion);
                RecordUntrustedResetPoint(reset.Identity);
                // The protection is applied while the gate is still held, so the checks above
                // still hold when it is applied.
                ApplyLiveTrackWorkProtection();
            }
            return TrackWorkFrame(true, TrackWorkSnapshot(request, actor), null);
        }
        Error? error = null;
        if (request.SectionBoundaryId is { } boundaryId)
        {
            var result = PostJson(path, new AuthoredSectionBoundaryRequest(boundaryId, Scope.DefinitionRevision,
                request.RequestId), actor);
            // Protection is applied only when the post succeeds and recording the boundary returns
            // a value. The recorded request is built from the same boundary, revision and request
            // id as the one posted.
            if (result.Success && RecordSectionBoundaryTrackWork(new AuthoredSectionBoundaryRequest(boundaryId, Scope.DefinitionRevision, request.RequestId)) is not null)
                ApplyLiveTrackWorkProtection();
            return TrackWorkFrame(result.Success, TrackWorkSnapshot(request, actor), null);
        }
        if (request.ManualPathChoiceId is { } choiceId)
        {
            // An unknown choice id throws a contract exception instead of returning a refused
            // frame, unlike the other branches.
            var choice = input.Definition.ManualPathChoices.FirstOrDefault(row => row.Id == choiceId)
                ?? throw new RuntimeContractException("unsupported_control_arguments");
            var result = PostJson(path, new AuthoredManualPathChoiceCommand(choiceId, choice.Revision,
                request.RequestId), actor);
            return TrackWorkFrame(result.Success, TrackWorkSnapshot(request, actor), null);
        }
        // A request that sets none of the fields checked above, including the position block, is
        // refused as invalid.
        if (request.PositionBlockId is not { } positionBlockId) return TrackWorkFrame(false,
            TrackWorkSnapshot(request, actor), "manual_route_saved_track_work_invalid");
        // The clear-point position stays at its default when the request gives none.
        AuthoredClearPointPosition clearPointPosition = default;
        if (request.ClearPointPosition is { } requestedClearPointPosition)
        {
            if (requestedClearPointPosition is not
                PhysicalState { State: PhysicalTurnoutPositionState.State.Straight or PhysicalTurnoutPositionState.State.Thrown }
                clearPoint) return TrackWorkFrame(false, TrackWorkSnapshot(request, actor),
                    "manual_route_saved_track_work_invalid");
            clearPointPosition = clearPoint.State == PhysicalTurnoutPositionState.State.Thrown
                ? AuthoredClearPointPosition.Thrown : AuthoredClearPointPosition.Straight;
        }
        // A missing positioned distance is sent as its type's default value.
        var positionRequest = new AuthoredPositionRequest(positionBlockId,
            request.ManualCorridor.LocoId, request.ManualCorridor.Direction,
            request.PositionedDistance.GetValueOrDefault(), null, null,
            request.ClearPointTurnoutId, clearPointPosition, request.RequestId);
        var report = PostJsonWithError(path, positionRequest, actor, out error);
        // The frame's success comes only from the out error. If an error is set but no report text
        // comes back, the reason falls back to account_outcome_uncertain.
        return TrackWorkFrame(error is null, TrackWorkSnapshot(request, actor),
            error is null ? null : report ?? "account_outcome_uncertain");
    }
}
