/*
 * Confirmation request naming a session, a turn and a proposal hash.
 */
namespace RenvaTor.Runtime.Contracts;

public sealed record CloudMelrarenConfirmRequest
(
    Guid SessionId,
    Guid TurnId,
    string ProposalHash
);
