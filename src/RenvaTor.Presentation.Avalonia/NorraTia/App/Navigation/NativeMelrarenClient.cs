/*
 * Adapts an account client that also implements the backend Melraren interface to the app's
 * IMelrarenClient, so each backend reply becomes a MelrarenClientResult holding either a value or
 * a message for the user. Every backend call runs through Guarded, which turns any thrown
 * exception except cancellation into an unsuccessful reply with the catalog_unavailable reason, so
 * it takes the same failure path as a refused call. Failure text uses the backend's operator
 * message or embedded error when present and otherwise falls back to
 * NativeCatalogFailure.Describe. A chat starts a session by layout or by rulebook, submits turns
 * under that session id, and confirms a proposal with the turn id and proposal hash a turn
 * returned.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;

namespace NorraTia.App.Navigation;

// The app surface seam: Melraren resolution + the two-step chat calls, projected
// onto App Services values the routes already consume. Backend operator words
// pass through verbatim.
public sealed class NativeMelrarenClient : IMelrarenClient
{
    /// <summary>
    /// These operation names only reach NativeCatalogFailure.Describe when the backend supplies no
    /// readable words; the confirm path passes its own literal instead.
    /// </summary>
    private const string StartOperation = "melraren.start";
    private const string TurnOperation = "melraren.turn";
    private const string RulebookOperation = "melraren.rulebookForLayout";

    /// <summary>
    /// This is the same object as the account client, narrowed once in the constructor.
    /// </summary>
    private readonly global::RenvaTor.Presentation.Accounts.INativeMelrarenClient backend;

    /// <summary>
    /// Fails at construction rather than per call when the account client cannot author with Melraren,
    /// so a mismatched backend surfaces once.
    /// </summary>
    public NativeMelrarenClient(global::RenvaTor.Presentation.Accounts.IUserAccountClient account)
    {
        // The `as` cast yields null when the account client lacks the Melraren interface, and the
        // `??` turns that null into the exception.
        this.backend = account as global::RenvaTor.Presentation.Accounts.INativeMelrarenClient
            ?? throw new InvalidOperationException("This backend does not carry Melraren authoring.");
    }

    // A session is bound to exactly one layout, so the reply must confirm the
    // layout that was asked for before its session id is used.
    public async Task<MelrarenClientResult<Guid>> StartLayoutSessionAsync(
        Guid layoutId,
        Guid? blockCellId = null,
        int? ownedSensorIndex = null,
        CancellationToken cancellationToken = default)
    {
        // An empty layout id is rejected locally, so no backend call is made.
        if (layoutId == Guid.Empty)
        {
            return MelrarenClientResult<Guid>.Fail("Select a layout before opening Melraren.");
        }

        // The first request argument is the rulebook id, sent as Guid.Empty here so the session is
        // addressed by layout, with the optional block cell and sensor index.
        var response = await Guarded(
                () => backend.StartMelrarenSessionAsync(
                    new CloudMelrarenStartRequest(Guid.Empty, layoutId, blockCellId, ownedSensorIndex),
                    cancellationToken),
                MelrarenSessionFailure)
            .ConfigureAwait(false);

        // When the payload is present but Success is false, the payload's Error is used if the
        // backend gave no operator message.
        if (!response.Success || response.Melraren is null)
        {
            return MelrarenClientResult<Guid>.Fail(Describe(
                response.OperatorMessage ?? response.Melraren?.Error,
                StartOperation,
                response.ErrorMessage));
        }

        var session = response.Melraren;
        // For example, asking for layout A and getting a non-empty session id for layout B yields
        // Fail, so that session id never reaches the caller.
        return session.SessionId != Guid.Empty && session.LayoutId == layoutId
            ? MelrarenClientResult<Guid>.Ok(session.SessionId)
            : MelrarenClientResult<Guid>.Fail("The service did not confirm this layout. Reopen Melraren and try again.");
    }

    public async Task<MelrarenClientResult<MelrarenApplyReceipt>> ConfirmProposalAsync(
        Guid sessionId,
        Guid turnId,
        string proposalHash,
        CancellationToken cancellationToken = default)
    {
        // The failure factory is written inline but has the same shape as the static factories at
        // the end of the class: an Unreachable snapshot and a null payload.
        var response = await Guarded(
                () => backend.ConfirmMelrarenProposalAsync(
                    new CloudMelrarenConfirmRequest(sessionId, turnId, proposalHash),
                    cancellationToken),
                reason => new CloudMelrarenConfirmResult(
                    false,
                    new UserAccountSnapshot(UserAccountStatus.Unreachable, null, null, null, reason),
                    null,
                    reason))
            .ConfigureAwait(false);

        // The property pattern checks for a receipt and binds it in one step, and a missing
        // Confirmation also counts as failure.
        if (!response.Success || response.Confirmation?.Receipt is not { } receipt)
        {
            // An uncertain write outcome is not a refusal: the same proposal
            // may be confirmed again without creating another rule.
            var uncertain = response.ErrorMessage is "catalog_outcome_uncertain"
                or "account_outcome_uncertain" or "cloud_catalog_write_uncertain";
            return MelrarenClientResult<MelrarenApplyReceipt>.Fail(uncertain
                ? "The save status is unresolved. Confirm again to check this same proposal without creating another rule."
                : Describe(
                    response.OperatorMessage ?? response.Confirmation?.Error,
                    "melraren.confirm",
                    response.ErrorMessage));
        }

        // The receipt must echo the requested turn id and proposal hash. A default Results array
        // is mapped to Empty, because enumerating a default ImmutableArray throws. AlreadyApplied
        // comes from the confirmation, not the receipt.
        return receipt.TurnId == turnId && receipt.ProposalHash == proposalHash
            ? MelrarenClientResult<MelrarenApplyReceipt>.Ok(new MelrarenApplyReceipt(
                receipt.TurnId,
                receipt.LayoutId,
                receipt.RuleId,
                receipt.ProposalHash,
                response.Confirmation.AlreadyApplied,
                receipt.SchemaVersion,
                receipt.Results.IsDefault
                    ? ImmutableArray<MelrarenAppliedCommand>.Empty
                    : receipt.Results.Select(row => new MelrarenAppliedCommand(
                        row.Command,
                        row.EntityType,
                        row.EntityId)).ToImmutableArray()))
            : MelrarenClientResult<MelrarenApplyReceipt>.Fail(
                "The service response did not match this proposal. Its save status is unresolved.");
    }

    /// <summary>
    /// A session opened by rulebook is checked only for a non-empty session id; no layout is
    /// compared.
    /// </summary>
    public async Task<MelrarenClientResult<Guid>> StartSessionAsync(
        Guid rulebookId,
        CancellationToken cancellationToken = default)
    {
        if (rulebookId == Guid.Empty)
        {
            return MelrarenClientResult<Guid>.Fail("No rulebook is selected.");
        }

        var response = await Guarded(
                () => backend.StartMelrarenSessionAsync(
                    new CloudMelrarenStartRequest(rulebookId, null, null, null), cancellationToken),
                MelrarenSessionFailure)
            .ConfigureAwait(false);
        if (!response.Success || response.Melraren is null)
        {
            return MelrarenClientResult<Guid>.Fail(Describe(
                response.OperatorMessage ?? response.Melraren?.Error,
                StartOperation,
                response.ErrorMessage));
        }

        return response.Melraren.SessionId != Guid.Empty
            ? MelrarenClientResult<Guid>.Ok(response.Melraren.SessionId)
            : MelrarenClientResult<Guid>.Fail("The service returned no session id.");
    }

    public async Task<MelrarenClientResult<MelrarenTurnResponse>> SubmitTurnAsync(
        MelrarenTurnRequest request,
        CancellationToken cancellationToken = default)
    {
        // A null request and an empty session id both fail locally before any backend call.
        if (request is null || request.SessionId == Guid.Empty)
        {
            return MelrarenClientResult<MelrarenTurnResponse>.Fail("No Melraren session is open.");
        }

        // A null parameter map becomes an empty array. Otherwise each key/value pair becomes one
        // prompt parameter, in the map's enumeration order.
        var parameters = request.PromptParameters is null
            ? ImmutableArray<CloudMelrarenPromptParameter>.Empty
            : request.PromptParameters
                .Select(pair => new CloudMelrarenPromptParameter(pair.Key, pair.Value))
                .ToImmutableArray();

        var response = await Guarded(
                () => backend.SubmitMelrarenTurnAsync(
                    new CloudMelrarenTurnRequest(
                        request.SessionId,
                        request.PromptTemplateId,
                        request.PromptVersion,
                        request.PromptText,
                        parameters),
                    cancellationToken),
                MelrarenTurnFailure)
            .ConfigureAwait(false);

        if (!response.Success || response.Turn is null)
        {
            return MelrarenClientResult<MelrarenTurnResponse>.Fail(Describe(
                response.OperatorMessage ?? response.Turn?.Error,
                TurnOperation,
                response.ErrorMessage));
        }

        var turn = response.Turn;
        // The turn fields are copied without inspection, so a successful result can still carry a
        // ProposalError or a Review for the caller to handle.
        return MelrarenClientResult<MelrarenTurnResponse>.Ok(new MelrarenTurnResponse(
            turn.AssistantMessage,
            turn.EmittedJson,
            turn.CostUsd,
            turn.TurnId,
            turn.ProposalHash,
            turn.Review,
            turn.ProposalError));
    }

    public async Task<MelrarenClientResult<Guid>> ResolveRulebookForLayoutAsync(
        Guid layoutId,
        CancellationToken cancellationToken = default)
    {
        if (layoutId == Guid.Empty)
        {
            return MelrarenClientResult<Guid>.Fail("No layout is selected.");
        }

        var response = await Guarded(
                () => backend.GetMelrarenRulebookForLayoutAsync(layoutId, cancellationToken),
                MelrarenRulebookFailure)
            .ConfigureAwait(false);

        // Unlike the other calls, this failure uses only OperatorMessage, because the rulebook
        // reply offers no embedded error here.
        return response.Success && response.Rulebook is not null
            ? MelrarenClientResult<Guid>.Ok(response.Rulebook.RulebookId)
            : MelrarenClientResult<Guid>.Fail(Describe(
                response.OperatorMessage,
                RulebookOperation,
                response.ErrorMessage));
    }

    // Cancellation keeps its channel; every other failure downgrades to the
    // catalog_unavailable reason.
    private static async Task<T> Guarded<T>(Func<Task<T>> send, Func<string, T> failure)
    {
        try
        {
            return await send().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            // The caught exception's details are discarded, and the caller sees only the reason
            // passed to the failure factory.
            return failure("catalog_unavailable");
        }
    }

    /// <summary>
    /// Blank or whitespace words count as absent, so the generic described failure is used instead
    /// of empty text.
    /// </summary>
    private static string Describe(string? words, string operation, string? reason)
        => string.IsNullOrWhiteSpace(words)
            ? NativeCatalogFailure.Describe(operation, reason)
            : words;

    /// <summary>
    /// Each factory leaves the payload null, so the `is null` checks in the public methods send a
    /// caught exception down the failure path.
    /// </summary>
    private static CloudMelrarenSessionResult MelrarenSessionFailure(string reason)
        => new(false, new UserAccountSnapshot(UserAccountStatus.Unreachable, null, null, null, reason), null, reason);

    private static CloudMelrarenTurnResult MelrarenTurnFailure(string reason)
        => new(false, new UserAccountSnapshot(UserAccountStatus.Unreachable, null, null, null, reason), null, reason);

    private static CloudMelrarenRulebookResult MelrarenRulebookFailure(string reason)
        => new(false, new UserAccountSnapshot(UserAccountStatus.Unreachable, null, null, null, reason), null, reason);
}
