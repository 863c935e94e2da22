/*
 * Implements the Melraren client contract by failing every call at once: each method returns an
 * already-completed task wrapping a failed result with the same unavailability message, so callers
 * take their ordinary error path with no I/O or waiting.
 */
namespace NorraTia.App.Services;

/// <summary>Fallback Melraren client that reports Melraren as unavailable on this device.</summary>
public sealed class NoMelrarenClient : IMelrarenClient
{
    /// <summary>
    /// Arguments, including the optional cell and sensor index, are ignored, and the token is never
    /// observed because the task is complete before it returns.
    /// </summary>
    public Task<MelrarenClientResult<Guid>> StartLayoutSessionAsync(
        Guid layoutId,
        Guid? blockCellId = null,
        int? ownedSensorIndex = null,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(MelrarenClientResult<Guid>.Fail("Melraren is unavailable on this device."));

    /// <summary>
    /// No receipt is ever produced, whatever session, turn or proposal hash is passed.
    /// </summary>
    public Task<MelrarenClientResult<MelrarenApplyReceipt>> ConfirmProposalAsync(
        Guid sessionId,
        Guid turnId,
        string proposalHash,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(MelrarenClientResult<MelrarenApplyReceipt>.Fail("Melraren is unavailable on this device."));

    public Task<MelrarenClientResult<Guid>> StartSessionAsync(Guid rulebookId, CancellationToken cancellationToken = default) =>
        Task.FromResult(MelrarenClientResult<Guid>.Fail("Melraren is unavailable on this device."));

    public Task<MelrarenClientResult<MelrarenTurnResponse>> SubmitTurnAsync(MelrarenTurnRequest request, CancellationToken cancellationToken = default) =>
        Task.FromResult(MelrarenClientResult<MelrarenTurnResponse>.Fail("Melraren is unavailable on this device."));

    public Task<MelrarenClientResult<Guid>> ResolveRulebookForLayoutAsync(Guid layoutId, CancellationToken cancellationToken = default) =>
        Task.FromResult(MelrarenClientResult<Guid>.Fail("Melraren is unavailable on this device."));
}
