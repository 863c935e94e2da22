/*
 * Turns an optional JSON byte payload into an immutable catalog of per-vehicle decoder settings,
 * keyed by rolling-stock id and also kept in file order. Read checks the payload size, copies the
 * bytes, and hashes the copy with SHA-256. It splits the copy into row objects with Rows and
 * builds one RuntimeDecoderConfiguration per row through ReadDecoder and the small field helpers.
 * Every malformed value raises an InvalidDataException whose message is a short reason code. The
 * two record types at the end carry the result, and TryGetFunction looks up a function label by
 * number.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Reads the published decoder configuration artifact.
/// </summary>
internal static class RuntimeDecoderCatalogReader
{
    /// <summary>
    /// Relative location of the artifact; nothing in this reader uses it.
    /// </summary>
    internal const string ArtifactPath = "roster/decoders.json";
    internal const int MaximumRows = 65_536;
    /// <summary>
    /// Function numbers are accepted in the inclusive range 0 to this value.
    /// </summary>
    internal const int MaximumFunctionNumber = 68;
    /// <summary>
    /// Caps the length of both the functionLabels and functionMacros arrays.
    /// </summary>
    internal const int MaximumFunctionLabels = 69;
    /// <summary>
    /// Used only when a row has no speedSteps field at all.
    /// </summary>
    internal const int DefaultSpeedSteps = 128;
    internal const int MaximumMacroText = 256;
    internal const int MaximumHeldReasonText = 1_024;

    /// <summary>
    /// A null payload means the artifact does not exist and yields the Absent catalog rather than
    /// an error; an empty payload is treated as invalid.
    /// </summary>
    internal static RuntimeDecoderCatalog Read(ReadOnlyMemory<byte>? bytes)
    {
        if (bytes is null)
        {
            return RuntimeDecoderCatalog.Absent;
        }

        // The same 16 MiB ceiling is passed to the parser in Rows, so the two limits agree.
        if (bytes.Value.Length is <= 0 or > 16 * 1_024 * 1_024)
        {
            throw Invalid("decoder_source_size_invalid");
        }

        // ToArray detaches the catalog from the caller's buffer, so the hashed, parsed and stored
        // bytes are all the same snapshot.
        var copy = bytes.Value.ToArray();
        // Wraps the copy without a second allocation; nothing else writes to the copy afterwards.
        var immutable = ImmutableCollectionsMarshal.AsImmutableArray(copy);
        // Lowercase hex of the SHA-256 hash of the exact bytes that were parsed.
        var digest = Convert.ToHexStringLower(SHA256.HashData(copy));
        var rows = Rows(copy);
        // Capacity equals the row count, and every row is either added or causes a throw, so
        // MoveToImmutable below finds the builder exactly full.
        var ordered = ImmutableArray.CreateBuilder<RuntimeDecoderConfiguration>(rows.Length);
        var ownership = ImmutableDictionary.CreateBuilder<Guid, RuntimeDecoderConfiguration>();
        foreach (var row in rows)
        {
            var decoder = ReadDecoder(row);
            // Two rows with the same rollingStockId make the whole artifact invalid; no row
            // overrides another.
            if (!ownership.TryAdd(decoder.RollingStockId, decoder))
            {
                throw Invalid("decoder_identity_ambiguous");
            }

            ordered.Add(decoder);
        }

        return new RuntimeDecoderCatalog(
            IsPresent: true,
            ownership.ToImmutable(),
            ordered.MoveToImmutable(),
            immutable,
            digest,
            null);
    }

    /// <summary>
    /// The rollingStockId is read first, so a bad id is reported before any other field error in
    /// that row.
    /// </summary>
    private static RuntimeDecoderConfiguration ReadDecoder(JsonElement row)
    {
        var rollingStock = Id(row, "rollingStockId", "decoder_identity_invalid");
        var labels = FunctionLabels(row);
        return new RuntimeDecoderConfiguration(
            RollingStockId: rollingStock,
            DecoderProfileId: OptionalId(row, "decoderProfileId", "decoder_profile_id_invalid"),
            DccAddress: OptionalAddress(row, "dccAddress", "decoder_dcc_address_invalid"),
            Manufacturer: OptionalText(row, "manufacturer", "decoder_text_invalid"),
            Model: OptionalText(row, "model", "decoder_text_invalid"),
            SpeedSteps: SpeedSteps(row),
            CvValues: CvValues(row),
            FunctionLabels: labels,
            TransponderAddress: OptionalAddress(row, "transponderAddress", "decoder_transponder_address_invalid"),
            DetectionSystem: OptionalText(row, "detectionSystem", "decoder_text_invalid"),
            Data: row)
        {
            FunctionMacros = FunctionMacros(row)
        };
    }

    /// <summary>
    /// Unlike functionLabels, this field may be missing or null and then gives an empty list.
    /// </summary>
    private static ImmutableArray<RuntimeDecoderFunctionMacro> FunctionMacros(JsonElement row)
    {
        var collection = Field(row, "functionMacros");
        if (collection.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return [];
        }

        if (collection.ValueKind != JsonValueKind.Array
            || collection.GetArrayLength() > MaximumFunctionLabels)
        {
            throw Invalid("decoder_function_macros_invalid");
        }

        var builder = ImmutableArray.CreateBuilder<RuntimeDecoderFunctionMacro>(collection.GetArrayLength());
        // Roles are compared after trimming and without regard to case, so " Horn " followed by
        // "horn" fails as ambiguous.
        var roles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var element in collection.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                throw Invalid("decoder_function_macros_invalid");
            }

            // The trimmed role is what gets stored and checked for duplicates.
            var role = Text(element, "role", "decoder_function_macro_role_invalid").Trim();
            if (role.Length is 0 or > MaximumMacroText)
            {
                throw Invalid("decoder_function_macro_role_invalid");
            }

            if (!roles.Add(role))
            {
                throw Invalid("decoder_function_macro_role_ambiguous");
            }

            // A missing or null label becomes an empty string, which is allowed; only its length
            // is limited.
            var label = Text(element, "label", "decoder_function_macro_label_invalid");
            if (label.Length > MaximumMacroText)
            {
                throw Invalid("decoder_function_macro_label_invalid");
            }

            var macroKey = Text(element, "macroKey", "decoder_function_macro_key_invalid");
            // The key must contain a non-whitespace character, but the length limit applies to the
            // untrimmed text, and the untrimmed text is stored.
            if (macroKey.Trim().Length == 0 || macroKey.Length > MaximumMacroText)
            {
                throw Invalid("decoder_function_macro_key_invalid");
            }

            var heldReason = OptionalText(
                element,
                "heldReason",
                "decoder_function_macro_held_reason_invalid");
            // The length limit applies before blank text is discarded, so a long run of spaces is
            // still rejected.
            if (heldReason is not null && heldReason.Length > MaximumHeldReasonText)
            {
                throw Invalid("decoder_function_macro_held_reason_invalid");
            }

            if (string.IsNullOrWhiteSpace(heldReason))
            {
                heldReason = null;
            }

            builder.Add(new RuntimeDecoderFunctionMacro(
                Role: role,
                Label: label,
                MacroKey: macroKey,
                OnModuleId: OptionalId(element, "onModuleId", "decoder_function_macro_module_invalid"),
                OffModuleId: OptionalId(element, "offModuleId", "decoder_function_macro_module_invalid"),
                Momentary: Flag(element, "momentary", "decoder_function_macro_momentary_invalid"))
            {
                OnBodyId = OptionalId(element, "onBodyId", "decoder_function_macro_body_invalid"),
                OffBodyId = OptionalId(element, "offBodyId", "decoder_function_macro_body_invalid"),
                HeldReason = heldReason,
            });
        }

        return builder.MoveToImmutable();
    }

    /// <summary>
    /// The array is required: a missing or null functionLabels field fails the ValueKind check and
    /// makes the row invalid.
    /// </summary>
    private static ImmutableArray<RuntimeDecoderFunctionLabel> FunctionLabels(JsonElement row)
    {
        var collection = Field(row, "functionLabels");
        if (collection.ValueKind != JsonValueKind.Array
            || collection.GetArrayLength() > MaximumFunctionLabels)
        {
            throw Invalid("decoder_function_labels_invalid");
        }

        var builder = ImmutableArray.CreateBuilder<RuntimeDecoderFunctionLabel>(collection.GetArrayLength());
        var numbers = new HashSet<int>();
        foreach (var element in collection.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                throw Invalid("decoder_function_labels_invalid");
            }

            // Numbers must be whole values from 0 to MaximumFunctionNumber; 3.0 is accepted as 3,
            // while 3.5 and -1 are rejected.
            var number = Integer(element, "number", "decoder_function_number_invalid", 0, MaximumFunctionNumber);
            // Duplicate numbers are rejected, so TryGetFunction can match at most one label for a
            // number in a reader-built configuration.
            if (!numbers.Add(number))
            {
                throw Invalid("decoder_function_number_ambiguous");
            }

            var label = Field(element, "label");
            // Here null is not allowed, unlike Text, which maps null to an empty string.
            if (label.ValueKind != JsonValueKind.String)
            {
                throw Invalid("decoder_function_label_invalid");
            }

            string value;
            try
            {
                value = label.GetString()!;
            }
            catch (InvalidOperationException)
            {
                throw Invalid("decoder_function_label_invalid");
            }
            builder.Add(new RuntimeDecoderFunctionLabel(
                number,
                value,
                Flag(element, "momentary", "decoder_function_momentary_invalid")));
        }

        return builder.MoveToImmutable();
    }

    /// <summary>
    /// A missing or null field gives an empty map. Each value must be a JSON number that fits in an
    /// int, so 7.5 or 3000000000 is rejected.
    /// </summary>
    private static ImmutableDictionary<string, int> CvValues(JsonElement row)
    {
        var values = Field(row, "cvValues");
        if (values.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return ImmutableDictionary<string, int>.Empty;
        }

        if (values.ValueKind != JsonValueKind.Object)
        {
            throw Invalid("decoder_cv_values_invalid");
        }

        // CV names are keys compared ordinally, so case differences make different keys.
        var builder = ImmutableDictionary.CreateBuilder<string, int>(StringComparer.Ordinal);
        foreach (var property in values.EnumerateObject())
        {
            if (property.Value.ValueKind != JsonValueKind.Number || !property.Value.TryGetInt32(out var number))
            {
                throw Invalid("decoder_cv_values_invalid");
            }

            builder.Add(property.Name, number);
        }

        return builder.ToImmutable();
    }

    /// <summary>
    /// Only an absent field gets the default. An explicit null reaches Double and is rejected
    /// because it is not a number.
    /// </summary>
    private static int SpeedSteps(JsonElement row)
    {
        var value = Field(row, "speedSteps");
        if (value.ValueKind == JsonValueKind.Undefined)
        {
            return DefaultSpeedSteps;
        }

        // The value must be at least 1. 28 and 28.0 give 28, while 28.5 and 0 are rejected.
        var number = Double(value, "decoder_speed_steps_invalid", 1, int.MaxValue);
        if (number != Math.Truncate(number))
        {
            throw Invalid("decoder_speed_steps_invalid");
        }

        return (int)number;
    }

    /// <summary>
    /// The root may be a bare array of rows or an object whose items field holds that array. A root
    /// of any other shape is rejected.
    /// </summary>
    private static JsonElement[] Rows(ReadOnlyMemory<byte> bytes)
    {
        try
        {
            var root = RuntimeDefinitionJson.Parse(bytes, 16 * 1_024 * 1_024);
            if (root.ValueKind == JsonValueKind.Object)
            {
                root = Field(root, "items");
            }

            if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() > MaximumRows)
            {
                throw Invalid("decoder_artifact_invalid");
            }

            // Materialized so every element can be checked to be an object before any row is read.
            var rows = root.EnumerateArray().ToArray();
            if (rows.Any(row => row.ValueKind != JsonValueKind.Object))
            {
                throw Invalid("decoder_artifact_invalid");
            }

            return rows;
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or InvalidOperationException or ArgumentException)
        {
            throw Invalid("decoder_artifact_invalid");
        }
    }

    /// <summary>
    /// When the element is not an object, this returns a default JsonElement, whose ValueKind is
    /// Undefined, so callers treat the field as missing.
    /// </summary>
    private static JsonElement Field(JsonElement row, string name) =>
        row.ValueKind == JsonValueKind.Object ? RuntimeDefinitionJson.Field(row, name) : default;

    /// <summary>
    /// Missing and null both become an empty string, so required-text callers must check for
    /// emptiness themselves.
    /// </summary>
    private static string Text(JsonElement row, string name, string reason)
    {
        var value = Field(row, name);
        if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return "";
        }

        if (value.ValueKind != JsonValueKind.String)
        {
            throw Invalid(reason);
        }

        try
        {
            return value.GetString()!;
        }
        catch (InvalidOperationException)
        {
            throw Invalid(reason);
        }
    }

    private static string? OptionalText(JsonElement row, string name, string reason)
    {
        var value = Field(row, name);
        if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return null;
        }

        if (value.ValueKind != JsonValueKind.String)
        {
            throw Invalid(reason);
        }

        try
        {
            return value.GetString();
        }
        catch (InvalidOperationException)
        {
            throw Invalid(reason);
        }
    }

    /// <summary>
    /// Absent text becomes an empty string, which fails TryParse. The all-zero Guid is also
    /// rejected, so the id is always present and non-empty.
    /// </summary>
    private static Guid Id(JsonElement row, string name, string reason)
    {
        return Guid.TryParse(Text(row, name, reason), out var parsed) && parsed != Guid.Empty
            ? parsed
            : throw Invalid(reason);
    }

    /// <summary>
    /// The InvalidDataException thrown inside the try is not caught by the
    /// InvalidOperationException handler and passes straight out.
    /// </summary>
    private static Guid? OptionalId(JsonElement row, string name, string reason)
    {
        var value = Field(row, name);
        if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return null;
        }

        if (value.ValueKind != JsonValueKind.String)
        {
            throw Invalid(reason);
        }

        try
        {
            return Guid.TryParse(value.GetString(), out var parsed) && parsed != Guid.Empty
                ? parsed
                : throw Invalid(reason);
        }
        catch (InvalidOperationException)
        {
            throw Invalid(reason);
        }
    }

    /// <summary>
    /// Addresses must be whole numbers from 0 to 9999; 3.0 is read as 3.
    /// </summary>
    private static int? OptionalAddress(JsonElement row, string name, string reason)
    {
        var value = Field(row, name);
        if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return null;
        }

        var number = Double(value, reason, minimum: 0, maximum: 9_999);
        return number == Math.Truncate(number) ? (int)number : throw Invalid(reason);
    }

    /// <summary>
    /// Unlike the optional helpers, a missing or null field is an error here.
    /// </summary>
    private static int Integer(JsonElement row, string name, string reason, int minimum, int maximum)
    {
        var value = Field(row, name);
        if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            throw Invalid(reason);
        }

        var number = Double(value, reason, minimum, maximum);
        return number == Math.Truncate(number) ? (int)number : throw Invalid(reason);
    }

    /// <summary>
    /// Shared number gate: the value must be a JSON number readable as a finite double within
    /// [minimum, maximum], or the given reason is thrown.
    /// </summary>
    private static double Double(JsonElement value, string reason, double minimum, double maximum) =>
        value.ValueKind != JsonValueKind.Number
        || !value.TryGetDouble(out var number)
        || !double.IsFinite(number)
        || number < minimum
        || number > maximum
            ? throw Invalid(reason)
            : number;

    /// <summary>
    /// A missing flag reads as false, but an explicit null or a non-boolean value is rejected.
    /// </summary>
    private static bool Flag(JsonElement row, string name, string reason) =>
        Field(row, name).ValueKind switch
        {
            JsonValueKind.Undefined => false,
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw Invalid(reason),
        };

    /// <summary>
    /// The reason code becomes the exception message, which is the only detail callers receive
    /// about the failure.
    /// </summary>
    private static InvalidDataException Invalid(string reason) => new(reason);
}

/// <summary>
/// Data keeps the row's raw JsonElement alongside the parsed fields.
/// </summary>
internal sealed record RuntimeDecoderConfiguration(
    Guid RollingStockId,
    Guid? DecoderProfileId,
    int? DccAddress,
    string? Manufacturer,
    string? Model,
    int SpeedSteps,
    ImmutableDictionary<string, int> CvValues,
    ImmutableArray<RuntimeDecoderFunctionLabel> FunctionLabels,
    int? TransponderAddress,
    string? DetectionSystem,
    JsonElement Data)
{
    /// <summary>
    /// Defaults to an empty array, so a configuration built without setting this property exposes
    /// no macros rather than a default array.
    /// </summary>
    internal ImmutableArray<RuntimeDecoderFunctionMacro> FunctionMacros { get; init; } = [];

    /// <summary>
    /// Linear scan in array order that returns the first label with the number. On a miss it sets
    /// label to null and returns false.
    /// </summary>
    internal bool TryGetFunction(int number, [NotNullWhen(true)] out RuntimeDecoderFunctionLabel? label)
    {
        foreach (var candidate in FunctionLabels)
        {
            if (candidate.Number == number)
            {
                label = candidate;
                return true;
            }
        }

        label = null;
        return false;
    }
}
