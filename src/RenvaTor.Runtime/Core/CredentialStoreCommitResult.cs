/*
 * Reports the outcome of a credential store commit; ToString prints only the Committed and
 * Replayed flags.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record CredentialStoreCommitResult(
    bool Committed,
    bool Replayed,
    CredentialStoreSnapshot? Snapshot,
    string? FailureReason)
{
    public override string ToString() => $"CredentialStoreCommitResult {{ Committed = {Committed}, Replayed = {Replayed} }}";
}
