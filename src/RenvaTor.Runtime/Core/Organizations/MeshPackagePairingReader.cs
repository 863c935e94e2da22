/*
 * Turns a layout design's "mesh/pairing.json" artifact into a MeshPackagePairing tied to the
 * design's organization and layout ids. It returns null rather than throwing when the artifact is
 * missing, oversized or malformed.
 */
using System.Text.Json;
using RenvaTor.Runtime.Contracts.Mesh;
using RenvaTor.Runtime.Core.Mesh;

namespace RenvaTor.Runtime.Core.Organizations;

internal static class MeshPackagePairingReader
{
    internal const int MaximumBytes = 4_096;

    /// <summary>
    /// Web defaults give camelCase, case-insensitive property matching, and nesting deeper than 4
    /// surfaces as a JsonException.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { MaxDepth = 4 };

    internal static MeshPackagePairing? Read(OrganizationLayoutDesign design)
    {
        ArgumentNullException.ThrowIfNull(design);
        return design.Artifacts.TryGetValue("mesh/pairing.json", out var bytes)
            ? Parse(design.OrganizationId, design.LayoutId, bytes.AsSpan())
            : null;
    }

    internal static MeshPackagePairing? Parse(
        Guid organizationId,
        Guid layoutId,
        ReadOnlySpan<byte> bytes)
    {
        // Empty ids are refused along with empty or over-4096-byte payloads.
        if (bytes.Length is 0 or > MaximumBytes ||
            organizationId == Guid.Empty || layoutId == Guid.Empty)
        {
            return null;
        }

        try
        {
            var document = JsonSerializer.Deserialize<MeshPackagePairingDocument>(bytes, Json);
            // A JSON null literal or a null from SecretBytesOrNull yields no pairing.
            var secret = document?.SecretBytesOrNull();
            return secret is null
                ? null
                : new MeshPackagePairing(organizationId, layoutId, secret);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
