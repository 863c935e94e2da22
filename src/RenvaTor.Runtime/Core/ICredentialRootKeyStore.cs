/*
 * Contract for reading a root key by scope and for a create-if-missing call that is given a
 * proposed key; both return a CredentialRootKeyResult.
 */
namespace RenvaTor.Runtime.Core;

internal interface ICredentialRootKeyStore
{
    Task<CredentialRootKeyResult> ReadAsync(string keyScope, CancellationToken cancellationToken = default);

    Task<CredentialRootKeyResult> CreateIfMissingAsync(
        string keyScope,
        ReadOnlyMemory<byte> proposedKey,
        CancellationToken cancellationToken = default);
}
