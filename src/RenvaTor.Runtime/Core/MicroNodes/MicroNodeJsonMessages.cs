/*
 * Converts JSON messages from micro nodes on the HTTP/WebSocket adapter into MicroNodeFrame
 * values, and turns outgoing command frames back into JSON. ParseJsonMessage checks the transport
 * identity and size and parses the document. ParseRoot then reads the header fields, and
 * BuildPayload packs the kind-specific payload into little-endian bytes. A frame is accepted only
 * when its crc16 matches the CRC taken from MicroNodeFrameCodec's canonical encoding. Field
 * lookups go through the nested UeJson helpers, which match names case-insensitively and coerce
 * numbers, numeric strings and booleans. All members are static and share no state.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace RenvaTor.Runtime.Core.MicroNodes;

/// <summary>Strict UE-compatible JSON decoding and command encoding for the HTTP/WebSocket adapter.</summary>
internal static class MicroNodeJsonMessages
{
    /// <summary>
    /// Upper bound on the incoming text length, counted in UTF-16 chars before parsing, not in
    /// bytes.
    /// </summary>
    internal const int MaxJsonLength = 8192;
    internal const double MaxJsonTimestamp = 9007199254740991d; // JavaScript's exact integer boundary.

    /// <summary>
    /// Returns false with a short error code and a null frame on every failure path. Identity and
    /// size problems yield invalid_transport_identity, while malformed JSON or a non-object root
    /// yields json_parse_failure. Any other code comes from ParseRoot.
    /// </summary>
    internal static bool ParseJsonMessage(string json, Guid sessionId, string expectedNodeId,
        DateTimeOffset receivedAt, out MicroNodeFrame? frame, out string error)
    {
        frame = null; error = "";
        if (sessionId == Guid.Empty || !MicroNodeIdentity.IsValidSegment(expectedNodeId) ||
            json is null || json.Length > MaxJsonLength) { error = "invalid_transport_identity"; return false; }
        JsonDocument document; try { document = JsonDocument.Parse(json); }
        catch (JsonException) { error = "json_parse_failure"; return false; }
        using (document)
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object) { error = "json_parse_failure"; return false; }
            // An InvalidOperationException raised while reading the elements is reported as
            // json_parse_failure instead of escaping to the caller.
            try { return ParseRoot(document.RootElement, sessionId, expectedNodeId, receivedAt, out frame, out error); }
            catch (InvalidOperationException) { frame = null; error = "json_parse_failure"; return false; }
        }
    }

    /// <summary>
    /// Accepts only paths of the form /rsp-rc/{session}/{node}. Empty segments are dropped, so
    /// leading, trailing or doubled slashes are tolerated. The session segment must equal the
    /// hyphenated "D" form of sessionId, compared case-insensitively. On success nodeId receives
    /// the third segment as written.
    /// </summary>
    internal static bool IsAuthorizedPath(string path, Guid sessionId, out string nodeId)
    {
        nodeId = "";
        string[] segments = (path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length != 3 || !MicroNodeText.EqualsIgnoreCase(segments[0], "rsp-rc") ||
            !MicroNodeText.EqualsIgnoreCase(segments[1], sessionId.ToString("D")) ||
            !MicroNodeIdentity.IsValidSegment(segments[2])) return false;
        nodeId = segments[2]; return true;
    }

    /// <summary>
    /// An empty session GUID is refused before any comparison. Token verification is left to
    /// MicroNodeCredential, and only after the session text and node id have passed.
    /// </summary>
    internal static bool IsAuthorizedIdentity(string sessionText, string nodeId, string? authToken,
        Guid sessionId, string? pairingPin) =>
        sessionId != Guid.Empty && MicroNodeText.EqualsIgnoreCase(sessionText, sessionId.ToString("D")) &&
        MicroNodeIdentity.IsValidSegment(nodeId) && MicroNodeCredential.VerifySessionToken(
            authToken, pairingPin, sessionId, nodeId);

    /// <summary>
    /// Returns null for non-command frames, for empty payloads and for payloads over 65 bytes,
    /// which is one cmdKind byte plus the 64 argument bytes that ParseByteArray allows on input.
    /// </summary>
    internal static string? BuildJsonCommandMessage(MicroNodeFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        if (frame.Kind != MicroNodeFrameKind.Command || frame.Payload.IsEmpty || frame.Payload.Length > 65) return null;
        byte[]? encoded = MicroNodeFrameCodec.EncodeCanonical(frame);
        if (encoded is null || encoded.Length < 2) return null;
        // The canonical encoding ends in the CRC, read little-endian. This is the same extraction
        // ParseRoot uses, so a node can check the crc16 sent with the command.
        ushort crc = (ushort)(encoded[^2] | (encoded[^1] << 8));
        StringBuilder json = new(256);
        json.Append("{\"v\":").Append(FormatNumber(frame.ProtocolVersion));
        json.Append(",\"node\":"); AppendString(json, frame.Source.NodeId);
        json.Append(",\"addr\":"); AppendString(json, frame.Address);
        json.Append(",\"kind\":\"command\"");
        json.Append(",\"ts\":").Append(FormatNumber(frame.TimestampMs));
        json.Append(",\"seq\":").Append(FormatNumber(frame.SequenceNumber));
        // Always four upper-case hex digits; ParseCrc accepts any case and an optional 0x prefix
        // when reading it back.
        json.Append(",\"crc16\":\"").Append(crc.ToString("X4", System.Globalization.CultureInfo.InvariantCulture)).Append('"');
        // Payload byte 0 becomes cmdKind and bytes 1..n become cmdArgs. A payload of {5, 10, 20}
        // yields "cmdKind":5,"cmdArgs":[10,20].
        json.Append(",\"payload\":{\"cmdKind\":").Append(FormatNumber(frame.Payload[0])).Append(",\"cmdArgs\":[");
        for (int index = 1; index < frame.Payload.Length; ++index)
        {
            if (index > 1) json.Append(',');
            json.Append(FormatNumber(frame.Payload[index]));
        }
        json.Append("]}}");
        return json.ToString();
    }

    internal static string Ready() => "{\"ready\":true,\"v\":1}";
    internal static string Unauthorized() => "{\"ready\":false,\"reason\":\"unauthorized_or_undeclared\"}";
    internal static string Accepted(uint sequence) => "{\"accepted\":true,\"seq\":" +
        sequence.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}";
    /// <summary>
    /// The reason is inserted as given, without passing through AppendString.
    /// </summary>
    internal static string Refused(string reason) => "{\"accepted\":false,\"reason\":\"" + reason + "\"}";

    /// <summary>
    /// Whole numbers in [0, 1e17) print as plain integers. Other values are first formatted as E16
    /// to learn their decimal exponent. Exponents from -4 to 16 use fixed notation with 16 -
    /// exponent decimals, and trailing zeros are trimmed. For example, 0.5 has exponent -1, F17
    /// gives 0.50000000000000000, and the result is 0.5. Wider exponents use the trimmed mantissa
    /// and a two-digit signed exponent, so 1e20 becomes 1e+20.
    /// </summary>
    internal static string FormatNumber(double value)
    {
        if (value >= 0d && value < 1e17 && Math.Floor(value) == value)
            return ((ulong)value).ToString(System.Globalization.CultureInfo.InvariantCulture);
        string exponential = value.ToString("E16", System.Globalization.CultureInfo.InvariantCulture);
        int exponentMark = exponential.IndexOf('E', StringComparison.Ordinal);
        string mantissa = exponential[..exponentMark];
        if (mantissa.Contains('.', StringComparison.Ordinal)) mantissa = mantissa.TrimEnd('0').TrimEnd('.');
        // .NET writes the E16 exponent with a sign and three digits, for example E+020. Parsing it
        // as an integer removes the padding.
        int exponent = int.Parse(exponential[(exponentMark + 1)..], System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture);
        if (exponent >= -4 && exponent < 17)
        {
            string fixedText = value.ToString("F" + (16 - exponent).ToString(System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture);
            return fixedText.Contains('.', StringComparison.Ordinal) ? fixedText.TrimEnd('0').TrimEnd('.') : fixedText;
        }
        return mantissa + (exponent < 0 ? "e-" : "e+") + Math.Abs(exponent).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
    }

    internal static void AppendString(StringBuilder json, string? value)
    {
        json.Append('"');
        string text = value ?? "";
        for (int index = 0; index < text.Length; ++index)
        {
            switch (text[index])
            {
                case '\\': json.Append("\\\\"); break; case '"': json.Append("\\\""); break;
                case '\b': json.Append("\\b"); break; case '\f': json.Append("\\f"); break;
                case '\n': json.Append("\\n"); break; case '\r': json.Append("\\r"); break;
                case '\t': json.Append("\\t"); break;
                default:
                    if (text[index] < 32) json.Append("\\u").Append(((int)text[index]).ToString("x4", System.Globalization.CultureInfo.InvariantCulture));
                    else json.Append(text[index]); break;
            }
        }
        json.Append('"');
    }

    /// <summary>
    /// The checks run in a fixed order: header, then payload, then structural validity, then CRC.
    /// Because the CRC is compared last, it is computed over the fully built frame, so any change
    /// to the payload packing also changes which crc16 values a node must send.
    /// </summary>
    private static bool ParseRoot(JsonElement root, Guid sessionId, string expectedNodeId, DateTimeOffset receivedAt,
        out MicroNodeFrame? frame, out string error)
    {
        frame = null; error = "";
        ulong version, timestamp, sequence;
        // Only version 1 is accepted. TryReadInteger also takes "1", 1.0 or true, because the
        // UeJson number coercion accepts them.
        if (!TryReadInteger(root, "v", 1, 1, out version)) { error = "invalid_required_fields"; return false; }
        // The node field must name the node that the path or handshake authorised, compared
        // case-insensitively. The frame keeps the node's own spelling.
        if (!UeJson.TryGetStringField(root, "node", out string actualNode) || !MicroNodeText.EqualsIgnoreCase(actualNode, expectedNodeId)) { error = "invalid_required_fields"; return false; }
        if (!UeJson.TryGetStringField(root, "addr", out string address) || !UeJson.TryGetStringField(root, "kind", out string kindText) || !TryReadInteger(root, "ts", 0, MaxJsonTimestamp, out timestamp) || !TryReadInteger(root, "seq", 0, 4294967295, out sequence) || !UeJson.TryGetStringField(root, "crc16", out string crcText)) { error = "invalid_required_fields"; return false; }
        // An unrecognised kind string maps to Unknown. BuildPayload then rejects it with
        // unsupported_frame_kind.
        MicroNodeFrameKind kind = ParseFrameKind(kindText);
        MicroNodeFrame parsed = new MicroNodeFrame { ProtocolVersion = (byte)version,
            Source = new MicroNodeIdentity(MicroNodeProtocol.JsonWebSocket, actualNode, sessionId), Address = address,
            Kind = kind, TimestampMs = timestamp, SequenceNumber = (uint)sequence };
        // A missing or non-object payload leaves error empty, and that case is reported as
        // invalid_frame. Errors from BuildPayload are kept as they are.
        if (!UeJson.TryGetObjectField(root, "payload", out JsonElement payload) || !BuildPayload(kind, payload, out ImmutableArray<byte> body, out error)) { if (error.Length == 0) error = "invalid_frame"; return false; }
        parsed = parsed with { Payload = body }; if (!parsed.IsStructurallyValid) { error = "invalid_frame"; return false; }
        if (!ParseCrc(crcText, out ushort supplied)) { error = "invalid_crc"; return false; }
        byte[]? encoded = MicroNodeFrameCodec.EncodeCanonical(parsed);
        // Crc16 is not yet set on parsed at this point. The expected value is whatever the
        // canonical encoder appends, read from its last two bytes little-endian.
        if (encoded is null || encoded.Length < 2) { error = "invalid_crc"; return false; }
        ushort expected = (ushort)(encoded[^2] | (encoded[^1] << 8));
        if (supplied != expected) { error = "crc_mismatch"; return false; }
        // The stored Crc16 is the computed value, and the receive time is normalised to UTC.
        frame = parsed with { Crc16 = expected, ReceivedAtUtc = receivedAt.ToUniversalTime() };
        return true;
    }

    /// <summary>
    /// Succeeds only for finite whole numbers within [min, max]. Because the bounds are doubles,
    /// values above 2^53 may already have been rounded before the comparison.
    /// </summary>
    private static bool TryReadInteger(JsonElement obj, string name, double min, double max, out ulong value)
    {
        value = 0;
        if (!UeJson.TryGetNumberField(obj, name, out double number) || !double.IsFinite(number) || number < min || number > max || Math.Floor(number) != number) return false;
        value = (ulong)number; return true;
    }

    private static MicroNodeFrameKind ParseFrameKind(string value)
    {
        if (MicroNodeText.EqualsIgnoreCase(value, "sensor")) return MicroNodeFrameKind.SensorState;
        if (MicroNodeText.EqualsIgnoreCase(value, "heartbeat")) return MicroNodeFrameKind.Heartbeat;
        if (MicroNodeText.EqualsIgnoreCase(value, "telemetry")) return MicroNodeFrameKind.Telemetry;
        if (MicroNodeText.EqualsIgnoreCase(value, "command")) return MicroNodeFrameKind.Command;
        if (MicroNodeText.EqualsIgnoreCase(value, "ack")) return MicroNodeFrameKind.Ack;
        return MicroNodeText.EqualsIgnoreCase(value, "error") ? MicroNodeFrameKind.Error : MicroNodeFrameKind.Unknown;
    }

    private static MicroNodeAddressKind ParseAddressKind(string value)
    {
        if (MicroNodeText.EqualsIgnoreCase(value, "block")) return MicroNodeAddressKind.Block;
        if (MicroNodeText.EqualsIgnoreCase(value, "turnout")) return MicroNodeAddressKind.Turnout;
        if (MicroNodeText.EqualsIgnoreCase(value, "signal")) return MicroNodeAddressKind.Signal;
        if (MicroNodeText.EqualsIgnoreCase(value, "powerDistrict") || MicroNodeText.EqualsIgnoreCase(value, "power_district") || MicroNodeText.EqualsIgnoreCase(value, "power")) return MicroNodeAddressKind.PowerDistrict;
        return MicroNodeText.EqualsIgnoreCase(value, "custom") ? MicroNodeAddressKind.Custom : MicroNodeAddressKind.Unknown;
    }

    /// <summary>
    /// Tries the numeric form first: a number, a numeric string or a boolean from 0 to 255. Next it
    /// tries kind-specific names, which exist only for Block, Turnout and PowerDistrict; Signal and
    /// Custom accept numbers only. As a last resort Atoi reads leading digits, so "1.5" fails the
    /// whole-number check but then yields state 1.
    /// </summary>
    private static bool ParseState(MicroNodeAddressKind kind, JsonElement payload, out byte state)
    {
        state = 0;
        if (UeJson.TryGetNumberField(payload, "state", out double numeric) && double.IsFinite(numeric) && numeric >= 0 && numeric <= 255 && Math.Floor(numeric) == numeric) { state = (byte)numeric; return true; }
        if (!UeJson.TryGetStringField(payload, "state", out string text)) return false;
        if (kind == MicroNodeAddressKind.Block)
        {
            if (MicroNodeText.EqualsIgnoreCase(text, "clear")) { state = 0; return true; }
            if (MicroNodeText.EqualsIgnoreCase(text, "occupied")) { state = 1; return true; }
            if (MicroNodeText.EqualsIgnoreCase(text, "unknown")) { state = 2; return true; }
        }
        if (kind == MicroNodeAddressKind.Turnout)
        {
            if (MicroNodeText.EqualsIgnoreCase(text, "normal")) { state = 0; return true; }
            if (MicroNodeText.EqualsIgnoreCase(text, "reverse")) { state = 1; return true; }
            if (MicroNodeText.EqualsIgnoreCase(text, "unknown")) { state = 2; return true; }
            if (MicroNodeText.EqualsIgnoreCase(text, "in-transit") || MicroNodeText.EqualsIgnoreCase(text, "moving")) { state = 3; return true; }
        }
        if (kind == MicroNodeAddressKind.PowerDistrict)
        {
            if (MicroNodeText.EqualsIgnoreCase(text, "off")) { state = 0; return true; }
            if (MicroNodeText.EqualsIgnoreCase(text, "on")) { state = 1; return true; }
            if (MicroNodeText.EqualsIgnoreCase(text, "fault")) { state = 2; return true; }
        }
        if (UeJson.IsNumeric(text)) { long parsed = UeJson.Atoi(text); if (parsed >= 0 && parsed <= 255) { state = (byte)parsed; return true; } }
        return false;
    }

    /// <summary>
    /// Packs each frame kind into the byte layout that the canonical encoder hashes. All multi-byte
    /// integers are little-endian.
    /// </summary>
    private static bool BuildPayload(MicroNodeFrameKind kind, JsonElement payload, out ImmutableArray<byte> bytes,
        out string error)
    {
        bytes = ImmutableArray<byte>.Empty; error = "";
        List<byte> body = new(192);
        switch (kind)
        {
            case MicroNodeFrameKind.SensorState:
            {
                if (!UeJson.TryGetStringField(payload, "addrKind", out string addressKind)) { error = "missing_address_kind"; return false; }
                MicroNodeAddressKind parsedKind = ParseAddressKind(addressKind);
                if (parsedKind == MicroNodeAddressKind.Unknown || !ParseState(parsedKind, payload, out byte state)) { error = "invalid_sensor_state"; return false; }
                // Sensor body: address-kind byte, then state byte (two bytes in all).
                body.Add((byte)parsedKind); body.Add(state); break;
            }
            case MicroNodeFrameKind.Heartbeat:
            {
                // Heartbeat body: uptime (4 bytes), battery in millivolts (2 bytes), then RSSI as
                // a signed byte (7 bytes in all). For example, an RSSI of -70 is stored as byte
                // 186.
                if (!TryReadInteger(payload, "uptimeMs", 0, uint.MaxValue, out ulong uptime) ||
                    !TryReadInteger(payload, "batteryMv", 0, ushort.MaxValue, out ulong battery) ||
                    !UeJson.TryGetNumberField(payload, "rssiDbm", out double rssi) || !double.IsFinite(rssi) ||
                    rssi < sbyte.MinValue || rssi > sbyte.MaxValue || Math.Floor(rssi) != rssi) { error = "invalid_heartbeat"; return false; }
                AppendUInt32(body, (uint)uptime); AppendUInt16(body, (ushort)battery); body.Add(unchecked((byte)(sbyte)rssi)); break;
            }
            case MicroNodeFrameKind.Telemetry:
            {
                // The value must be a whole number in the int32 range. It is stored as its
                // two's-complement bit pattern, so -1 becomes FF FF FF FF.
                if (!UeJson.TryGetStringField(payload, "telemetryKind", out string telemetryKind) || !UeJson.TryGetNumberField(payload, "valueMilliUnits", out double value) || !double.IsFinite(value) || value < int.MinValue || value > int.MaxValue || Math.Floor(value) != value)
                { error = "invalid_telemetry"; return false; }
                // Telemetry kind names are matched after lower-casing, so "RamFree" maps to 3.
                byte? kindValue = MicroNodeText.ToLower(telemetryKind) switch
                {
                    "cpu" => 1, "temperature" => 2, "ramfree" => 3, "diskfree" => 4, "networklatency" => 5, _ => null };
                if (kindValue is null) { error = "invalid_telemetry_kind"; return false; }
                body.Add(kindValue.Value); AppendUInt32(body, unchecked((uint)(int)value)); break;
            }
            case MicroNodeFrameKind.Command:
            {
                // Command body: cmdKind byte followed by at most 64 argument bytes.
                if (!TryReadInteger(payload, "cmdKind", 0, 255, out ulong command) || !ParseByteArray(payload, "cmdArgs", 64, out List<byte> args)) { error = "invalid_command"; return false; }
                body.Add((byte)command); body.AddRange(args); break;
            }
            case MicroNodeFrameKind.Ack:
            {
                if (!TryReadInteger(payload, "ackSequenceNumber", 0, uint.MaxValue, out ulong ackSequence) || !UeJson.TryGetStringField(payload, "result", out string result)) { error = "invalid_ack"; return false; }
                // Underscores are removed before matching, so "not_supported" and "NotSupported"
                // both map to 2.
                byte? code = MicroNodeText.ToLower(result.Replace("_", "", StringComparison.Ordinal)) switch
                {
                    "ok" => 0, "rejected" => 1, "notsupported" => 2, "timeout" => 3, _ => null };
                if (code is null) { error = "invalid_ack_result"; return false; }
                AppendUInt32(body, (uint)ackSequence); body.Add(code.Value); break;
            }
            case MicroNodeFrameKind.Error:
            {
                if (!TryReadInteger(payload, "errorCode", 0, ushort.MaxValue, out ulong code) || !UeJson.TryGetStringField(payload, "errorMessage", out string message)) { error = "invalid_error"; return false; }
                // The 64-byte limit counts UTF-8 bytes, not chars, so multi-byte characters reduce
                // how many fit. The length is written as a single prefix byte.
                byte[] messageBytes = Encoding.UTF8.GetBytes(message);
                if (messageBytes.Length > 64) { error = "error_message_too_long"; return false; }
                AppendUInt16(body, (ushort)code); body.Add((byte)messageBytes.Length); body.AddRange(messageBytes); break;
            }
            default: error = "unsupported_frame_kind"; return false;
        }
        // Wraps the fresh array without copying it. This is safe because the array is never
        // referenced again.
        bytes = System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray(body.ToArray());
        return true;
    }

    /// <summary>
    /// Fails for a missing field, a non-array value or more than maxBytes items. Each item must
    /// coerce to a whole number from 0 to 255, and the list is cleared on the first bad item.
    /// </summary>
    private static bool ParseByteArray(JsonElement obj, string name, int maxBytes, out List<byte> values)
    {
        values = new();
        if (!UeJson.TryGetField(obj, name, out JsonElement element) || element.ValueKind != JsonValueKind.Array || element.GetArrayLength() > maxBytes) return false;
        foreach (JsonElement item in element.EnumerateArray())
        {
            if (!UeJson.TryGetNumber(item, out double number) || !double.IsFinite(number) || number < 0 || number > 255 || Math.Floor(number) != number) { values.Clear(); return false; }
            values.Add((byte)number);
        }
        return true;
    }

    /// <summary>
    /// Accepts one to four characters after trimming, with an optional 0x or 0X prefix. The digits
    /// are folded four bits at a time.
    /// </summary>
    private static bool ParseCrc(string text, out ushort crc)
    {
        crc = 0; string trimmed = MicroNodeText.TrimStartAndEnd(text);
        if (trimmed.Length >= 2 && trimmed[0] == '0' && (trimmed[1] == 'x' || trimmed[1] == 'X')) trimmed = trimmed[2..];
        if (trimmed.Length == 0 || trimmed.Length > 4) return false;
        uint value = 0;
        foreach (char character in trimmed) value = (value << 4) | (uint)HexDigit(character);
        crc = (ushort)value; return true;
    }

    private static int HexDigit(char character) => character switch
    { >= '0' and <= '9' => character - '0', >= 'a' and <= 'f' => character + 10 - 'a', >= 'A' and <= 'F' => character + 10 - 'A', _ => 0 };
    /// <summary>
    /// Both helpers write the least significant byte first.
    /// </summary>
    private static void AppendUInt16(List<byte> output, ushort value) { output.Add((byte)value); output.Add((byte)(value >> 8)); }
    private static void AppendUInt32(List<byte> output, uint value) { for (int shift = 0; shift < 32; shift += 8) output.Add((byte)(value >> shift)); }

    private static class UeJson
    {
        /// <summary>
        /// Names match case-insensitively. The loop runs over every property, so when a name is
        /// repeated the last occurrence wins.
        /// </summary>
        internal static bool TryGetField(JsonElement obj, string name, out JsonElement value)
        {
            value = default; bool found = false;
            if (obj.ValueKind != JsonValueKind.Object) return false;
            foreach (JsonProperty property in obj.EnumerateObject())
                if (MicroNodeText.EqualsIgnoreCase(property.Name, name)) { value = property.Value; found = true; }
            return found;
        }

        internal static bool TryGetNumberField(JsonElement obj, string name, out double value)
        {
            value = 0; return TryGetField(obj, name, out JsonElement field) && TryGetNumber(field, out value);
        }

        internal static bool TryGetStringField(JsonElement obj, string name, out string value)
        {
            value = ""; return TryGetField(obj, name, out JsonElement field) && TryGetString(field, out value);
        }

        internal static bool TryGetObjectField(JsonElement obj, string name, out JsonElement value) =>
            TryGetField(obj, name, out value) && value.ValueKind == JsonValueKind.Object;

        /// <summary>
        /// Numbers that do not fit in a double are mapped to positive or negative infinity rather
        /// than failing, so callers must check double.IsFinite. Strings count only when IsNumeric
        /// accepts them. true and false coerce to 1 and 0.
        /// </summary>
        internal static bool TryGetNumber(JsonElement value, out double number)
        {
            number = 0;
            switch (value.ValueKind)
            {
                case JsonValueKind.Number:
                    if (!value.TryGetDouble(out number)) number = value.GetRawText().StartsWith('-') ? double.NegativeInfinity : double.PositiveInfinity;
                    return true;
                case JsonValueKind.String:
                    string text = value.GetString() ?? "";
                    if (!IsNumeric(text)) return false;
                    number = Atod(text); return true;
                case JsonValueKind.True: number = 1; return true;
                case JsonValueKind.False: number = 0; return true;
                default: return false;
            }
        }

        /// <summary>
        /// Non-string scalars are turned into text, so "addr": 12 reads as "12" and a true kind
        /// reads as "true".
        /// </summary>
        internal static bool TryGetString(JsonElement value, out string text)
        {
            text = "";
            switch (value.ValueKind)
            {
                case JsonValueKind.String: text = value.GetString() ?? ""; return true;
                case JsonValueKind.Number: TryGetNumber(value, out double number); text = SanitizeFloat(number); return true;
                case JsonValueKind.True: text = "true"; return true;
                case JsonValueKind.False: text = "false"; return true;
                default: return false;
            }
        }

        /// <summary>
        /// Allows an optional sign, ASCII digits and at most one decimal point, and stops at the
        /// first NUL char. Because no digit is required, "+", "-" and "." all pass; Atod maps them
        /// to zero.
        /// </summary>
        internal static bool IsNumeric(string text)
        {
            if (text.Length == 0) return false;
            int index = text[0] is '+' or '-' ? 1 : 0; bool decimalPoint = false;
            for (; index < text.Length && text[index] != 0; ++index)
            {
                if (text[index] == '.') { if (decimalPoint) return false; decimalPoint = true; continue; }
                if (!char.IsAsciiDigit(text[index])) return false;
            }
            return true;
        }

        /// <summary>
        /// Ignores everything from the first NUL on. When no digit remains it returns zero, keeping
        /// the sign, so "-." gives -0.0.
        /// </summary>
        internal static double Atod(string text)
        {
            int terminator = text.IndexOf('\0', StringComparison.Ordinal); string value = terminator >= 0 ? text[..terminator] : text;
            if (!value.TrimStart('+', '-').Any(char.IsAsciiDigit)) return value.StartsWith('-') ? -0.0 : 0.0;
            return double.Parse(value, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads an optional sign and then leading digits, stopping at the first non-digit. The
        /// running value is capped at 2^31 so long input cannot overflow, and the result is clamped
        /// to the int range. For example, "-99999999999" gives int.MinValue and "12ab" gives 12.
        /// </summary>
        internal static long Atoi(string text)
        {
            int index = 0; bool negative = false;
            if (index < text.Length && text[index] is '+' or '-') { negative = text[index] == '-'; ++index; }
            const long ceiling = 2147483648L; long result = 0;
            while (index < text.Length && char.IsAsciiDigit(text[index])) { result = result * 10 + (text[index] - '0'); if (result > ceiling) result = ceiling; ++index; }
            result = negative ? -result : result;
            return Math.Clamp(result, int.MinValue, int.MaxValue);
        }

        /// <summary>
        /// Negative zero compares equal to zero, so the assignment replaces it with positive zero.
        /// NaN and infinities get fixed words. Other values are rounded to six decimals and
        /// trailing zeros are trimmed, so 12 gives "12" and 0.1234567 gives "0.123457".
        /// </summary>
        internal static string SanitizeFloat(double value)
        {
            if (value == 0) value = 0;
            if (double.IsNaN(value)) return "nan";
            if (double.IsInfinity(value)) return value > 0 ? "inf" : "-inf";
            string text = value.ToString("F6", System.Globalization.CultureInfo.InvariantCulture).TrimEnd('0');
            return text.EndsWith('.') ? text[..^1] : text;
        }
    }
}
