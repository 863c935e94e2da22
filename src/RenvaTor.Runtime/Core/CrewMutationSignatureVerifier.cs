/*
 * Checks a crew mutation signature. The SHA-256 of the input's canonical bytes must equal the
 * expected chain digest, and the Ed25519 signature over that hash must verify with the given
 * 32-byte raw key. Malformed arguments return false, except a null input, which throws.
 */
using System.Security.Cryptography;
using NSec.Cryptography;

namespace RenvaTor.Runtime.Core;

public static class CrewMutationSignatureVerifier
{
    public static bool Verify(ReadOnlySpan<byte> publicKey,CrewMutationSigningInput input,string expectedChainDigest,string signatureBase64)
    {
        ArgumentNullException.ThrowIfNull(input);
        if(publicKey.Length!=32||!NorraTia.Application.Services.RenvaTor.Rspkg.RspkgCrewAuthorityIntegrity.IsLowerHexDigest(expectedChainDigest)||signatureBase64==null||signatureBase64.Length!=88|| input.ExactPayloadJson==null||input.ExactPayloadJson.Length>524_288||System.Text.Encoding.UTF8.GetByteCount(input.ExactPayloadJson)>524_288)return false;
        try
        {
            // A 64-byte signature encodes to exactly 88 characters, and the round-trip rejects
            // non-canonical base64.
            var signature=Convert.FromBase64String(signatureBase64); if(signature.Length!=64||Convert.ToBase64String(signature)!=signatureBase64)return false;
            var bytes=SHA256.HashData(input.CanonicalBytes());
            if(!CryptographicOperations.FixedTimeEquals(bytes,Convert.FromHexString(expectedChainDigest)))return false;
            // The signature covers the 32-byte digest, not the canonical bytes themselves.
            var algorithm=SignatureAlgorithm.Ed25519; return PublicKey.TryImport(algorithm,publicKey,KeyBlobFormat.RawPublicKey,out var key)&&key!=null&&algorithm.Verify(key,bytes,signature);
        } catch(Exception ex) when(ex is FormatException or ArgumentException){return false;}
    }
}
