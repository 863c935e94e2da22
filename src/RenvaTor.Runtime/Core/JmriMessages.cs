using System.Buffers;
using System.Globalization;
using System.Text.Json;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

// The codecs for the JMRI JSON protocol. A JMRI message is a JSON object with a type, a data body
// and a short id.
//
// Protocol v5 is a connection conversation. The server greets first; the client replies with a
// hello carrying its version; thereafter both sides exchange heartbeats. This codec names the
// bytes and refuses the malformed ones; the driver above decides what to do with them.
internal static class JmriMessages
{
    // ---- Vocabulary ----

    internal const string Version = "v5";
    internal const int VersionMajor = 5;

    internal const string TypeHello = "hello";
    internal const string TypePing = "ping";
    internal const string TypePong = "pong";
    internal const string TypeGoodbye = "goodbye";
    internal const string TypeError = "error";
    internal const string TypeList = "list";
    internal const string TypePower = "power";
    internal const string TypeSensor = "sensor";
    internal const string TypeTurnout = "turnout";
    internal const string TypeThrottle = "throttle";

    internal const string MethodGet = "get";
    internal const string MethodPost = "post";
    internal const string MethodList = "list";

    // The states are the protocol's own numbers: 2 is on/closed/active, 4 is off/thrown/inactive,
    // 8 is inconsistent.
    internal const int StateUnknown = 0;
    internal const int StateOnClosedActive = 2;
    internal const int StateOffThrownInactive = 4;
    internal const int StateInconsistentOrIdle = 8;

    // The seam speed is 0..128 where 1 is emergency stop; JMRI's wire speed is 0..1 or the
    // emergency value -1, so wire = (speed - 1) / 127.
    internal const int EmergencyStopSpeed = 1;
    internal const int MaximumSpeed = 128;

    // Locomotives 1..9999 and accessories 1..2044.
    internal const int MinimumLocomotiveAddress = 1;
    internal const int MaximumLocomotiveAddress = 9999;
    internal const int MaximumFunction = 28;
    internal const int MinimumAccessoryAddress = 1;
    internal const int MaximumAccessoryAddress = 2044;

    // Refusal codes the driver reports.
    internal const string ServerNotIdentified = "jmri_server_not_identified";
    internal const string VersionUnsupported = "jmri_version_unsupported";
    internal const string MessageMalformed = "jmri_message_malformed";
    internal const string RequestRefused = "jmri_request_refused";
    internal const string HeartbeatMissed = "jmri_heartbeat_missed";
    internal const string ThrottleHeldElsewhere = "jmri_throttle_held_elsewhere";
    internal const string PrefixUnknown = "jmri_system_prefix_unknown";
    internal const string TransportNotMessageFramed = "jmri_transport_not_message_framed";

    // ---- Addressing ----

    internal const char SensorLetter = 'S';
    internal const char TurnoutLetter = 'T';

    // Feedback modes under which a turnout reports its points: one sensor (16) or two sensors (32).
    internal const int FeedbackOneSensor = 16;
    internal const int FeedbackTwoSensor = 32;

    // A system connection prefix is an upper-case ASCII letter followed only by decimal digits,
    // at most eight characters and never empty. `C` and `M1` are prefixes; `1abc`, `cs` and `CS`
    // are not.
    internal static bool IsSystemPrefix(string prefix)
    {
        if (prefix is null)
        {
            return false;
        }

        var length = prefix.Length;
        // The first-character test is on the raw char, so only 'A'..'Z' pass; lower case and
        // non-ASCII letters are refused.
        if (length < 1 || length > 8 || prefix[0] is < 'A' or > 'Z')
        {
            return false;
        }

        // Skip(1) of a one-character prefix is empty and All is true on an empty sequence, so a
        // lone letter such as `C` passes. char.IsAsciiDigit rejects non-ASCII digits that
        // char.IsDigit would accept.
        return prefix.Skip(1).All(char.IsAsciiDigit);
    }

    internal static string? SensorName(string prefix, int address)
    {
        return IsSystemPrefix(prefix) && address >= 1 ? prefix + SensorLetter + address.ToString(CultureInfo.InvariantCulture) : null;
    }

    internal static string? TurnoutName(string prefix, int address)
    {
        return IsSystemPrefix(prefix) && address is >= MinimumAccessoryAddress and <= MaximumAccessoryAddress ? prefix + TurnoutLetter + address.ToString(CultureInfo.InvariantCulture) : null;
    }

    internal static int SensorAddress(string prefix, string name)
    {
        // Sensors have no accessory ceiling.
        return Address(prefix, name, SensorLetter, int.MaxValue);
    }

    internal static int TurnoutAddress(string prefix, string name)
    {
        return Address(prefix, name, TurnoutLetter, MaximumAccessoryAddress);
    }

    private static int Address(string prefix, string? name, char letter, int ceiling)
    {
        // The length test guarantees at least one character after the letter, so digits[0] below
        // is always in range. Every refusal returns 0, which is never a valid address.
        if (!IsSystemPrefix(prefix) || name is null || name.Length <= prefix.Length + 1)
        {
            return 0;
        }

        if (!name.StartsWith(prefix, StringComparison.Ordinal) || name[prefix.Length] != letter)
        {
            return 0;
        }

        var digits = name.AsSpan(prefix.Length + 1);
        // At most nine digits, so int.Parse cannot overflow (999999999 fits in an int). A leading
        // zero is refused so that only the exact form SensorName or TurnoutName produces is
        // accepted: "CT07" yields 0, "CT7" yields 7.
        if (digits.Length > 9 || digits[0] == '0')
        {
            return 0;
        }

        foreach (var character in digits)
        {
            if (!char.IsAsciiDigit(character))
            {
                return 0;
            }
        }

        var address = int.Parse(digits, CultureInfo.InvariantCulture);
        return address is >= 1 && address <= ceiling ? address : 0;
    }

    // ---- Speed conversions ----

    // Convert the 0..128 seam speed (1 is emergency stop) into JMRI's 0..1 float or -1.
    internal static double WireSpeed(int speed128)
    {
        // Worked numbers: 0 or below sends 0, 1 sends -1, 2 sends 1/127 (about 0.0079), 65 sends
        // 0.5 and 128 sends 1.0. Values above 128 are capped at 1.0. SeamSpeed maps each of these
        // back to the same grid value.
        return speed128 <= 0
            ? 0
            : speed128 == EmergencyStopSpeed
                ? -1
                : (Math.Min(speed128, MaximumSpeed) - 1) / 127.0;
    }

    // Convert a JMRI 0..1 float (or -1 for e-stop, NaN for unknown) back into the
    // 0..128 grid the acquire driver stores. Values that round to 1 (the
    // emergency-stop slot) are remapped to 2 so an ordinary commanded speed can
    // never decode as an emergency stop.
    internal static int SeamSpeed(double wire)
    {
        // Worked numbers: wire 0.5 gives round(63.5) = 64, plus 1 is 65; wire 1.0 gives 128; a
        // tiny positive wire such as 0.001 rounds to 0, plus 1 is 1, and the clamp lifts it to 2
        // so it cannot read as emergency stop. Any negative wire, not only -1, decodes as
        // emergency stop.
        return double.IsNaN(wire)
            ? 0
            : wire < 0
                ? EmergencyStopSpeed
                : wire <= 0
                    ? 0
                    : Math.Clamp((int)Math.Round(wire * 127, MidpointRounding.AwayFromZero) + 1, 2, MaximumSpeed);
    }

    // ---- Sent messages ----

    // A v5 hello carries only the client version.
    internal static byte[] Hello(int id)
    {
        return Write(TypeHello, id, null, static data => data.WriteString("version", Version));
    }

    internal static byte[] Ping(int id) => Write(TypePing, id, null, null);

    internal static byte[] Goodbye() => Write(TypeGoodbye, 0, null, null);

    internal static byte[] PowerRead(string prefix, int id)
    {
        return Write(TypePower, id, MethodGet, data => Prefix(data, prefix));
    }

    internal static byte[] PowerWrite(string prefix, bool on, int id)
    {
        return Write(TypePower, id, MethodPost, data =>
        {
            Prefix(data, prefix);
            data.WriteNumber("state", on ? StateOnClosedActive : StateOffThrownInactive);
        });
    }

    internal static byte[] List(string type, int id) => Write(type, id, MethodList, null);

    internal static byte[]? Read(string type, string? name, int id)
    {
        // A null or empty name produces no message at all; callers must handle the null.
        return name is { Length: > 0 } ? Write(type, id, MethodGet, data => data.WriteString("name", name)) : null;
    }

    internal static byte[]? TurnoutWrite(string? name, bool thrown, int id)
    {
        return name is { Length: > 0 } ? Write(TypeTurnout, id, MethodPost, data =>
        {
            data.WriteString("name", name);
            // Thrown maps to 4 and not thrown (closed) to 2, the inverse order of the boolean.
            data.WriteNumber("state", thrown ? StateOffThrownInactive : StateOnClosedActive);
        }) : null;
    }

    /// <summary>
    /// Every throttle message for one address uses this same name, so acquire, drive, function,
    /// stop, release and status all refer to the same server throttle.
    /// </summary>
    internal static string ThrottleName(int address) => "RSP-" + address.ToString(CultureInfo.InvariantCulture);

    internal static byte[]? ThrottleAcquire(int address, string? prefix, int id)
    {
        return address is >= MinimumLocomotiveAddress and <= MaximumLocomotiveAddress ? Write(TypeThrottle, id, null, data =>
        {
            data.WriteString("name", ThrottleName(address));
            data.WriteNumber("address", address);
            Prefix(data, prefix);
        }) : null;
    }

    internal static byte[]? ThrottleDrive(int address, int speed128, bool forward, int id)
    {
        // Speed 1 is sent as -1 without the eStop key; only ThrottleStop and
        // ThrottleAcquireAndStop add that key.
        return address is <= 0 or > MaximumLocomotiveAddress || speed128 is < 0 or > MaximumSpeed
                      ? null
                      : Write(TypeThrottle, id, null, data =>
                      {
                          data.WriteString("name", ThrottleName(address));
                          data.WriteBoolean("forward", forward);
                          data.WriteNumber("speed", WireSpeed(speed128));
                      });
    }

    internal static byte[]? ThrottleFunction(int address, int function, bool on, int id)
    {
        return address is <= 0 or > MaximumLocomotiveAddress || function is < 0 or > MaximumFunction
                      ? null
                      : Write(TypeThrottle, id, null, data =>
                      {
                          data.WriteString("name", ThrottleName(address));
                          data.WriteBoolean("F" + function.ToString(CultureInfo.InvariantCulture), on);
                      });
    }

    // Emergency stop sends the explicit eStop key together with the emergency speed -1.
    internal static byte[]? ThrottleStop(int address, int id)
    {
        return address is < 1 or > MaximumLocomotiveAddress
                      ? null
                      : Write(TypeThrottle, id, null, data =>
                      {
                          data.WriteString("name", ThrottleName(address));
                          // eStop and release are written as JSON null; the key's presence carries
                          // the meaning, not its value.
                          data.WriteNull("eStop");
                          data.WriteNumber("speed", -1);
                      });
    }

    internal static byte[]? ThrottleAcquireAndStop(int address, string? prefix, int id)
    {
        return address is >= MinimumLocomotiveAddress and <= MaximumLocomotiveAddress ? Write(TypeThrottle, id, null, data =>
        {
            data.WriteString("name", ThrottleName(address));
            data.WriteNumber("address", address);
            Prefix(data, prefix);
            data.WriteNull("eStop");
            data.WriteNumber("speed", -1);
        }) : null;
    }

    internal static byte[]? ThrottleRelease(int address, int id)
    {
        return address is >= MinimumLocomotiveAddress and <= MaximumLocomotiveAddress ? Write(TypeThrottle, id, null, data =>
        {
            data.WriteString("name", ThrottleName(address));
            data.WriteNull("release");
        }) : null;
    }

    internal static byte[]? ThrottleStatus(int address, int id)
    {
        return address is >= MinimumLocomotiveAddress and <= MaximumLocomotiveAddress ? Write(TypeThrottle, id, null, data =>
        {
            data.WriteString("name", ThrottleName(address));
            data.WriteNull("status");
        }) : null;
    }

    // ---- Receive ----

    // One decoded message: its type, its data body (as a JSON element, so the driver reads whatever
    // it needs), and the id echoed so a reply can be matched to the command that caused it.
    internal readonly record struct JmriInbound(string Type, JsonElement Data, int Id);

    // A receive can carry several messages (a list reply) or one. IsList records which, so the
    // difference between "here is the list" and "here is one change" is never guessed at.
    internal sealed record JmriFrame(bool IsList, int Id, IReadOnlyList<JmriInbound> Messages);

    // Returns null when the payload is not valid JSON or not an object with the envelope's
    // required shape.
    internal static JmriFrame? Parse(ReadOnlySpan<byte> message)
    {
        JsonDocument document;
        try
        {
            // Invalid JSON is caught and returns null instead of throwing to the caller.
            document = JsonDocument.Parse(message.ToArray());
        }
        catch (JsonException)
        {
            return null;
        }

        var root = document.RootElement;
        // The array check comes before the object check because a bare array is a valid list
        // reply, while any other non-object root is refused.
        if (root.ValueKind == JsonValueKind.Array)
        {
            // A bare array, including an empty one, is the protocol's list shape.
            return Elements(root, list: true, id: 0);
        }

        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (!root.TryGetProperty("type", out var typeElement) || typeElement.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        // A missing, non-numeric or out-of-range id reads as 0, the same value Write uses to mean
        // "no id", so such a reply matches no command.
        var id = root.TryGetProperty("id", out var idElement) && idElement.ValueKind == JsonValueKind.Number && idElement.TryGetInt32(out var parsedId) ? parsedId : 0;
        // Without a data key this is the default JsonElement, whose ValueKind is Undefined; every
        // Read* helper checks for Object and falls back to its empty result.
        var data = root.TryGetProperty("data", out var dataElement) ? dataElement : default;

        // A list reply is an envelope of "list" whose data is an array of messages, each carrying its
        // own type.
        return typeElement.GetString() == TypeList && data.ValueKind == JsonValueKind.Array
            ? Elements(data, list: true, id)
            : new JmriFrame(false, id, [new JmriInbound(typeElement.GetString() ?? "", data, id)]);
    }

    // A JSON list is still one command/reply, so its order must survive to the driver. Each entry may
    // repeat the id or rely on the envelope's id; an empty array is a valid reply, not malformed JSON.
    private static JmriFrame? Elements(JsonElement array, bool list, int id)
    {
        var messages = new List<JmriInbound>();
        foreach (var entry in array.EnumerateArray())
        {
            // One malformed entry rejects the whole frame rather than dropping that entry, so the
            // driver never sees a partial list with gaps.
            if (entry.ValueKind != JsonValueKind.Object || !entry.TryGetProperty("type", out var typeElement) || typeElement.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            // An entry without its own usable id inherits the envelope id; for a bare array that
            // id is 0.
            var itemId = entry.TryGetProperty("id", out var itemIdElement) && itemIdElement.ValueKind == JsonValueKind.Number && itemIdElement.TryGetInt32(out var parsedId) ? parsedId : id;
            messages.Add(new JmriInbound(typeElement.GetString() ?? "", entry.TryGetProperty("data", out var itemData) ? itemData : default, itemId));
        }

        return new JmriFrame(list, id, messages);
    }

    // A server greeting; missing text fields read as empty and a missing heartbeat as 0.
    internal readonly record struct JmriHello(string Application, string Protocol, string Version, int Heartbeat, string Railroad, string Node, string Profile);

    internal static JmriHello? ReadHello(JsonElement data)
    {
        return data.ValueKind != JsonValueKind.Object
            ? null
            : new JmriHello(
                Text(data, "JMRI"), Text(data, "json"), Text(data, "version"),
                data.TryGetProperty("heartbeat", out var hb) && hb.ValueKind == JsonValueKind.Number && hb.TryGetInt32(out var h) ? h : 0,
                Text(data, "railroad"), Text(data, "node"), Text(data, "activeProfile"));
    }

    // A concrete version is the primary fact; without one, the protocol's major number is
    // accepted as a fallback.
    internal static bool IsSupported(JmriHello hello)
    {
        // An exact version string wins outright: "v5" passes, while "v5.1" or "5" does not. Only
        // when the version is empty is the protocol's major part compared, so a protocol of "5.2"
        // passes through Split('.')[0] == "5".
        return hello.Version.Length > 0
            ? hello.Version == Version
            : hello.Protocol.Length > 0 && hello.Protocol.Split('.')[0] == VersionMajor.ToString(CultureInfo.InvariantCulture);
    }

    internal static bool IsIdentified(JmriHello hello)
    {
        // Any one of the three fields being non-empty is enough; railroad, node and profile alone
        // do not identify a server.
        return hello.Application.Length > 0 || hello.Protocol.Length > 0 || hello.Version.Length > 0;
    }

    internal readonly record struct JmriError(int Code, string Message);

    internal static JmriError ReadError(JsonElement data)
    {
        // A non-object body yields code 0 and an empty message rather than null, so the caller
        // always gets an error value to report.
        return data.ValueKind != JsonValueKind.Object
            ? new JmriError(0, "")
            : new JmriError(data.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.Number && code.TryGetInt32(out var c) ? c : 0, Text(data, "message"));
    }

    // on / off / unknown for the state-bearing messages.
    internal static bool? ReadPower(JsonElement data)
    {
        return State(data) switch
        {
            StateOnClosedActive => true,
            StateOffThrownInactive => false,
            _ => null,
        };
    }

    internal static bool? ReadSensor(JsonElement data)
    {
        return State(data) switch
        {
            StateOnClosedActive => true,
            StateOffThrownInactive => false,
            _ => null,
        };
    }

    internal static TurnoutPosition? ReadTurnout(JsonElement data)
    {
        return State(data) switch
        {
            StateOnClosedActive => TurnoutPosition.Normal,
            StateOffThrownInactive => TurnoutPosition.Reverse,
            _ => null,
        };
    }

    // True when the turnout's feedback mode reports its points through one or two sensors.
    internal static bool ReportsPoints(JsonElement data)
    {
        // An exact match is required, not a bit test, so a mode that combines 16 or 32 with other
        // bits reports false.
        return data.ValueKind == JsonValueKind.Object
               && data.TryGetProperty("feedbackMode", out var mode)
               && mode.ValueKind == JsonValueKind.Number
               && mode.TryGetInt32(out var bitmask)
               && (bitmask == FeedbackOneSensor || bitmask == FeedbackTwoSensor);
    }

    internal static TurnoutPosition? ReadReportedPoints(JsonElement data)
    {
        var position = ReadTurnout(data);
        // An inconsistent state (8) reads as Moving only when the state is neither 2 nor 4; any
        // other number, or no state, gives null.
        return position is not null ? position : State(data) == StateInconsistentOrIdle ? TurnoutPosition.Moving : null;
    }

    internal static string ReadName(JsonElement data) => Text(data, "name");

    internal readonly record struct JmriThrottleReport(string Name, int? Address, int? Speed, bool? Forward, uint Functions, uint FunctionsKnown, int? Clients, int? SpeedSteps, bool Released);

    internal static JmriThrottleReport ReadThrottle(JsonElement data)
    {
        if (data.ValueKind != JsonValueKind.Object)
        {
            return new JmriThrottleReport("", null, null, null, 0, 0, null, null, false);
        }

        var name = Text(data, "name");
        if (name.Length == 0)
        {
            // Some replies carry the throttle name under the "throttle" key rather than "name", so
            // that key is tried when "name" is empty.
            name = Text(data, TypeThrottle);
        }

        int? address = data.TryGetProperty("address", out var addressElement) && addressElement.ValueKind == JsonValueKind.Number && addressElement.TryGetInt32(out var a) ? a : null;
        // Speed is converted back to the 0..128 grid here, so Speed in the report is never a raw
        // wire value.
        int? speed = data.TryGetProperty("speed", out var speedElement) && speedElement.ValueKind == JsonValueKind.Number && speedElement.TryGetDouble(out var s) ? SeamSpeed(s) : null;
        bool? forward = data.TryGetProperty("forward", out var forwardElement) && forwardElement.ValueKind is JsonValueKind.True or JsonValueKind.False ? forwardElement.GetBoolean() : null;
        int? clients = data.TryGetProperty("clients", out var clientsElement) && clientsElement.ValueKind == JsonValueKind.Number && clientsElement.TryGetInt32(out var c) ? c : null;
        int? speedSteps = data.TryGetProperty("speedSteps", out var stepsElement) && stepsElement.ValueKind == JsonValueKind.Number && stepsElement.TryGetInt32(out var steps) ? steps : null;

        // Every function key the message actually carried. Absence is not false: a message
        // describes only the state it knows, so known and set bits are kept apart.
        uint functions = 0;
        uint functionsKnown = 0;
        // Functions F0..F28 need 29 bits, which fits in a uint; bit i stands for function Fi. A
        // key with a non-boolean value counts as unknown, not as off.
        for (int i = 0; i <= MaximumFunction; i++)
        {
            if (data.TryGetProperty("F" + i.ToString(CultureInfo.InvariantCulture), out var fx) && fx.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                functionsKnown |= 1u << i;
                if (fx.GetBoolean())
                {
                    functions |= 1u << i;
                }
            }
        }

        // Released is true whenever a release key is present, whatever its value.
        return new JmriThrottleReport(name, address, speed, forward, functions, functionsKnown, clients, speedSteps, data.TryGetProperty("release", out _));
    }

    // ---- Helpers ----

    private static int State(JsonElement data)
    {
        return data.ValueKind == JsonValueKind.Object
               && data.TryGetProperty("state", out var state)
               && state.ValueKind == JsonValueKind.Number
               && state.TryGetInt32(out var value)
            ? value
            : StateUnknown;
    }

    private static string Text(JsonElement data, string key)
    {
        return data.ValueKind == JsonValueKind.Object
               && data.TryGetProperty(key, out var value)
               && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";
    }

    // ---- Encoding ----

    private static void Prefix(Utf8JsonWriter data, string? prefix)
    {
        // An invalid or null prefix is silently omitted, so the message still goes out without a
        // prefix rather than being refused.
        if (IsSystemPrefix(prefix))
        {
            data.WriteString("prefix", prefix);
        }
    }

    // Built once per message with a Utf8JsonWriter into a small buffer rather than into a string.
    private static byte[] Write(string type, int id, string? method, Action<Utf8JsonWriter>? data)
    {
        var buffer = new ArrayBufferWriter<byte>(256);
        // With validation on, a callback that writes an unbalanced or invalid structure throws
        // here instead of producing a malformed message.
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { SkipValidation = false }))
        {
            writer.WriteStartObject();
            writer.WriteString("type", type);
            if (method is not null)
            {
                writer.WriteString("method", method);
            }

            // The callback always writes inside a "data" object; a null callback omits the data
            // key rather than sending an empty object.
            if (data is not null)
            {
                writer.WriteStartObject("data");
                data(writer);
                writer.WriteEndObject();
            }

            // An id of 0 or below is left out entirely. Goodbye passes 0 and so never carries an
            // id.
            if (id > 0)
            {
                writer.WriteNumber("id", id);
            }

            writer.WriteEndObject();
        }

        // ToArray copies the written bytes, so the returned array does not share storage with the
        // writer's buffer.
        return buffer.WrittenSpan.ToArray();
    }
}
