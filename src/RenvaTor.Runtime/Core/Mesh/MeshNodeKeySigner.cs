/*
 * Implements IMeshSigner by passing each byte span to the held MeshNodeCredentials for signing,
 * and reports those credentials' fingerprint as its own.
 */
using RenvaTor.Runtime.Core.Mesh;

namespace RenvaTor.Runtime.Core.Mesh;

internal sealed class MeshNodeKeySigner : IMeshSigner
{
    private MeshNodeCredentials credentials;

    public string Fingerprint => credentials.Fingerprint;

    public MeshNodeKeySigner(MeshNodeCredentials credentials)
    {
        this.credentials = credentials;
    }

    public byte[] Sign(ReadOnlySpan<byte> data)
    {
        return credentials.SignClaim(data);
    }
}
