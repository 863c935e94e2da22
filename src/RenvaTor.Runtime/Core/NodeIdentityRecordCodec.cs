/*
 * Converts a node id to and from a compact JSON object that holds version 1 and the id, and
 * rejects any other shape with the same InvalidDataException.
 */
namespace RenvaTor.Runtime.Core;

using System;
using System.IO;
using System.Text.Json;

internal static class NodeIdentityRecordCodec
{
    internal static byte[] Encode(Guid nodeId)
    {
        // An empty id is refused here, just as Decode rejects one.
        if (nodeId == Guid.Empty) throw Invalid();
        using MemoryStream stream = new();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("version", 1);
            writer.WriteString("node_id", nodeId);
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }
    internal static Guid Decode(ReadOnlyMemory<byte> bytes)
    {
        if (bytes.Length is <= 0 or > BackendNodeIdentityStore.MaximumRecordBytes) throw Invalid();
        // Malformed JSON is reported as the same InvalidDataException as a bad shape.
        try
        {
            using JsonDocument document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 4 });
            if (document.RootElement.ValueKind != JsonValueKind.Object) throw Invalid();
            bool hasVersion = false, hasNode = false;
            Guid nodeId = Guid.Empty;
            foreach (JsonProperty property in document.RootElement.EnumerateObject())
            {
                switch (property.Name)
                {
                    case "version":
                        // Each property is accepted only once; a repeated version, a version other
                        // than the integer 1, or a repeated, non-string or empty node_id throws.
                        if (!hasVersion && property.Value.ValueKind == JsonValueKind.Number && property.Value.TryGetInt32(out int version) && version == 1) { hasVersion = true; break; }
                        throw Invalid();
                    case "node_id":
                        if (!hasNode && property.Value.ValueKind == JsonValueKind.String && property.Value.TryGetGuid(out nodeId) && nodeId != Guid.Empty) { hasNode = true; break; }
                        throw Invalid();
                    default:
                        // Unknown names throw, so a record with any extra property is rejected.
                        throw Invalid();
                }
            }
            // Both properties are required, so a record holding only the version throws.
            if (!hasVersion || !hasNode) throw Invalid();
            return nodeId;
        }
        catch (JsonException) { throw Invalid(); }
    }
    private static InvalidDataException Invalid() => new("node_identity_record_invalid");
}
