/*
 * Two desktop controls turn a user account client into train placement and train movement
 * operations. The placement control checks whether the account offers a placement client. It
 * scopes each board read and each mutation to the current layout and a block node, then maps the
 * service results into board rows or accepted/refused outcomes. It forwards every movement member
 * to an inner movement control built from the same account and layout. The movement control looks
 * up its layout through a probe on every call, gates next steps through CanPerform, and sends
 * unlinks only through the consist details of a health check.
 */
using TrainFacingOrientation = RenvaTor.Runtime.Core.TrainFacingOrientation;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;

namespace NorraTia.App.Navigation;

/// <summary>Desktop train-placement host beside the phone route.</summary>
/// <remarks>Reads and mutations use the typed placement service; movement, power, and layout-resolution probes reuse the same typed route methods as the phone and links.</remarks>
public sealed class NativeTrainPlacementControl : ITrainPlacementControl, ITrainMovementControl
{
    /// <summary>Refusal when no engaged layout scopes the runtime request.</summary>
    public const string NoLayoutSelected = "native_train_placement_no_layout";
    /// <summary>Refusal when the account exposes no placement client.</summary>
    public const string ClientUnavailable = "train_placement_unavailable";

    /// <summary>
    /// Null when the account does not implement ITrainPlacementClient; each board read and mutation
    /// checks this first and returns the ClientUnavailable code instead of throwing.
    /// </summary>
    private readonly ITrainPlacementClient? placement;
    private readonly ICurrentLayoutContext layout;
    /// <summary>
    /// Built once here, and all ITrainMovementControl members forward to it, so IsAvailable reports
    /// the movement client, not whether placement exists.
    /// </summary>
    private readonly NativeTrainMovementControl movement;

    /// <summary>Capture account-owned placement and shared layout access.</summary>
    /// <exception cref="ArgumentNullException">Thrown when account or layout context is null.</exception>
    public NativeTrainPlacementControl(
        IUserAccountClient account,
        ICurrentLayoutContext layout,
        TrainMovementNavigator? movementNavigator = null)
    {
        ArgumentNullException.ThrowIfNull(account);
        this.layout = layout ?? throw new ArgumentNullException(nameof(layout));
        // The as cast yields null rather than throwing, so an account without placement still
        // produces a working control whose placement calls refuse.
        placement = account as ITrainPlacementClient;
        // The inner control reads the layout through a lambda on each call, so a layout engaged
        // after construction is still picked up.
        movement = new NativeTrainMovementControl(account, layout, movementNavigator);
    }

    /// <inheritdoc />
    public bool IsAvailable =>
        movement.IsAvailable;

    /// <inheritdoc />
    public Task<TrainMovementResult> DiagnoseAsync(Guid trainId, CancellationToken cancellationToken = default) =>
        movement.DiagnoseAsync(trainId, cancellationToken);

    /// <inheritdoc />
    public Task<TrainMovementResult> ReadHealthAsync(CancellationToken cancellationToken = default) =>
        movement.ReadHealthAsync(cancellationToken);

    /// <inheritdoc />
    public bool CanPerform(TrainMovementNextStep step) => movement.CanPerform(step);

    /// <inheritdoc />
    public Task<TrainMovementStepOutcome> PerformAsync(
        TrainMovementNextStep step,
        CancellationToken cancellationToken = default) => movement.PerformAsync(step, cancellationToken);

    /// <inheritdoc />
    public Task<TrainMovementStepOutcome> UnlinkConsistAsync(
        Guid trainId,
        TrainMovementCheck check,
        CancellationToken cancellationToken = default) =>
        movement.UnlinkConsistAsync(trainId, check, cancellationToken);

    /// <inheritdoc />
    public async Task<TrainPlacementBoard> GetBoardAsync(Guid blockNodeId, CancellationToken cancellationToken = default)
    {
        // The client check comes before the scope check: with a client but no current layout, the
        // result is NoLayoutSelected; with no client, ClientUnavailable wins regardless of layout.
        if (placement is null) return TrainPlacementBoard.Unavailable(ClientUnavailable);
        var request = Scope(blockNodeId);
        if (request is null) return TrainPlacementBoard.Unavailable(NoLayoutSelected);
        var result = await placement.ReadTrainPlacementBoardAsync(request, cancellationToken).ConfigureAwait(false);
        // A null result, a failed result and a missing board all collapse into Unavailable; the
        // service's message is preferred, and the ClientUnavailable code fills in when none is
        // given.
        if (result is null || !result.Success || result.Board is null)
            return TrainPlacementBoard.Unavailable(result?.ErrorMessage ?? ClientUnavailable);
        // Trains are converted row by row, then the block ends, starting positions and detector
        // flag are copied onto the Ready board through a with expression.
        return TrainPlacementBoard.Ready(result.Board.Trains.Select(Row).ToList()) with
        {
            BlockEnds = result.Board.BlockEnds,
            StartingPositions = result.Board.StartingPositions,
            BlockDetectorReadsClear = result.Board.BlockDetectorReadsClear
        };
    }

    /// <inheritdoc />
    public Task<TrainPlacementMutationResult> AssignAsync(TrainPlacementAssignment assignment, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(assignment);
        // The null-forgiving placement is only reached after MutateAsync has already returned for
        // a null client. Any orientation other than TowardBlockEnd becomes false.
        return MutateAsync(assignment.BlockNodeId, request => placement!.AssignTrainPlacementAsync(request with
        {
            TrainId = assignment.TrainId,
            FacingTowardBlockEnd = assignment.FacingOrientation == TrainFacingOrientation.TowardBlockEnd,
            FacingEdgeId = assignment.FacingEdgeId,
            ReleasePreviousBlocks = assignment.ReleasePreviousBlocks
        }, cancellationToken));
    }

    /// <inheritdoc />
    public Task<TrainPlacementMutationResult> TurnAsync(TrainFacingChange change, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(change);
        // Like an assignment, but no ReleasePreviousBlocks value is set on the request.
        return MutateAsync(change.BlockNodeId, request => placement!.TurnTrainPlacementAsync(request with
        {
            TrainId = change.TrainId,
            FacingTowardBlockEnd = change.FacingOrientation == TrainFacingOrientation.TowardBlockEnd,
            FacingEdgeId = change.FacingEdgeId
        }, cancellationToken));
    }

    /// <inheritdoc />
    public Task<TrainPlacementMutationResult> RemoveAsync(TrainBlockSelection selection, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(selection);
        // Removal fills in only the train id on the scoped request.
        return MutateAsync(selection.BlockNodeId,
            request => placement!.RemoveTrainPlacementAsync(request with { TrainId = selection.TrainId }, cancellationToken));
    }

    /// <summary>
    /// Shared mutation path: it performs the client and layout checks once, then hands the scoped
    /// request to the caller's lambda, which adds its own fields.
    /// </summary>
    private async Task<TrainPlacementMutationResult> MutateAsync(
        Guid blockNodeId,
        Func<TrainPlacementRequest, Task<TrainPlacementResult>> call)
    {
        if (placement is null) return TrainPlacementMutationResult.Refused(ClientUnavailable);
        var request = Scope(blockNodeId);
        if (request is null) return TrainPlacementMutationResult.Refused(NoLayoutSelected);
        var outcome = await call(request).ConfigureAwait(false);
        // A refusal keeps the service's RefusalSubject so the caller can tell which item was
        // refused; success returns a bare Accepted with no further data.
        return !outcome.Success
            ? TrainPlacementMutationResult.Refused(outcome.ErrorMessage ?? ClientUnavailable) with { Subject = outcome.RefusalSubject }
            : TrainPlacementMutationResult.Accepted();
    }

    private TrainPlacementRequest? Scope(Guid blockNodeId)
    {
        // Scope yields null when there is no current layout, its id is Guid.Empty, or blockNodeId
        // is Guid.Empty. For example, a set layout with an empty block id is still refused as
        // NoLayoutSelected.
        var id = layout.Current?.LayoutId ?? Guid.Empty;
        return id == Guid.Empty || blockNodeId == Guid.Empty ? null : new TrainPlacementRequest(id, blockNodeId);
    }

    /// <summary>
    /// Maps a service row into the presentation type, turning the boolean facing back into the enum
    /// and each occupied block into an id and name pair.
    /// </summary>
    private static TrainPlacementTrain Row(TrainPlacementTrainRow row) => new(
        row.TrainId,
        row.Name,
        row.CurrentBlockId,
        row.CurrentBlockName,
        row.OccupiedBlocks.Select(static block => new TrainPlacementBlock(block.BlockNodeId, block.Name)).ToList(),
        row.FacingTowardBlockEnd ? TrainFacingOrientation.TowardBlockEnd : TrainFacingOrientation.TowardBlockStart,
        row.IsStopped);
}

/// <summary>Desktop movement host beside the phone route.</summary>
/// <remarks>Execution reuses the same typed protocol methods as the phone and links: the movement client, the track-power link, and the same Move operator's existing navigation routes.</remarks>
public sealed class NativeTrainMovementControl : ITrainMovementControl
{
    /// <summary>Refusal when no engaged layout scopes the movement request.</summary>
    public const string NoLayoutSelected = "native_train_movement_no_layout";
    /// <summary>Refusal when the account exposes no movement client.</summary>
    public const string ClientUnavailable = "train_movement_unavailable";

    /// <summary>
    /// Null when the account does not implement ITrainMovementClient; IsAvailable depends on this
    /// field alone.
    /// </summary>
    private readonly ITrainMovementClient? client;
    private readonly Func<Guid?> layout;
    /// <summary>
    /// Optional; when absent, every navigate step reports as not performable.
    /// </summary>
    private readonly TrainMovementNavigator? navigator;
    /// <summary>
    /// Created only when the account also implements IHardwareRuntimeClient, so track_power_on is
    /// offered only on such accounts.
    /// </summary>
    private readonly NativeTrackPowerControl? power;

    /// <summary>Capture the account-owned movement seam and layout context.</summary>
    /// <exception cref="ArgumentNullException">Thrown when account or layout context is null.</exception>
    public NativeTrainMovementControl(
        IUserAccountClient account,
        ICurrentLayoutContext layout,
        TrainMovementNavigator? navigator = null)
        : this(account,
            () => (layout ?? throw new ArgumentNullException(nameof(layout))).Current?.LayoutId,
            navigator)
    {
    }

    /// <summary>Capture the account seam and a layout-resolution probe.</summary>
    /// <exception cref="ArgumentNullException">Thrown when account or layout probe is null.</exception>
    public NativeTrainMovementControl(
        IUserAccountClient account,
        Func<Guid?> layout,
        TrainMovementNavigator? navigator = null)
    {
        ArgumentNullException.ThrowIfNull(account);
        // Through the ICurrentLayoutContext overload this lambda is never null, so a null context
        // throws only when Layout() first invokes it, not at construction.
        this.layout = layout ?? throw new ArgumentNullException(nameof(layout));
        this.navigator = navigator;
        client = account as ITrainMovementClient;
        power = account is IHardwareRuntimeClient ? new NativeTrackPowerControl(account) : null;
    }

    /// <inheritdoc />
    public bool IsAvailable => client is not null;

    /// <inheritdoc />
    public Task<TrainMovementResult> DiagnoseAsync(Guid trainId, CancellationToken cancellationToken = default)
    {
        if (client is null) return Task.FromResult<TrainMovementResult>(Refused(ClientUnavailable));
        // An empty train id is refused with the NoLayoutSelected code as well, even when a layout
        // is set.
        if (Layout() is not Guid id || trainId == Guid.Empty) return Task.FromResult<TrainMovementResult>(Refused(NoLayoutSelected));
        return client.DiagnoseTrainMovementAsync(new TrainMovementRequest(id) { TrainId = trainId }, cancellationToken);
    }

    /// <inheritdoc />
    public Task<TrainMovementResult> ReadHealthAsync(CancellationToken cancellationToken = default)
    {
        if (client is null) return Task.FromResult<TrainMovementResult>(Refused(ClientUnavailable));
        // A health read needs only a layout, not a train.
        if (Layout() is not Guid id) return Task.FromResult<TrainMovementResult>(Refused(NoLayoutSelected));
        return client.ReadLayoutMovementHealthAsync(new TrainMovementRequest(id), cancellationToken);
    }

    /// <summary>Whether a phone next-step maps onto a host present on this client.</summary>
    public bool CanPerform(TrainMovementNextStep step)
    {
        ArgumentNullException.ThrowIfNull(step);
        // Command steps need a non-empty TargetId plus the track_power_on token (which needs
        // power) or unlink_consist (which needs the client). Navigate steps need the protocol to
        // classify the token as navigate and a Navigate delegate. Anything else is false.
        return step.Kind switch
        {
            "command" when step.TargetId is { } engine && engine != Guid.Empty && step.Token == "track_power_on" =>
                power is not null,
            "command" when step.TargetId is { } engine && engine != Guid.Empty && step.Token == "unlink_consist" =>
                client is not null,
            "navigate" when TrainMovementProtocol.StepKind(step.Token) == "navigate" =>
                navigator?.Navigate is not null,
            _ => false
        };
    }

    /// <summary>Perform the next step on the same Move operator's existing route.</summary>
    public async Task<TrainMovementStepOutcome> PerformAsync(
        TrainMovementNextStep step,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(step);
        // Every branch below relies on this gate for its null-forgiving accesses.
        if (!CanPerform(step)) return new TrainMovementStepOutcome(false, "This step is not available on this screen.");
        // CanPerform can be true for unlink, yet this path always returns not-done and leaves the
        // unlink to UnlinkConsistAsync.
        if (step.Token == "unlink_consist")
        {
            // Who to unlink is carried by the unlink confirmation, which names the slot it takes.
            return new TrainMovementStepOutcome(false, "Confirm the unlink first.");
        }
        // After the unlink branch, the only command left is track_power_on, so CanPerform has
        // already ensured that power and TargetId are present.
        if (step.Kind == "command")
        {
            var result = await power!.SetPowerAsync(step.TargetId.Value, true, cancellationToken).ConfigureAwait(false);
            // Only WasDispatched counts as done; any other outcome is turned into text by
            // NativeTrackPowerControl.Describe.
            return result.WasDispatched
                ? TrainMovementStepOutcome.Done
                : new TrainMovementStepOutcome(false, NativeTrackPowerControl.Describe(result));
        }
        // The navigator delegate reports whether the screen opened; false becomes a not-done
        // outcome with a message.
        return navigator!.Navigate!(step.Token)
            ? TrainMovementStepOutcome.Done
            : new TrainMovementStepOutcome(false, "That screen cannot be opened from here right now.");
    }

    /// <summary>Take the only consist member off its bus, but only for the consist the health report already checked.</summary>
    public async Task<TrainMovementStepOutcome> UnlinkConsistAsync(
        Guid trainId,
        TrainMovementCheck check,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(check);
        // Unlike DiagnoseAsync, refusals here are turned into human text through
        // TrainMovementRefusalText rather than returned as raw codes.
        if (client is null)
            return new TrainMovementStepOutcome(false, global::NorraTia.App.ViewModels.TrainMovementRefusalText.Describe(ClientUnavailable));
        if (Layout() is not Guid id || trainId == Guid.Empty)
            return new TrainMovementStepOutcome(false, global::NorraTia.App.ViewModels.TrainMovementRefusalText.Describe(NoLayoutSelected));
        // All four must hold: the check's next step is unlink_consist, and it has a target engine,
        // a consist member address and a top slot; any missing item refuses.
        if (check.Next is not { Token: "unlink_consist" } next || next.TargetId is not { } engine
            || check.ConsistMemberAddress is not { } address || check.ConsistTopSlot is not { } top)
        {
            return new TrainMovementStepOutcome(false, "This step is not available on this screen.");
        }
        // The request combines the layout, the train, and the engine, address and top slot taken
        // from the check, never from the caller directly.
        var result = await client.UnlinkConsistAsync(
            new TrainMovementUnlinkRequest(id, trainId, engine, address, top),
            cancellationToken).ConfigureAwait(false);
        return result.Success
            ? TrainMovementStepOutcome.Done
            : new TrainMovementStepOutcome(false, global::NorraTia.App.ViewModels.TrainMovementRefusalText.Describe(result.ErrorMessage));
    }

    private Guid? Layout()
    {
        // A probe returning null or Guid.Empty is normalised to null, so callers need only one
        // pattern test.
        var id = layout() ?? Guid.Empty;
        return id == Guid.Empty ? null : id;
    }

    /// <summary>
    /// The failure flag comes first and the reason last, with both middle fields left null.
    /// </summary>
    private static TrainMovementResult Refused(string reason) => new(false, null, null, reason);
}
