/*
 * Reads crew authority claims from a signed package's JSON root and validates them. Parse returns
 * null when none of the claim properties is present. It throws InvalidDataException when the
 * claims are partial or malformed, attaching a reasonCode entry to Data for the malformed and
 * session-richness cases. Otherwise it builds an instance through the private constructor, with
 * GUIDs, install key, digests and session richness already checked.
 */
using System.IO;
using System.Text.Json;
using NorraTia.Application.Services.RenvaTor.Rspkg;

namespace RenvaTor.Runtime.Core;

public sealed record SignedCrewAuthorityClaims
{
    private SignedCrewAuthorityClaims(Guid? installId, string? installPublicKey, Guid exporter, Guid plantSession, string baseDigest, string genesisDigest, string sessionRichness)
    {
        SessionRichness = sessionRichness;
        BoundInstallId = installId;
        BoundInstallPublicKey = installPublicKey;
        ExportingUserId = exporter;
        PlantSessionId = plantSession;
        CrewAuthorityBaseDigest = baseDigest;
        CrewMutationGenesisDigest = genesisDigest;
    }

    public string SessionRichness { get; }
    /// <summary>
    /// Case-insensitive, so "operatingsession" counts as well. The other accepted value, "Arcade",
    /// gives false.
    /// </summary>
    public bool IsFormalCrewEvidence => string.Equals(SessionRichness, "OperatingSession", StringComparison.OrdinalIgnoreCase);
    public Guid? BoundInstallId { get; }
    public string? BoundInstallPublicKey { get; }
    /// <summary>
    /// With no install bound in the claims, the claims can only be anchored locally.
    /// </summary>
    public bool RequiresLocalAnchor => !BoundInstallId.HasValue;
    public Guid ExportingUserId { get; }
    public Guid PlantSessionId { get; }
    public string CrewAuthorityBaseDigest { get; }
    public string CrewMutationGenesisDigest { get; }

    internal static SignedCrewAuthorityClaims? Parse(JsonElement root)
    {
        string[] required = ["ExportingUserId", "PlantSessionId", "SessionRichness", "CrewAuthorityBaseDigest", "CrewMutationGenesisDigest"];
        // Counts which of the five required names are present. For example, three of five present
        // means requiredCount is 3, which fails the check below.
        int requiredCount = required.Count(name => root.TryGetProperty(name, out _));
        bool hasInstallId = root.TryGetProperty("BoundInstallId", out _), hasInstallKey = root.TryGetProperty("BoundInstallPublicKey", out _);
        // A root with no claim properties at all is treated as carrying no crew authority claims,
        // not as an error.
        if (requiredCount == 0 && !hasInstallId && !hasInstallKey) { return null; }
        // Install id and public key must appear together or not at all. Every required property
        // must be present once any claim exists.
        if (requiredCount != required.Length || hasInstallId != hasInstallKey) { throw new InvalidDataException("Signed Crew Call install binding is incomplete."); }
        try
        {
            Guid exporter = GuidClaim(root, "ExportingUserId"), session = GuidClaim(root, "PlantSessionId");
            Guid? installId = hasInstallId ? GuidClaim(root, "BoundInstallId") : null;
            string? installKey = null;
            if (hasInstallKey)
            {
                installKey = root.GetProperty("BoundInstallPublicKey").GetString();
                // A null key becomes "", which decodes to zero bytes and fails the 32-byte length
                // check.
                byte[] key = Convert.FromBase64String(installKey ?? "");
                // The re-encode comparison rejects any text that decodes to 32 bytes but is not
                // the exact canonical Base64 form of those bytes.
                if (key.Length != 32 || Convert.ToBase64String(key) != installKey) { throw new FormatException(); }
            }
            string? baseDigest = root.GetProperty("CrewAuthorityBaseDigest").GetString(), genesisDigest = root.GetProperty("CrewMutationGenesisDigest").GetString();
            if (!RspkgCrewAuthorityIntegrity.IsLowerHexDigest(baseDigest) || !RspkgCrewAuthorityIntegrity.IsLowerHexDigest(genesisDigest)) { throw new FormatException(); }
            JsonElement richnessValue = root.GetProperty("SessionRichness");
            // A non-string value such as a number or null is treated the same as an absent
            // richness.
            string? richness = richnessValue.ValueKind == JsonValueKind.String ? richnessValue.GetString() : null;
            if (!string.Equals(richness, "OperatingSession", StringComparison.OrdinalIgnoreCase) && !string.Equals(richness, "Arcade", StringComparison.OrdinalIgnoreCase))
            {
                // The reason code separates a missing or blank richness from a present but
                // unrecognised one.
                string reason = string.IsNullOrWhiteSpace(richness) ? "crew_call_session_richness_absent" : "package_session_richness_unsupported";
                throw new InvalidDataException(string.IsNullOrWhiteSpace(richness) ? "Crew Call session richness is absent." : "Signed package session richness is unsupported.") { Data = { ["reasonCode"] = reason } };
            }
            return new SignedCrewAuthorityClaims(installId, installKey, exporter, session, baseDigest!, genesisDigest!, richness!);
        }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException)
        {
            // GetString on a non-string value throws InvalidOperationException, and Base64 or Guid
            // failures throw FormatException. Both become this malformed error.
            // InvalidDataException from the richness check is not caught here and keeps its own
            // reasonCode.
            throw new InvalidDataException("Signed Crew Call install binding is malformed.", ex) { Data = { ["reasonCode"] = "crew_call_install_binding_malformed" } };
        }
    }

    private static Guid GuidClaim(JsonElement root, string name)
    {
        string? raw = root.GetProperty(name).GetString();
        // Only the 36-character hyphenated "D" form is accepted. For example, a 32-digit "N" form
        // or braces fail, and so does the all-zero Guid. A null string fails the length test.
        if (raw?.Length != 36 || !Guid.TryParseExact(raw, "D", out Guid value) || value == Guid.Empty) { throw new FormatException(); }
        return value;
    }
}
