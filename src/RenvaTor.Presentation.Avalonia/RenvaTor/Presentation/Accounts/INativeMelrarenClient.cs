namespace RenvaTor.Presentation.Accounts;

using RenvaTor.Runtime.Contracts;

/// <summary>
/// Native client for the Melraren Operation rule (ADR-0211)
/// conversation. The presentation never carries a JWT; the host
/// attaches the restored principal (`RestoreAsync`) and turns the
/// allow-listed Cloud error codes (RFC 0003 §5.1, already enforced at
/// the Ops boundary) into identity-free observations. `Disconnected` is
/// the one non-success outcome the presentation branches on — it drives
/// the sign-back-in-required banner, mirroring `UserAccountObservation`.
/// The proposal is validated **before** facet/flag/part recompute,
/// diagram lowering, evidence, choices, or confirmation: a Cloud
/// rejection returns one rejected turn.
/// </summary>
public interface INativeMelrarenClient
{
    /// <summary>
    /// Opens a rule conversation; a Cloud rejection comes back as an identity-free result, and
    /// Disconnected is the one outcome the presentation branches on.
    /// </summary>
    Task<CloudMelrarenSessionResult> StartMelrarenSessionAsync(
        CloudMelrarenStartRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The proposal is validated before any recompute, lowering, evidence or confirmation, so a
    /// rejection yields exactly one rejected turn.
    /// </summary>
    Task<CloudMelrarenTurnResult> SubmitMelrarenTurnAsync(
        CloudMelrarenTurnRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads the rulebook for one layout; the call carries no token, since the host attaches the
    /// restored principal.
    /// </summary>
    Task<CloudMelrarenRulebookResult> GetMelrarenRulebookForLayoutAsync(
        Guid layoutId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// ADR-0213 — the native scripted-confirm cloud leg. The operator's pressed
    /// seat (`Answer` / `LockRemainder`) + optional assumption flag, `Bearer`-attested
    /// through the allow-listed Ops proxy: a new turn extended with the session's
    /// prior optionally-flagged answers and validated once at the tail, then
    /// committed compare-and-swap at the engine. A 412 reports lost optimistic
    /// resolvability with the loser's chosen answer surviving; a tail validation
    /// rejection is identity-free.
    /// </summary>
    Task<CloudMelrarenConfirmResult> ConfirmMelrarenProposalAsync(
        CloudMelrarenConfirmRequest request,
        CancellationToken cancellationToken = default);
}
