/*
 * Converts a locomotive's speed-profile library to and from JSON under a 524288-byte UTF-8 limit.
 * Read bounds the payload, parses it once with depth 32 to reject duplicate member names, then
 * deserializes with options that refuse unknown or missing required members. Deserialize always
 * runs the library's own Validate, while DeserializePackaged accepts a revision-0 library only in
 * an empty form checked here.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

internal static class NativeLocomotiveSpeedJson
{
    private const int MaximumSerializedLength = 524288;

    /// <summary>
    /// No byte order mark, and invalid UTF-16 such as an unpaired surrogate makes byte counting
    /// throw instead of being replaced.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private static readonly JsonSerializerOptions Json = Create();

    internal static string Serialize(NativeLocomotiveSpeedLibrary library)
    {
        ArgumentNullException.ThrowIfNull(library);
        var text = JsonSerializer.Serialize(library, Json);
        var bytes = Utf8.GetByteCount(text);
        if (bytes is < 1 or > MaximumSerializedLength)
        {
            throw new InvalidDataException("native_speed_profile_capacity");
        }
        return text;
    }

    internal static NativeLocomotiveSpeedLibrary Deserialize(
        string payload,
        Guid organizationId,
        Guid locomotiveId)
    {
        var library = Read(payload);
        library.Validate(organizationId, locomotiveId);
        return library;
    }

    internal static NativeLocomotiveSpeedLibrary DeserializePackaged(
        string payload,
        Guid organizationId,
        Guid locomotiveId)
    {
        var library = Read(payload);
        // A nonzero revision gets full validation; revision 0 must be an empty library for the
        // given organization and locomotive: schema 1, no selected variant, a variants array
        // present but empty, and no braking observations.
        if (library.LibraryRevision != 0)
        {
            library.Validate(organizationId, locomotiveId);
            return library;
        }
        if (library.SchemaVersion != 1 ||
            library.OrganizationId != organizationId ||
            library.LocomotiveId != locomotiveId ||
            organizationId == Guid.Empty ||
            locomotiveId == Guid.Empty ||
            library.SelectedVariantId is not null ||
            library.Variants.IsDefault ||
            !library.Variants.IsEmpty ||
            !library.BrakingObservations.IsDefaultOrEmpty)
        {
            throw new InvalidDataException("native_speed_profile_payload_invalid");
        }
        library.Settings?.Validate();
        return library;
    }

    private static NativeLocomotiveSpeedLibrary Read(string payload)
    {
        if (string.IsNullOrEmpty(payload) ||
            Utf8.GetByteCount(payload) > MaximumSerializedLength)
        {
            throw new InvalidDataException("native_speed_profile_payload_invalid");
        }
        try
        {
            // Depth 32 caps nesting before the serializer sees the text; JSON errors and
            // unsupported types both surface as payload_invalid.
            using var document = JsonDocument.Parse(payload, new JsonDocumentOptions { MaxDepth = 32 });
            Unique(document.RootElement);
            return JsonSerializer.Deserialize<NativeLocomotiveSpeedLibrary>(payload, Json) ??
                   throw new InvalidDataException("native_speed_profile_payload_invalid");
        }
        catch (JsonException)
        {
            throw new InvalidDataException("native_speed_profile_payload_invalid");
        }
        catch (NotSupportedException)
        {
            throw new InvalidDataException("native_speed_profile_payload_invalid");
        }
    }

    private static JsonSerializerOptions Create()
    {
        // Starts from the shared account protocol options, then rejects unmapped members and
        // missing required constructor parameters.
        return new JsonSerializerOptions(AccountProtocol.Json)
        {
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            RespectRequiredConstructorParameters = true
        };
    }

    /// <summary>
    /// Walks the whole tree; names differing only in case count as duplicates, so {"a":1,"A":2} is
    /// rejected as well as a repeated name.
    /// </summary>
    private static void Unique(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in value.EnumerateObject())
            {
                if (!names.Add(property.Name))
                {
                    throw new InvalidDataException("native_speed_profile_payload_invalid");
                }
                Unique(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in value.EnumerateArray())
            {
                Unique(item);
            }
        }
    }
}
