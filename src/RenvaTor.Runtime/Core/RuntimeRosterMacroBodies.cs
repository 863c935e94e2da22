/*
 * Turns optional roster/function-macros.json bytes into an immutable macro-body set. No bytes
 * gives Absent; otherwise Read parses the envelope, checks schemaVersion, then validates each
 * bodies row's id and required rule schema and re-serialises the row as module JSON. Shape damage
 * throws InvalidDataException with the Invalid code, a well-formed other version throws with
 * SchemaUnsupported, and the result carries a SHA-256 of the exact input bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The immutable whole-roster macro-function body artifact and its SHA-256 digest.
/// </summary>
internal sealed record RuntimeRosterMacroBodies(
    bool IsPresent,
    string Sha256,
    System.Collections.Immutable.ImmutableArray<RuntimeRosterMacroBody> Bodies)
{
    /// <summary>
    /// Empty digest and no bodies; Read returns this only when no bytes were supplied, never for an
    /// empty or damaged file.
    /// </summary>
    internal static RuntimeRosterMacroBodies Absent { get; } = new(
        false, "", System.Collections.Immutable.ImmutableArray<RuntimeRosterMacroBody>.Empty);
}

/// <summary>One installed macro body.</summary>
internal sealed record RuntimeRosterMacroBody(
    System.Guid Id,
    string Name,
    int RequiredRuleSchema,
    string ModuleJson);

/// <summary>
/// Parses body ids and raw module rows from roster/function-macros.json.
/// Envelope or row shape damage is invalid, while a schemaVersion other than the
/// supported one is an unsupported-schema refusal.
/// </summary>
internal static class RuntimeRosterMacroBodyReader
{
    internal const string ArtifactPath = "roster/function-macros.json";
    internal const int SchemaVersion = 1;
    internal const int MaximumBodies = 4096;
    internal const string Invalid = "roster_macro_bodies_invalid";
    internal const string SchemaUnsupported = "roster_macro_bodies_schema_unsupported";
    private const int MaximumRuleSchema = 1000;

    /// <summary>
    /// Null means the artifact is missing and is not an error; present bytes must form a complete,
    /// valid document or the method throws.
    /// </summary>
    internal static RuntimeRosterMacroBodies Read(System.ReadOnlyMemory<byte>? bytes)
    {
        if (bytes is not { } present)
        {
            return RuntimeRosterMacroBodies.Absent;
        }

        JsonElement root;
        try
        {
            // The parse is capped at 16 MiB (16,777,216 bytes); parser failures are rethrown under
            // the Invalid code with the cause kept as the inner exception.
            root = RuntimeDefinitionJson.Parse(present, 16 * 1024 * 1024);
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException)
        {
            throw new System.IO.InvalidDataException(Invalid, exception);
        }
        // Requiring exactly two properties rejects any extra top-level key besides schemaVersion
        // and bodies.
        if (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Count() != 2)
        {
            throw new System.IO.InvalidDataException(Invalid);
        }

        var schemaElement = RuntimeDefinitionJson.Field(root, "schemaVersion");
        if (schemaElement.ValueKind != JsonValueKind.Number ||
            !schemaElement.TryGetInt32(out var schemaVersion))
        {
            throw new System.IO.InvalidDataException(Invalid);
        }
        // Checked after the integer test, so a non-integer version stays Invalid while, say, 2 is
        // reported as SchemaUnsupported.
        if (schemaVersion != SchemaVersion)
        {
            throw new System.IO.InvalidDataException(SchemaUnsupported);
        }

        var bodiesElement = RuntimeDefinitionJson.Field(root, "bodies");
        if (bodiesElement.ValueKind != JsonValueKind.Array ||
            bodiesElement.GetArrayLength() > MaximumBodies)
        {
            throw new System.IO.InvalidDataException(Invalid);
        }

        var seenBodies = new System.Collections.Generic.HashSet<System.Guid>();
        // Capacity equals the row count and every row is either added or throws, so
        // MoveToImmutable below finds the builder exactly full.
        var builder = System.Collections.Immutable.ImmutableArray.CreateBuilder<RuntimeRosterMacroBody>(
            bodiesElement.GetArrayLength());
        foreach (var element in bodiesElement.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                throw new System.IO.InvalidDataException(Invalid);
            }
            var idElement = RuntimeDefinitionJson.Field(element, "id");
            // The id must parse as a non-empty GUID and be new to seenBodies, so a repeated id
            // anywhere in the array rejects the whole file.
            if (idElement.ValueKind != JsonValueKind.String ||
                !System.Guid.TryParse(idElement.GetString(), out var id) ||
                id == System.Guid.Empty || !seenBodies.Add(id))
            {
                throw new System.IO.InvalidDataException(Invalid);
            }
            var ruleElement = RuntimeDefinitionJson.Field(element, "requiredRuleSchema");
            if (ruleElement.ValueKind != JsonValueKind.Number ||
                !ruleElement.TryGetInt32(out var ruleSchema) ||
                ruleSchema is < 1 or > MaximumRuleSchema)
            {
                throw new System.IO.InvalidDataException(Invalid);
            }
            // Name is optional: a missing or non-string name becomes an empty string rather than
            // an error.
            var nameElement = RuntimeDefinitionJson.Field(element, "name");
            builder.Add(new RuntimeRosterMacroBody(
                id,
                nameElement.ValueKind == JsonValueKind.String ? nameElement.GetString()! : "",
                ruleSchema,
                ModuleJson(element)));
        }

        // The digest covers the raw input bytes, formatting included, as 64 lowercase hex
        // characters, not the re-serialised rows.
        return new RuntimeRosterMacroBodies(
            true,
            Convert.ToHexStringLower(SHA256.HashData(bytes.Value.Span)),
            builder.MoveToImmutable());
    }

    /// <summary>
    /// Copies each row property in source order except requiredRuleSchema, matched
    /// case-insensitively; for example {"id":"…","name":"A","requiredRuleSchema":2,"steps":[]}
    /// becomes {"id":"…","name":"A","steps":[]}.
    /// </summary>
    private static string ModuleJson(JsonElement row)
    {
        using var stream = new MemoryStream();
        // The writer is disposed in its own block so its buffered output is flushed to the stream
        // before ToArray reads it.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            foreach (var property in row.EnumerateObject())
            {
                if (!property.Name.Equals("requiredRuleSchema", StringComparison.OrdinalIgnoreCase))
                {
                    property.WriteTo(writer);
                }
            }
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }
}
