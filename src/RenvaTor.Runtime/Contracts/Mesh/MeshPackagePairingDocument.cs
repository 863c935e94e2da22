using System;
using System.Linq;

namespace RenvaTor.Runtime.Contracts.Mesh;

/// <summary>
/// The fixed-schema pairing document an enduser adoption package can carry in
/// <c>backshop/mesh-pairing.json</c> (added 2026-05-08; design §13.2/§13.5).
/// <para>
/// Generated only under a deliberate administrator act; the adoption package is
/// local-unencrypted, so holding this document IS trusting this fleet — the operator
/// warning that accompanies emission says exactly that. The deserialiser IGNORES unknown
/// members, so a document minted by a later Codename Backshop with a wider schema still
/// parses on an older one (which then simply has no secret — an early snapshot means one
/// distributed package cannot carry a pairing secret, never that a future shape wins).
/// </para>
/// </summary>
public sealed record MeshPackagePairingDocument(int SchemaVersion, string PairingSecret)
{
    /// <summary>The schema the current release emits and accepts.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>The shared secret's exact length: 32 OS-random bytes.</summary>
    public const int SecretBytes = 32;

    /// <summary>
    /// The FUTURE STEP's seam. Returns the decoded shared secret when the document is in
    /// the exact shape Create Mesh Package wrote, otherwise <c>null</c>. Deliberately
    /// defined now: when unattended convergence ships, a joiner reads the pairing secret
    /// back out of its ADOPTED store — never a second parser to introduce and then move
    /// the spec's codec checks into.
    /// </summary>
    public byte[]? SecretBytesOrNull()
    {
        // A wrong schema version or any length but 43 is refused before decoding; a padded
        // 44-character form never reaches the codec.
        if (SchemaVersion != CurrentSchemaVersion || PairingSecret is not { Length: 43 } encoded)
        {
            return null;
        }

        // Base64url-UNPADDED: 32 bytes encode to exactly 43 characters, so a correct
        // document carries no `=` at all and the codec check is exact rather than lenient.
        if (!encoded.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_'))
        {
            return null;
        }

        // FromBase64String throws on malformed input; that is mapped to null so callers see one
        // failure shape.
        try
        {
            // Base64url maps '-' and '_' back to '+' and '/', and one '=' restores the padding
            // that 43 characters lack, since Convert.FromBase64String needs a length that is a
            // multiple of four.
            var padded = encoded.Replace('-', '+').Replace('_', '/') + "=";
            var decoded = Convert.FromBase64String(padded);
            // 43 characters can carry up to 32 bytes with spare low bits, so the decoded length is
            // checked again rather than assumed.
            return decoded.Length == SecretBytes ? decoded : null;
        }
        catch (FormatException)
        {
            return null; // Structurally wrong (length/alphabet/pad) — never a half-parsed value.
        }
    }
}
