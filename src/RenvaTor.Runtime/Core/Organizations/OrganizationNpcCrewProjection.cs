/*
 * Turns an NPC crew history state into a size-capped JSON byte artifact with a provenance record,
 * and later reads that artifact back from a layout design after checking it against the
 * provenance. Materialize writes the state through OrganizationNpcCrewJsonBuffer, hashes the bytes
 * with SHA-256, and copies the signed claims into a JSON element. Read requires the same artifact
 * path, a lowercase hex hash, the exact claim field set and a matching session richness before it
 * hands the parsed JSON to NpcCrewCatalog.Read. If the buffer reaches its 16 MiB cap, Materialize
 * records a reason instead of a hash, and Read then rejects with that reason.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record OrganizationNpcCrewCapture(OrganizationNpcCrewScope Scope, OrganizationImportedCrewProvenance Provenance, NpcCrewCatalog? Catalog, string? Reason);

/// <summary>
/// Growable byte sink for Utf8JsonWriter that starts at 4 KiB, doubles as needed and never exceeds
/// 16 MiB.
/// </summary>
internal sealed class OrganizationNpcCrewJsonBuffer : IBufferWriter<byte> {
    const int InitialCapacity = 4 * 1024;
    const int MaximumCapacity = 16 * 1024 * 1024;
    internal const string LimitReason = "npc_crew_projection_size_unavailable";
    byte[] buffer = new byte[InitialCapacity];
    int written;

    public void Advance(int count) {
        // Rejects advancing past the space handed out, so written never exceeds the buffer length.
        if (count < 0 || count > buffer.Length - written) throw new InvalidOperationException("npc_crew_buffer_invalid");
        written += count;
    }
    public Memory<byte> GetMemory(int sizeHint = 0) {
        Ensure(sizeHint);
        return buffer.AsMemory(written);
    }
    public Span<byte> GetSpan(int sizeHint = 0) {
        Ensure(sizeHint);
        return buffer.AsSpan(written);
    }
    /// <summary>
    /// Copies only the written prefix, so the unused tail of the buffer is left out.
    /// </summary>
    internal ImmutableArray<byte> Capture() => ImmutableArray.Create(buffer, 0, written);
    void Ensure(int sizeHint) {
        if (sizeHint < 0) throw new ArgumentOutOfRangeException(nameof(sizeHint));
        // A zero hint still reserves one byte, so the returned span is never empty.
        sizeHint = Math.Max(1, sizeHint);
        // The cap is checked by subtraction so that written plus sizeHint cannot overflow int;
        // Materialize catches this exception by its message.
        if (sizeHint > MaximumCapacity - written) throw new InvalidDataException(LimitReason);
        int required = written + sizeHint;
        // For example, with written 4096 and hint 100, required is 4196, so the buffer grows to
        // max(4196, 8192) = 8192.
        if (required > buffer.Length) Array.Resize(ref buffer, Math.Min(MaximumCapacity, Math.Max(required, buffer.Length * 2)));
    }
}

internal static class OrganizationNpcCrewProjection {
    internal const string ArtifactPath = "import/crew-state.json";
    static readonly UTF8Encoding Utf8 = new(false, true);
    static readonly string[] ClaimsFields = ["ExportingUserId", "PlantSessionId", "SessionRichness", "CrewAuthorityBaseDigest", "CrewMutationGenesisDigest"];
    static readonly string[] BoundClaimsFields = [.. ClaimsFields, "BoundInstallId", "BoundInstallPublicKey"];

    /// <summary>
    /// No history must mean no claims and yields an unobserved provenance with empty bytes;
    /// otherwise the claims' richness, the state's organization and layout ids, a non-empty signing
    /// install and a positive timestamp are all checked.
    /// </summary>
    internal static (OrganizationImportedCrewProvenance Provenance, ImmutableArray<byte> Bytes) Materialize(Guid organizationId, Guid layoutId, CrewHistoryInspection? history, SignedCrewAuthorityClaims? claims, DateTimeOffset observedAtUtc) {
        if (history is null) {
            if (claims is not null) throw NpcCrewJson.Invalid("npc_crew_presence_invalid");
            return (new(1, false, null, null, null, null, null, null), []);
        }
        if (claims is null || !string.Equals(history.SessionRichness, claims.SessionRichness, StringComparison.OrdinalIgnoreCase)) throw NpcCrewJson.Invalid("npc_crew_presence_invalid");
        JsonElement state = history.State;
        if (NpcCrewJson.Id(state, "organization_id") != organizationId || NpcCrewJson.Id(state, "layout_id") != layoutId || history.SigningInstallId == Guid.Empty || observedAtUtc.UtcTicks <= 0) throw NpcCrewJson.Invalid("npc_crew_snapshot_identity_invalid");
        ImmutableArray<byte> bytes = []; string? unavailable = null;
        try {
            OrganizationNpcCrewJsonBuffer crewBuffer = new();
            using (Utf8JsonWriter jsonWriter = new(crewBuffer, new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, MaxDepth = 64 })) { state.WriteTo(jsonWriter); jsonWriter.Flush(); }
            bytes = crewBuffer.Capture();
        } catch (InvalidDataException exception) when (exception.Message == OrganizationNpcCrewJsonBuffer.LimitReason) { unavailable = exception.Message; }
        // Keys match ClaimsFields, so Read's exact field check accepts them; the two bound keys
        // are added only when BoundInstallId is set.
        var claimsValues = new Dictionary<string, object?> { ["ExportingUserId"] = claims.ExportingUserId, ["PlantSessionId"] = claims.PlantSessionId, ["SessionRichness"] = claims.SessionRichness, ["CrewAuthorityBaseDigest"] = claims.CrewAuthorityBaseDigest, ["CrewMutationGenesisDigest"] = claims.CrewMutationGenesisDigest };
        if (claims.BoundInstallId is { } boundInstallId) { claimsValues.Add("BoundInstallId", boundInstallId); claimsValues.Add("BoundInstallPublicKey", claims.BoundInstallPublicKey); }
        // When the state was too large, the hash is null and the bytes stay empty.
        return (new(1, true, unavailable is null ? Hash(bytes) : null, history.SigningInstallId, history.LocallyAnchored, history.SessionRichness, history.CompletedSessionId, JsonSerializer.SerializeToElement(claimsValues)) { UnavailableReason = unavailable }, bytes);
    }

    /// <summary>
    /// An unobserved proof must carry no other fields, no artifact and no formal evidence, and
    /// yields null.
    /// </summary>
    internal static NpcCrewCatalog? Read(OrganizationLayoutDesign design, OrganizationImportedCrewProvenance proof, bool hasCrewEvidence, bool hasFormalCrewEvidence, DateTimeOffset inspectedAtUtc) {
        if (proof.SchemaVersion != 1 || proof.Observed != hasCrewEvidence) throw Invalid();
        var artifacts = design.Artifacts.Where(row => row.Key.Equals(ArtifactPath, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (!proof.Observed) {
            if (proof.StateSha256 is not null || proof.SigningInstallId is not null || proof.LocallyAnchored is not null || proof.SessionRichness is not null || proof.CompletedSessionId is not null || proof.Claims is not null || proof.UnavailableReason is not null || artifacts.Length != 0 || hasFormalCrewEvidence) throw Invalid();
            return null;
        }

        if (proof.SigningInstallId is null || proof.SigningInstallId == Guid.Empty || proof.LocallyAnchored is null || proof.CompletedSessionId == Guid.Empty || proof.Claims is not { } claimElement) throw Invalid();
        // The expected field set depends on whether BoundInstallId is present, which mirrors how
        // Materialize builds the claims.
        NpcCrewJson.Exact(claimElement, claimElement.TryGetProperty("BoundInstallId", out _) ? BoundClaimsFields : ClaimsFields);
        SignedCrewAuthorityClaims claims = SignedCrewAuthorityClaims.Parse(claimElement) ?? throw Invalid();
        if (!string.Equals(proof.SessionRichness, claims.SessionRichness, StringComparison.OrdinalIgnoreCase) || hasFormalCrewEvidence != claims.IsFormalCrewEvidence || (claims.BoundInstallId is { } bound && bound != proof.SigningInstallId)) throw Invalid();
        // A size-limited capture is consistent only with no hash and no artifact; it still throws,
        // but with the limit reason.
        if (proof.UnavailableReason is not null) {
            if (proof.UnavailableReason != OrganizationNpcCrewJsonBuffer.LimitReason || proof.StateSha256 is not null || artifacts.Length != 0) throw Invalid();
            throw NpcCrewJson.Invalid(proof.UnavailableReason);
        }
        string? expectedHash = proof.StateSha256;
        // The lookup was case-insensitive, so the count of one together with the exact-case key
        // comparison rejects both duplicates and a differently cased path.
        if (expectedHash is not { Length: 64 } || expectedHash.Any(c => c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))) || artifacts.Length != 1 || artifacts[0].Key != ArtifactPath || artifacts[0].Value.IsDefaultOrEmpty || artifacts[0].Value.Length > 16 * 1024 * 1024 || Hash(artifacts[0].Value) != expectedHash) throw Invalid();
        string text;
        // The decoder throws on invalid UTF-8 and writes no BOM; that failure is reported under
        // the generic source error.
        try { text = Utf8.GetString(artifacts[0].Value.AsSpan()); } catch (DecoderFallbackException exception) { throw new InvalidDataException("organization_npc_crew_source_invalid", exception); }
        JsonElement root = NpcCrewJson.Parse(text, 16 * 1024 * 1024, "npc_crew_document_size_invalid");
        return NpcCrewCatalog.Read(root, new(design.OrganizationId, design.LayoutId, claims.PlantSessionId, proof.SigningInstallId.Value, claims.BoundInstallId, claims.SessionRichness), inspectedAtUtc);
    }
    /// <summary>
    /// Lowercase hex, which matches the character check in Read.
    /// </summary>
    static string Hash(ImmutableArray<byte> bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes.AsSpan()));
    /// <summary>
    /// Every consistency failure in Read shares this one message.
    /// </summary>
    static InvalidDataException Invalid() => new("organization_npc_crew_source_invalid");
}

internal sealed record OrganizationNpcCrewRefreshSource(OrganizationNpcCrewScope Scope, string? ProvenanceJson);

internal sealed record OrganizationLocomotiveSpeedSource(System.Guid LocomotiveId, string Name, double? ScaleRatio, NativeLocomotiveSpeedBinding? Binding, string UnavailableReason);
