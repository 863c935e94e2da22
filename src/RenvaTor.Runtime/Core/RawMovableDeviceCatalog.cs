/*
 * Turns an optional JSON byte payload into an immutable catalog of movable-device definitions
 * keyed by node identity. Read is the entry point: a null payload yields the shared Absent
 * catalog, otherwise ReadCore parses the payload, takes its rows and builds one
 * MovableDeviceDefinition per row. Field access goes through RuntimeDefinitionJson, while the
 * private helpers here enforce shape and value rules and raise an InvalidDataException carrying a
 * short reason code for each violation. Integer fields given as JSON numbers are decoded by
 * ExactInteger, which accepts decimal and exponent spellings only when they denote a whole number
 * within int range.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>Bounded opaque movable-device catalog.</summary>
internal sealed class RawMovableDeviceCatalog
{
    /// <summary>
    /// Returned by Read for a null payload; it reports not present, holds no devices and retains no
    /// JSON.
    /// </summary>
    internal static RawMovableDeviceCatalog Absent { get; } = new(false, ImmutableDictionary<Guid, MovableDeviceDefinition>.Empty, null);
    internal bool IsPresent { get; }
    internal ImmutableDictionary<Guid, MovableDeviceDefinition> Devices { get; }
    /// <summary>
    /// Root element of the parsed payload, kept alongside the typed devices; null only for Absent,
    /// since the private constructor is otherwise called only from ReadCore.
    /// </summary>
    internal JsonElement? Data { get; }

    private RawMovableDeviceCatalog(bool present, ImmutableDictionary<Guid, MovableDeviceDefinition> devices, JsonElement? data)
    {
        IsPresent = present;
        Devices = devices;
        Data = data;
    }

    internal static RawMovableDeviceCatalog Read(ReadOnlyMemory<byte>? bytes)
    {
        // A null payload differs from a supplied empty array, which yields a present catalog with
        // no devices.
        if (bytes is null)
        {
            return Absent;
        }

        // Only JSON syntax errors are wrapped as movable_descriptor_malformed;
        // InvalidDataException reasons raised by the validation pass through unchanged.
        try
        {
            return ReadCore(bytes.Value);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("movable_descriptor_malformed", ex);
        }
    }

    private static RawMovableDeviceCatalog ReadCore(ReadOnlyMemory<byte> bytes)
    {
        JsonElement root = RuntimeDefinitionJson.Parse(bytes, 16_777_216);
        // Rows may be the root array itself or the items field of a root object; whichever is
        // chosen must be an array.
        JsonElement items = root.ValueKind is JsonValueKind.Array ? root : RuntimeDefinitionJson.Field(root, "items");
        if (items.ValueKind is not JsonValueKind.Array)
        {
            throw Invalid("movable_descriptor_rows_invalid");
        }

        ImmutableDictionary<Guid, MovableDeviceDefinition>.Builder builder =
            ImmutableDictionary.CreateBuilder<Guid, MovableDeviceDefinition>();
        foreach (JsonElement row in RuntimeDefinitionJson.Rows(items))
        {
            Guid id = RuntimeDefinitionJson.Id(row, "nodeId");
            // nodeId keys the catalog, so a repeated identity is rejected here; builder.Add would
            // otherwise throw an ArgumentException on the duplicate key.
            if (builder.ContainsKey(id))
            {
                throw Invalid("movable_descriptor_identity_ambiguous");
            }

            // An absent or null connectionId becomes null; any other value must parse as an
            // identity.
            Guid? connectionId = RuntimeDefinitionJson.Field(row, "connectionId").ValueKind is JsonValueKind.Null or JsonValueKind.Undefined
                ? null
                : RuntimeDefinitionJson.Id(row, "connectionId");
            JsonElement device = RuntimeDefinitionJson.Field(row, "device");
            if (device.ValueKind is not JsonValueKind.Object)
            {
                throw Invalid("movable_descriptor_device_invalid");
            }

            string name = RequiredText(device, "kind");
            string controllerText = RequiredText(device, "controller");
            // TryParse with ignoreCase false still accepts numeric text such as "1", IsDefined
            // rejects numbers with no named member, and the ToString comparison rejects numeric or
            // other non-canonical spellings, so only a member's exact name passes.
            if (!Enum.TryParse(controllerText, ignoreCase: false, out MovableControllerType controller)
                || !Enum.IsDefined(controller)
                || controller.ToString() != controllerText)
            {
                throw Invalid("movable_descriptor_controller_invalid");
            }

            // An absent startupPositionIndex reads as 0 through Integer, so only explicit
            // negatives fail here.
            int startupPosition = Integer(device, "startupPositionIndex");
            if (startupPosition < 0)
            {
                throw Invalid("movable_descriptor_startup_position_invalid");
            }
            string confirmation = RuntimeDefinitionJson.Text(device, "alignmentConfirmationMode");
            // The check is skipped when the field is absent; when present, the text must equal one
            // of the three values exactly.
            if (RuntimeDefinitionJson.Field(device, "alignmentConfirmationMode").ValueKind is not JsonValueKind.Undefined
                && confirmation is not "Feedback" and not "Attestation" and not "CalibratedTiming")
            {
                throw Invalid("movable_descriptor_confirmation_invalid");
            }
            // Missing or null nested arrays yield empty lists; isDecoderNumbered is read with
            // absent: true, unlike the other flags.
            ImmutableArray<MovablePositionDefinition> positions = NestedRows(device, "positions")
                .Select(position => new MovablePositionDefinition(
                    Integer(position, "index"),
                    NullableInteger(position, "dccAddress"),
                    RuntimeDefinitionJson.Flag(position, "isVirtual"),
                    RuntimeDefinitionJson.Flag(position, "isDecoderNumbered", absent: true)))
                .ToImmutableArray();
            ImmutableArray<MovableTrackDefinition> tracks = NestedRows(device, "tracks")
                .Select(track => new MovableTrackDefinition(
                    Integer(track, "number"),
                    Integer(track, "headPositionIndex"),
                    Integer(track, "oppositePositionIndex"),
                    RuntimeDefinitionJson.Flag(track, "isActive")))
                .ToImmutableArray();
            ImmutableArray<MovableFeedbackContact> contacts = NestedRows(device, "feedbackContacts")
                .Select(contact => new MovableFeedbackContact(
                    RuntimeDefinitionJson.Text(contact, "role"),
                    Integer(contact, "digitalSystemId"),
                    Integer(contact, "address")))
                .ToImmutableArray();
            // genericOps may be absent, null or an object; only an object is handed to the
            // descriptor, the other two become null.
            JsonElement genericOperations = RuntimeDefinitionJson.Field(device, "genericOps");
            if (genericOperations.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null or JsonValueKind.Object))
            {
                throw Invalid("movable_descriptor_generic_operations_invalid");
            }
            JsonElement? genericOperationSection = genericOperations.ValueKind is JsonValueKind.Object ? genericOperations : null;

            // Absent integer fields read as 0, and mode becomes a flag that is true only for the
            // exact text Programmed; the whole device element is passed along with the typed
            // values.
            MovableDeviceDescriptor descriptor =
                new(name, controller, Integer(device, "baseAddress"), Integer(device, "addressCount"),
                    RuntimeDefinitionJson.Text(device, "mode") == "Programmed", Integer(device, "currentPositionIndex"), startupPosition,
                    confirmation, Integer(device, "stepTimeMs"), Integer(device, "turnTimeMs"),
                    Integer(device, "feedbackAddress"), Integer(device, "feedbackAddressCount"), positions, tracks,
                    contacts, genericOperationSection, device)
                {
                    SwitchTimeMs = Integer(device, "switchTimeMs"),
                    ExitMap = ExitMap(device)
                };
            // SwitchTimeMs is set by the initializer, so it is checked after construction; an
            // absent value reads as 0 and passes.
            if (descriptor.SwitchTimeMs < 0)
            {
                throw Invalid("movable_descriptor_switch_time_invalid");
            }
            // protocolAddress stays null when absent or null, unlike plain integer fields that
            // default to 0; the raw row is kept with the definition.
            builder.Add(id, new MovableDeviceDefinition(id, connectionId, NullableInteger(row, "protocolAddress"), descriptor, row));
        }

        return new(true, builder.ToImmutable(), root);
    }

    private static ImmutableArray<MovableExitMapping>? ExitMap(JsonElement data)
    {
        // An absent or null exitMap returns null while an empty array returns an empty mapping, so
        // the two stay distinguishable.
        if (RuntimeDefinitionJson.Field(data, "exitMap").ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return null;
        }
        ImmutableArray<MovableExitMapping> mappings = NestedRows(data, "exitMap")
            .Select(row => new MovableExitMapping(Integer(row, "exit"), Integer(row, "track")))
            .ToImmutableArray();
        // Exits must be non-negative and unique, tracks at least -1. Example: exits 0 and 0 with
        // tracks -1 and 2 fail on the duplicate exit; exits 0 and 1 with the same tracks pass.
        if (mappings.Any(row => row.Exit < 0 || row.Track < -1) || mappings.Select(row => row.Exit).Distinct().Count() != mappings.Length)
        {
            throw Invalid("movable_descriptor_exit_map_invalid");
        }
        return mappings;
    }

    private static JsonElement[] NestedRows(JsonElement data, string name)
    {
        JsonElement array = RuntimeDefinitionJson.Field(data, name);
        // Absence and null both mean no rows; any other non-array value is rejected rather than
        // ignored.
        if (array.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return Array.Empty<JsonElement>();
        }
        if (array.ValueKind is not JsonValueKind.Array)
        {
            throw Invalid("movable_descriptor_nested_rows_invalid");
        }
        return RuntimeDefinitionJson.Rows(array);
    }

    private static string RequiredText(JsonElement data, string name)
    {
        JsonElement value = RuntimeDefinitionJson.Field(data, name);
        // Only a JSON string is accepted, so absent, null or numeric values fail; an empty string
        // still passes.
        return value.ValueKind is JsonValueKind.String ? value.GetString()! : throw Invalid("movable_descriptor_text_invalid");
    }

    /// <summary>
    /// Absent and null both give null; any other value must meet the rules of Integer.
    /// </summary>
    private static int? NullableInteger(JsonElement data, string name) =>
        RuntimeDefinitionJson.Field(data, name).ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
            ? null
            : Integer(data, name);

    private static int Integer(JsonElement data, string name)
    {
        JsonElement value = RuntimeDefinitionJson.Field(data, name);
        // Absence reads as 0, but an explicit null, string or boolean is rejected. The raw token
        // text is decoded so whole numbers written as 1.5e1 (15) are accepted.
        return value.ValueKind switch
        {
            JsonValueKind.Undefined => 0,
            JsonValueKind.Number => ExactInteger(value.GetRawText().AsSpan()),
            _ => throw Invalid("movable_descriptor_integer_invalid"),
        };
    }

    /// <summary>Parses JSON integer and exact decimal/exponent forms without
    /// a fractional tail or double/decimal rounding.</summary>
    private static int ExactInteger(ReadOnlySpan<char> token)
    {
        // The token is a JSON number, so it follows the JSON grammar: optional minus, digits,
        // optional fraction, optional exponent.
        bool negative = token[0] == '-';
        int start = negative ? 1 : 0;
        int exponentMarker = token.IndexOfAny('e', 'E');
        int mantissaEnd = exponentMarker < 0 ? token.Length : exponentMarker;
        int digits = 0;
        int fractionDigits = 0;
        int first = -1;
        int last = -1;
        bool fraction = false;
        // First pass: digits counts every mantissa digit, fractionDigits those after the point,
        // and first and last hold the positions of the first and last nonzero digits, ignoring
        // leading and trailing zeros.
        for (int i = start; i < mantissaEnd; i++)
        {
            if (token[i] is '.')
            {
                fraction = true;
                continue;
            }
            if (fraction)
            {
                fractionDigits++;
            }
            if (token[i] is not '0')
            {
                if (first < 0)
                {
                    first = digits;
                }
                last = digits;
            }
            digits++;
        }
        // All digits zero, as in -0 or 0.00e9, gives 0 whatever the exponent.
        if (first < 0)
        {
            return 0;
        }
        // An int has at most 10 digits, so more significant digits can never fit; this also keeps
        // the accumulated value within a long.
        int significant = last - first + 1;
        if (significant > 10)
        {
            throw Invalid("movable_descriptor_integer_invalid");
        }
        int scale = 0;
        if (exponentMarker >= 0)
        {
            int p = exponentMarker + 1;
            bool negativeScale = token[p] == '-';
            if (token[p] is '+' or '-')
            {
                p++;
            }
            while (p < token.Length)
            {
                // Capping keeps scale*10 plus one digit within int range, so long exponents cannot
                // overflow it.
                scale = Math.Min(16_777_226, scale * 10 + token[p] - '0');
                p++;
            }
            if (negativeScale)
            {
                scale = -scale;
            }
        }
        // Power of ten for the significant digits: written exponent, minus digits after the point,
        // plus trailing zeros after the last nonzero digit. Example: 1.50e2 has digits 3,
        // fractionDigits 2, last 1, so exponent is 2 - 2 + 1 = 1 and the result is 15 × 10 = 150.
        int exponent = scale - fractionDigits + (digits - last - 1);
        // A negative exponent means a nonzero fractional part, as in 2.5 (exponent -1); more than
        // 10 total digits cannot fit an int. Ten-digit values such as 2147483648 pass here and are
        // caught by the range check.
        if (exponent < 0 || exponent > 10 - significant)
        {
            throw Invalid("movable_descriptor_integer_invalid");
        }

        // Second pass collects only the digits from first through last, skipping the point.
        long value = 0;
        int digitIndex = 0;
        for (int i = start; i < mantissaEnd; i++)
        {
            if (token[i] is '.')
            {
                continue;
            }
            if (digitIndex >= first && digitIndex <= last)
            {
                value = value * 10 + token[i] - '0';
            }
            digitIndex++;
        }
        // The total stays at most 10 digits, so value remains below 10^10 and cannot overflow a
        // long.
        for (int i = 0; i < exponent; i++)
        {
            value *= 10;
        }
        long signed = negative ? -value : value;
        // Negating before the check lets -2147483648 through while 2147483648 is rejected.
        if (signed < int.MinValue || signed > int.MaxValue)
        {
            throw Invalid("movable_descriptor_integer_invalid");
        }
        return (int)signed;
    }

    private static InvalidDataException Invalid(string reason) => new(reason);
}
