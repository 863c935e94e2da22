using System.Security.Cryptography;

namespace RenvaTor.Runtime.Core.Organizations;

// Moved here from OrganizationPackageModels.cs, so the stores that carry it do not need the package reader.
internal sealed record OrganizationReturnUsageBatch(byte[] Payload, DateTimeOffset RecordedThrough)
{
    public byte[] Payload { get; init; } = Payload;
    internal Guid RowId
    {
        get
        {
            var hash = SHA256.HashData(Payload);
            // The row id is the first 16 of the 32 SHA-256 bytes of the payload, so identical
            // payloads always map to the same id. This lets INSERT OR IGNORE turn a resent batch
            // into a no-op.
            return new Guid(hash.AsSpan(0, 16));
        }
    }
}
