/*
 * Turns a stored hardware connection row into a validated, normalised transport endpoint, and
 * compares endpoints for clashes over a physical line. From looks up the driver family's default
 * kind, baud and port. It then reads either the JSON driver config (kind, device or host, family
 * options, turnout settings) or, when that is blank, the legacy connection string or port text.
 * Both paths end in one shared validation block before the record is built. CanonicalSerialDevice
 * gives each serial device one spelling, so SamePhysicalTransport can tell when two endpoints
 * would open the same serial line, network address, listener port or virtual wire. Refusals are
 * InvalidDataExceptions carrying short code strings.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Positional members hold the resolved transport: Protocol is the normalised family code, and Kind
/// is one of the transport kinds in the Defaults table (never SerialOrTcp once built). SerialDevice
/// is set only for Serial kind, and Host and Port only for network kinds. Unused members stay empty
/// or zero.
/// </summary>
internal sealed record HardwareTransportEndpoint(
    string Protocol,
    string Kind,
    string SerialDevice,
    int BaudRate,
    string Host,
    int Port)
{
    /// <summary>
    /// Bounds for the simulator profile, applied through Clamp. An explicit value above the maximum
    /// or below zero is refused, and one from zero up to the minimum is raised to the minimum. The
    /// interval range runs from 500 ms to one hour.
    /// </summary>
    internal const int DefaultSimulatedBlocks = 8;
    internal const int MinimumSimulatedBlocks = 2;
    internal const int MaximumSimulatedBlocks = 2048;
    internal const int DefaultSimulatedTurnouts = 4;
    internal const int MinimumSimulatedTurnouts = 1;
    internal const int MaximumSimulatedTurnouts = 2048;
    internal const int DefaultSimulatedIntervalMilliseconds = 3000;
    internal const int MinimumSimulatedIntervalMilliseconds = 500;
    internal const int MaximumSimulatedIntervalMilliseconds = 3_600_000;
    // Supervisor-loadable simulator profile (never a secret).
    internal int SimulatedBlocks { get; init; } = DefaultSimulatedBlocks;
    internal int SimulatedTurnouts { get; init; } = DefaultSimulatedTurnouts;
    internal int SimulatedIntervalMilliseconds { get; init; } = DefaultSimulatedIntervalMilliseconds;
    /// <summary>
    /// Per-family defaults keyed by the normalised driver code: the transport kind, a default baud,
    /// and a default port. A zero means the field does not apply to that kind. From indexes this
    /// table directly, so a family code missing here throws KeyNotFoundException.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (string Kind, int Baud, int Port)> Defaults =
        new Dictionary<string, (string Kind, int Baud, int Port)>(StringComparer.Ordinal)
        {
            ["Z21"] = ("Udp", 0, 21105),
            ["LOCONET"] = ("Serial", 57600, 0),
            ["NCE"] = ("Serial", 9600, 0),
            ["DCC_EX"] = ("SerialOrTcp", 115200, 2560),
            ["XPRESSNET"] = ("Serial", 57600, 0),
            ["ESU"] = ("Tcp", 0, 15471),
            ["MAERKLIN"] = ("Tcp", 0, 15731),
            ["LCC"] = ("Tcp", 0, 12021),
            ["EASYDCC"] = ("Serial", 9600, 0),
            ["CBUS"] = ("Tcp", 0, 5550),
            ["SELECTRIX"] = ("Serial", 9600, 0),
            ["BIDIB"] = ("Serial", 115200, 0),
            ["WITHROTTLE"] = ("Tcp", 0, 12090),
            ["JMRI"] = ("WebSocket", 0, 12080),
            // A simulator needs no line or port.
            ["SIMULATOR"] = ("Virtual", 0, 0),
            ["SPROG"] = ("Serial", 9600, 0),
            ["HSI88"] = ("Serial", 9600, 0),
            ["LOCONET_BDL"] = ("Serial", 57600, 0),
            // MQTT client: the endpoint addresses a broker.
            ["MQTT"] = ("Mqtt", 0, 1883),
            ["BIDIB_FEEDBACK"] = ("Serial", 115200, 0)
        };

    /// <summary>
    /// Module counts for the three HSI88 buses. They are read only from JSON config and are checked
    /// by Hsi88Packets.ValidateChains in From. The legacy path leaves them at zero and still
    /// validates them.
    /// </summary>
    internal int Hsi88LeftModules { get; init; }
    internal int Hsi88MiddleModules { get; init; }
    internal int Hsi88RightModules { get; init; }
    // NCE AIUs are not discoverable, so the configured set comes from the
    // supervisor's setup. Never invented defaults.
    internal IReadOnlyList<int> AiuCabAddresses { get; init; } = Array.Empty<int>();
    /// <summary>
    /// XpressNet feedback-encoder addresses, 0 to 255, de-duplicated and sorted by
    /// ReadFeedbackEncoders. The list is empty unless the family is XPRESSNET on a JSON Serial
    /// config.
    /// </summary>
    internal IReadOnlyList<int> FeedbackEncoders { get; init; } = Array.Empty<int>();
    // Virtual-side wire name: the connection id of a Simulator config.
    // Empty when the config has no usable id.
    internal string VirtualWire { get; init; } = "";
    // JMRI active system prefix ("LI" in real turnout names "LIT7"). Empty
    // means JMRI decides.
    internal string JmriSystemPrefix { get; init; } = "";
    internal MarklinTrackProtocol MarklinTrackProtocol { get; init; }
    /// <summary>
    /// S88 module count for Märklin, accepted from 0 to 1024 in From.
    /// </summary>
    internal int MarklinS88Modules { get; init; }
    // S88 device identifier (hex text or number; 0 when not configured).
    internal uint MarklinS88Device { get; init; }
    // Supervisor-only operating parameter: the switch motion time.
    internal int MarklinSwitchTimeMilliseconds { get; init; } = 200;
    // Supervisor-owned turnout settling. Setup only.
    internal ConnectionTurnoutSettings Turnouts { get; init; } = ConnectionTurnoutSettings.Default;

    /// <summary>
    /// True only for HSI88 endpoints, which is also the only family whose baud From pins to 9600.
    /// </summary>
    internal bool SerialHardwareHandshake => Protocol == "HSI88";

    /// <summary>
    /// Builds a serial endpoint for the MICRO_NODE protocol without going through From or the
    /// Defaults table, which has no MICRO_NODE entry. Its baud floor of 1,200 is stricter than the
    /// floor of 1 that From applies.
    /// </summary>
    internal static HardwareTransportEndpoint MicroNodeSerial(string device, int baud)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(device);
        if (baud is < 1_200 or > 4_000_000)
        {
            throw new InvalidDataException("hardware_baud_invalid");
        }

        // The device is trimmed and then canonicalised, so a micro node and a configured
        // connection on one port compare equal in SamePhysicalTransport.
        return new HardwareTransportEndpoint(
            "MICRO_NODE",
            "Serial",
            CanonicalSerialDevice(device.Trim()),
            baud,
            "",
            0);
    }

    /// <summary>
    /// Builds the endpoint in three stages. It seeds values from the family defaults, overrides
    /// them from the JSON config or the legacy strings, and then runs the shared validation. All
    /// option locals start at their defaults, so fields that do not apply to the chosen family keep
    /// neutral values in the returned record.
    /// </summary>
    internal static HardwareTransportEndpoint From(HardwareConnectionConfiguration row)
    {
        var family = HardwareDriverCodes.Normalize(row.DriverType);
        var (kind, baud, port) = Defaults[family];
        var serialDevice = "";
        var host = "";
        var simulatedBlocks = DefaultSimulatedBlocks;
        var simulatedTurnouts = DefaultSimulatedTurnouts;
        var simulatedInterval = DefaultSimulatedIntervalMilliseconds;
        IReadOnlyList<int> aiuCabAddresses = Array.Empty<int>();
        IReadOnlyList<int> feedbackEncoders = Array.Empty<int>();
        var jmriSystemPrefix = "";
        var hsi88Left = 0;
        var hsi88Middle = 0;
        var hsi88Right = 0;
        var marklinProtocol = MarklinTrackProtocol.Motorola;
        var marklinS88Modules = 0;
        uint marklinS88Device = 0;
        var marklinSwitchMilliseconds = 200;
        var turnoutSettings = ConnectionTurnoutSettings.Default;
        // A non-blank DriverConfig takes over completely. ConnectionString, Port and BaudRate on
        // the row are then ignored.
        if (!string.IsNullOrWhiteSpace(row.DriverConfig))
        {
            var json = RuntimeDefinitionJson.Parse(
                Encoding.UTF8.GetBytes(row.DriverConfig ?? ""),
                1048576);
            // The JSON must name a kind. SerialOrTcp is never accepted as a concrete value. Any
            // other kind must match the family default, except that a SerialOrTcp family may pick
            // Serial or Tcp. For example, DCC_EX with "Tcp" passes, but Z21 with "Tcp" is refused.
            var defaultKind = kind;
            kind = RuntimeDefinitionJson.Text(json, "kind", "", true);
            if (kind == "SerialOrTcp"
                || (kind != defaultKind && !(defaultKind == "SerialOrTcp" && kind is "Serial" or "Tcp")))
            {
                throw new InvalidDataException("hardware_transport_kind_invalid");
            }

            if (kind == "Serial")
            {
                serialDevice = RuntimeDefinitionJson.Text(json, "port", "", true).Trim();
                // A baud of 0 or an absent baud keeps the family default, for example 57600 for
                // LOCONET. A negative value is refused here, and the final range check runs below.
                var explicitBaud = RuntimeDefinitionJson.Number(json, "baud", 0);
                if (explicitBaud < 0)
                {
                    throw new InvalidDataException("hardware_baud_invalid");
                }

                if (explicitBaud > 0)
                {
                    baud = explicitBaud;
                }

                // The NCE AIU and XpressNet encoder lists are read only when the chosen kind is
                // Serial.
                if (family == "NCE")
                {
                    aiuCabAddresses = ReadAiuCabAddresses(json);
                }

                if (family == "XPRESSNET")
                {
                    feedbackEncoders = ReadFeedbackEncoders(json);
                }

                if (family == "HSI88")
                {
                    // Per-bus module counts; validated with the endpoint below.
                    hsi88Left = RuntimeDefinitionJson.Number(json, "leftModules", 0);
                    hsi88Middle = RuntimeDefinitionJson.Number(json, "middleModules", 0);
                    hsi88Right = RuntimeDefinitionJson.Number(json, "rightModules", 0);
                }
            }
            else if (kind == "Virtual")
            {
                // Supervisor-authored simulator profile; absent fields keep the
                // historical 8-block / 4-turnout / 3 s defaults.
                simulatedBlocks = Clamp(
                    RuntimeDefinitionJson.Number(json, "blocks", DefaultSimulatedBlocks),
                    MinimumSimulatedBlocks,
                    MaximumSimulatedBlocks,
                    "hardware_simulator_blocks_invalid");
                // Each simulator value goes through Clamp. For example, turnouts 0 becomes 1,
                // blocks 1 becomes 2, and an interval of 4,000,000 is refused.
                simulatedTurnouts = Clamp(
                    RuntimeDefinitionJson.Number(json, "turnouts", DefaultSimulatedTurnouts),
                    MinimumSimulatedTurnouts,
                    MaximumSimulatedTurnouts,
                    "hardware_simulator_turnouts_invalid");
                simulatedInterval = Clamp(
                    RuntimeDefinitionJson.Number(json, "intervalMilliseconds", DefaultSimulatedIntervalMilliseconds),
                    MinimumSimulatedIntervalMilliseconds,
                    MaximumSimulatedIntervalMilliseconds,
                    "hardware_simulator_interval_invalid");
            }
            else
            {
                // Network kinds read "host" and "port". MQTT reads "broker" and "brokerPort"
                // instead. An explicit port of 0 keeps the family default.
                host = RuntimeDefinitionJson.Text(json, kind == "Mqtt" ? "broker" : "host", "", true).Trim();
                var portField = kind == "Mqtt" ? "brokerPort" : "port";
                var explicitPort = RuntimeDefinitionJson.Number(json, portField, 0);
                if (explicitPort < 0)
                {
                    throw new InvalidDataException("hardware_port_invalid");
                }

                // For WiThrottle, any present port field wins, even 0. The later WiThrottle check
                // allows port 0, which SamePhysicalTransport then treats as never clashing.
                if (family == "WITHROTTLE"
                    && RuntimeDefinitionJson.Field(json, portField).ValueKind != JsonValueKind.Undefined)
                {
                    // WiThrottle's listening port is the configured value as
                    // authored, never silently replaced by the default.
                    port = explicitPort;
                }
                else if (explicitPort > 0)
                {
                    port = explicitPort;
                }

                if (family == "JMRI")
                {
                    jmriSystemPrefix = ReadJmriSystemPrefix(json);
                }

                if (family == "MAERKLIN")
                {
                    marklinProtocol = ReadMarklinProtocol(json);
                    // Märklin options are read only on the network path, which is where the
                    // family's Tcp default places it.
                    marklinS88Modules = Clamp(
                        RuntimeDefinitionJson.Number(json, "s88Modules", 0),
                        0,
                        1024,
                        "hardware_marklin_s88_modules_invalid");
                    marklinS88Device = ReadMarklinDevice(json);
                    marklinSwitchMilliseconds = Clamp(
                        RuntimeDefinitionJson.Number(json, "switchTimeMilliseconds", 200),
                        10,
                        2000,
                        "hardware_marklin_switch_time_invalid");
                }
            }

            // Turnout settings are read for every kind on the JSON path. The legacy path keeps
            // ConnectionTurnoutSettings.Default.
            turnoutSettings = ReadTurnoutSettings(json);
        }
        else
        {
            // The legacy text is ConnectionString when it is non-blank, otherwise Port. Both are
            // trimmed, and a null becomes "".
            var value = (string.IsNullOrWhiteSpace(row.ConnectionString) ? row.Port : row.ConnectionString)?.Trim()
                ?? "";
            if (kind == "SerialOrTcp")
            {
                kind = value.StartsWith("tcp://", StringComparison.OrdinalIgnoreCase)
                       || (!value.StartsWith("serial://", StringComparison.OrdinalIgnoreCase)
                           && value.Contains(':') && !value.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                           && !value.StartsWith("/dev/", StringComparison.Ordinal))
                    ? "Tcp"
                    : "Serial";
            }

            if (kind == "Serial")
            {
                serialDevice = value.StartsWith("serial://", StringComparison.OrdinalIgnoreCase)
                    ? value[9..]
                    : value;
                // The last '@' separates an inline baud. For example, "COM3@115200" gives device
                // COM3 and baud 115200. NumberStyles.None refuses signs, spaces and an empty
                // suffix. A positive row.BaudRate then overrides both the inline baud and the
                // default.
                var separator = serialDevice.LastIndexOf('@');
                if (separator >= 0)
                {
                    if (!int.TryParse(
                        serialDevice[(separator + 1)..],
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out baud))
                    {
                        throw new InvalidDataException("hardware_baud_invalid");
                    }

                    serialDevice = serialDevice[..separator].Trim();
                }

                if (row.BaudRate > 0)
                {
                    baud = row.BaudRate;
                }
            }
            else if (kind != "Virtual")
            {
                var schemeEnd = value.IndexOf("://", StringComparison.Ordinal);
                var address = schemeEnd >= 0 ? value[(schemeEnd + 3)..] : value;
                if (!Uri.TryCreate("tcp://" + address, UriKind.Absolute, out var tcp)
                    || tcp.UserInfo.Length != 0 || tcp.Query.Length != 0 || tcp.Fragment.Length != 0)
                {
                    throw new InvalidDataException("hardware_endpoint_invalid");
                }

                // Brackets are trimmed so an IPv6 literal is stored bare. When the text has no
                // port, Uri gives no positive value and the family default port stays.
                host = tcp.DnsSafeHost.Trim('[', ']');
                if (tcp.Port > 0)
                {
                    port = tcp.Port;
                }
            }
        }

        // Shared validation for both paths. Serial devices get their canonical spelling here even
        // when they came from JSON, and baud must lie between 1 and 4,000,000.
        if (kind == "Serial")
        {
            serialDevice = CanonicalSerialDevice(serialDevice);
            if (baud is < 1 or > 4_000_000)
            {
                throw new InvalidDataException("hardware_baud_invalid");
            }
        }
        else if (kind != "Virtual")
        {
            if (family == "WITHROTTLE")
            {
                // WiThrottle's default is a wildcard listener. Keep it
                // distinct from connect-side hostname validation.
                if (host.Length > MinimumSimulatedIntervalMilliseconds
                    || host.Any(char.IsWhiteSpace)
                    || port is < 0 or > 65535)
                {
                    throw new InvalidDataException(
                        port is < 0 or > 65535 ? "hardware_port_invalid" : "hardware_endpoint_invalid");
                }

                if (host.Length == 0)
                {
                    host = "0.0.0.0";
                }
            }
            else if (host.Length is 0 or > MinimumSimulatedIntervalMilliseconds
                || host.Any(char.IsWhiteSpace)
                || port is < 1 or > 65535)
            {
                throw new InvalidDataException("hardware_endpoint_invalid");
            }
        }

        // This runs after the transport checks and applies whichever path supplied the values. A
        // legacy "COM2@19200" for HSI88 is refused with hsi88_baud_invalid.
        if (family == "HSI88")
        {
            // Module chains and baud are both refused before any byte is sent.
            Hsi88Packets.ValidateChains(hsi88Left, hsi88Middle, hsi88Right);
            if (baud != 9600)
            {
                throw new InvalidDataException("hsi88_baud_invalid");
            }
        }

        // Only Virtual endpoints get a wire, namely the connection id as a non-empty GUID in
        // hyphenated "D" form. Any other id leaves the wire empty.
        var wire = kind == "Virtual" && Guid.TryParse(row.ConnectionId, out var id) && id != Guid.Empty
            ? id.ToString("D")
            : "";
        // The host is lowercased once here, so later comparisons see one case. The serial device
        // keeps the case set by CanonicalSerialDevice.
        return new HardwareTransportEndpoint(
            family,
            kind,
            serialDevice,
            baud,
            host.ToLowerInvariant(),
            port)
        {
            SimulatedBlocks = simulatedBlocks,
            SimulatedTurnouts = simulatedTurnouts,
            SimulatedIntervalMilliseconds = simulatedInterval,
            AiuCabAddresses = aiuCabAddresses,
            FeedbackEncoders = feedbackEncoders,
            VirtualWire = wire,
            JmriSystemPrefix = jmriSystemPrefix,
            MarklinTrackProtocol = marklinProtocol,
            MarklinS88Modules = marklinS88Modules,
            MarklinS88Device = marklinS88Device,
            MarklinSwitchTimeMilliseconds = marklinSwitchMilliseconds,
            Turnouts = turnoutSettings,
            Hsi88LeftModules = hsi88Left,
            Hsi88MiddleModules = hsi88Middle,
            Hsi88RightModules = hsi88Right
        };
    }

    // Supervisor-authored track protocol: absent means Motorola.
    private static MarklinTrackProtocol ReadMarklinProtocol(JsonElement json)
    {
        // An absent or null field returns Motorola before Text is consulted. A present empty
        // string also maps to Motorola in the switch below.
        if (RuntimeDefinitionJson.Field(json, "trackProtocol").ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return MarklinTrackProtocol.Motorola;
        }

        var value = RuntimeDefinitionJson.Text(json, "trackProtocol", "", true).Trim().ToLowerInvariant();
        // Older "motorola" lines reload as MM2.
        return value switch
        {
            "" or "motorola" or "mm2" or "mm" => MarklinTrackProtocol.Motorola,
            "mfx" => MarklinTrackProtocol.Mfx,
            "dcc" => MarklinTrackProtocol.Dcc,
            _ => throw new InvalidDataException("hardware_marklin_protocol_invalid")
        };
    }

    /// <summary>
    /// Reads the Märklin S88 device id. Strings are always hexadecimal, with an optional 0x, while
    /// JSON numbers are decimal. So "10" gives 16 but 10 gives 10, and "0x1A" gives 26. Null,
    /// absent or blank text gives 0.
    /// </summary>
    private static uint ReadMarklinDevice(JsonElement json)
    {
        var field = RuntimeDefinitionJson.Field(json, "s88Device");
        if (field.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return 0;
        }

        if (field.ValueKind == JsonValueKind.String)
        {
            var text = RuntimeDefinitionJson.Text(json, "s88Device", "", true).Trim();
            if (text.Length == 0)
            {
                return 0;
            }

            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                text = text[2..];
            }

            if (!uint.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var wire))
            {
                throw new InvalidDataException("hardware_marklin_s88_device_invalid");
            }

            // The all-ones value is refused for text input. Only a negative value is refused on
            // the numeric path.
            if (wire == uint.MaxValue)
            {
                throw new InvalidDataException("hardware_marklin_s88_device_invalid");
            }

            return wire;
        }

        var number = RuntimeDefinitionJson.Number(json, "s88Device", 0);
        if (number < 0)
        {
            throw new InvalidDataException("hardware_marklin_s88_device_invalid");
        }

        // The value was checked to be non-negative just above, so this cast to uint keeps the
        // number unchanged.
        return (uint)number;
    }

    /// <summary>
    /// Returns an empty prefix when the field is absent, null or blank. Otherwise the field must be
    /// a string that JmriMessages.IsSystemPrefix accepts, and any other JSON type is refused.
    /// </summary>
    private static string ReadJmriSystemPrefix(JsonElement json)
    {
        var field = RuntimeDefinitionJson.Field(json, "jmriSystemPrefix");
        if (field.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return "";
        }

        if (field.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException("hardware_jmri_system_prefix_invalid");
        }

        var value = (field.GetString() ?? "").Trim();
        if (value.Length == 0)
        {
            return "";
        }

        if (!JmriMessages.IsSystemPrefix(value))
        {
            throw new InvalidDataException("hardware_jmri_system_prefix_invalid");
        }

        return value;
    }

    // Supervisor setup: AIU cab addresses (1-63, no duplicates), sorted. A
    // bare board count is refused.
    private static IReadOnlyList<int> ReadAiuCabAddresses(JsonElement json)
    {
        // Any presence of numAiuBoards, even null, refuses the config outright, so a board count
        // can never stand in for explicit addresses.
        var numAiuBoards = RuntimeDefinitionJson.Field(json, "numAiuBoards");
        if (numAiuBoards.ValueKind != JsonValueKind.Undefined)
        {
            throw new InvalidDataException("nce_aiu_addresses_required");
        }

        var field = RuntimeDefinitionJson.Field(json, "aiuCabAddresses");
        if (field.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return Array.Empty<int>();
        }

        if (field.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("hardware_nce_aiu_addresses_invalid");
        }

        var addresses = new List<int>();
        var seen = new HashSet<int>();
        foreach (var item in field.EnumerateArray())
        {
            // Each item must be a 32-bit integer from 1 to 63 that has not appeared before. For
            // example, [5, 3] returns [3, 5], while [3, 3] or [0] is refused.
            if (item.ValueKind != JsonValueKind.Number || !item.TryGetInt32(out var value) || value is < 1 or > 63
                || !seen.Add(value))
            {
                throw new InvalidDataException("hardware_nce_aiu_addresses_invalid");
            }

            addresses.Add(value);
        }

        addresses.Sort();
        return addresses;
    }

    // Supervisor setup: feedback-encoder addresses (0-255, no
    // duplicates), sorted.
    private static IReadOnlyList<int> ReadFeedbackEncoders(JsonElement json)
    {
        var field = RuntimeDefinitionJson.Field(json, "feedbackEncoders");
        if (field.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return Array.Empty<int>();
        }

        if (field.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("hardware_xpressnet_feedback_encoders_invalid");
        }

        var addresses = new List<int>();
        var seen = new HashSet<int>();
        foreach (var item in field.EnumerateArray())
        {
            // Same rule as the AIU reader but over 0 to 255. Address 0 is valid here, so [0, 0] is
            // refused only for the repeat.
            if (item.ValueKind != JsonValueKind.Number || !item.TryGetInt32(out var value) || value is < 0 or > 255
                || !seen.Add(value))
            {
                throw new InvalidDataException("hardware_xpressnet_feedback_encoders_invalid");
            }

            addresses.Add(value);
        }

        addresses.Sort();
        return addresses;
    }

    /// <summary>
    /// Reads turnout settings straight from the JSON object. A missing or null field means "not
    /// set". Present values must be non-negative integers within the given maximum, and
    /// sendSwitchOff must be a JSON boolean.
    /// </summary>
    private static ConnectionTurnoutSettings ReadTurnoutSettings(JsonElement json)
    {
        int? Read(string name, int maximum)
        {
            if (!json.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
            {
                return null;
            }

            if (value.ValueKind != JsonValueKind.Number
                || !value.TryGetInt32(out var number) || number < 0 || number > maximum)
            {
                throw new InvalidDataException("hardware_turnout_settings_invalid");
            }

            return number;
        }

        var sendSwitchOff = false;
        if (json.TryGetProperty("sendSwitchOff", out var sendValue) && sendValue.ValueKind != JsonValueKind.Null)
        {
            sendSwitchOff = sendValue.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => throw new InvalidDataException("hardware_turnout_settings_invalid")
            };
        }

        // A switch time of 0 is stored as null, so it counts the same as unset, while a turnout
        // interval of 0 stays 0. For example, switchTime 0 becomes null and 250 stays 250, and an
        // interval of 60,001 is refused.
        var switchTime = Read("switchTimeMilliseconds", 300_000);
        return new ConnectionTurnoutSettings(
            sendSwitchOff,
            switchTime is > 0 ? switchTime : null,
            Read("turnoutIntervalMilliseconds", 60_000));
    }

    /// <summary>
    /// Not a true clamp. Negative values and values above the maximum throw the given refusal code.
    /// Only the range from zero up to the minimum is raised, so Clamp(0, 2, 2048, ...) returns 2.
    /// </summary>
    private static int Clamp(int value, int minimum, int maximum, string refusal)
    {
        if (value < 0 || value > maximum)
        {
            // Explicit but unusable: refuse rather than silently substitute.
            throw new InvalidDataException(refusal);
        }

        return Math.Max(minimum, value);
    }

    // One canonical form for every serial caller: COMn (the \\.\ prefix
    // and leading zeros dropped) or a normalised /dev path with links
    // resolved, so two spellings of one device compare equal.
    internal static string CanonicalSerialDevice(string device)
    {
        // Blank text, control characters, more than 500 characters or the literal "unconfigured"
        // are refused before any rewriting.
        device = device.Trim();
        if (device.Length is 0 or > MinimumSimulatedIntervalMilliseconds
            || device.Any(char.IsControl)
            || device == "unconfigured")
        {
            throw new InvalidDataException("hardware_serial_device_invalid");
        }

        if (device.StartsWith(@"\\.\", StringComparison.Ordinal))
        {
            device = device[4..];
        }

        // Windows names lose a \\.\ prefix and leading zeros and are uppercased. For example,
        // "\\.\com07" becomes "COM7". COM0, or COM followed by non-digits, falls through to the
        // /dev check and is refused.
        if (device.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(
                device[3..],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var comNumber)
            && comNumber > 0)
        {
            return "COM" + comNumber.ToString(CultureInfo.InvariantCulture);
        }

        // Anything that is not a COM name must be an absolute /dev/ path with no scheme marker.
        if (!device.StartsWith("/dev/", StringComparison.Ordinal) || device.Contains("://", StringComparison.Ordinal))
        {
            throw new InvalidDataException("hardware_serial_device_invalid");
        }

        var path = new List<string>();
        // The path is normalised lexically: empty and "." segments drop out, and ".." pops one
        // segment. A ".." that would leave or reach the bare dev level is refused. For example,
        // "/dev//serial/../ttyUSB0" becomes "/dev/ttyUSB0", while "/dev/x/../../etc" is refused.
        foreach (var segment in device.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment == ".")
            {
                continue;
            }

            if (segment == "..")
            {
                if (path.Count <= 1)
                {
                    throw new InvalidDataException("hardware_serial_device_invalid");
                }

                path.RemoveAt(path.Count - 1);
                continue;
            }

            path.Add(segment);
        }

        var canonical = "/" + string.Join('/', path);
        // A path that collapses to "/dev" alone, with no device name, fails this prefix check.
        if (!canonical.StartsWith("/dev/", StringComparison.Ordinal))
        {
            throw new InvalidDataException("hardware_serial_device_invalid");
        }

        // Off Windows, an existing path is resolved through its full symlink chain, so an alias
        // and its target compare equal. The result is checked again so a link cannot lead outside
        // /dev.
        if (!OperatingSystem.IsWindows() && File.Exists(canonical))
        {
            canonical = File.ResolveLinkTarget(canonical, true)?.FullName ?? canonical;
        }

        if (!canonical.StartsWith("/dev/", StringComparison.Ordinal))
        {
            throw new InvalidDataException("hardware_serial_device_invalid");
        }

        return canonical;
    }

    /// <summary>
    /// Decides whether two endpoints would claim the same physical resource. A Serial endpoint only
    /// ever matches another Serial endpoint on the same canonical device, compared ignoring case.
    /// Mixed Serial and non-Serial pairs always return false.
    /// </summary>
    internal bool SamePhysicalTransport(HardwareTransportEndpoint other)
    {
        if (Kind != "Serial" && other.Kind != "Serial")
        {
            if (Protocol == "WITHROTTLE" && other.Protocol == "WITHROTTLE")
            {
                // A listening server inside the process is not a second
                // command-station client even when its bind and connect
                // strings differ (wildcard vs localhost). Two listeners on
                // the same port are the real fatal conflict.
                return Port != 0
                    && other.Port != 0
                    && Port == other.Port
                    && (Host.Equals(other.Host, StringComparison.OrdinalIgnoreCase)
                        || WiThrottleListenerRuntime.IsWildcardHost(Host)
                        || WiThrottleListenerRuntime.IsWildcardHost(other.Host));
            }

            // Network endpoints clash when protocol, host and port all match. A pair where one
            // side is WiThrottle and the other is not always returns false here because the
            // protocols differ.
            if (Kind != "Virtual" && other.Kind != "Virtual")
            {
                return Protocol == other.Protocol
                    && Host.Equals(other.Host, StringComparison.OrdinalIgnoreCase)
                    && Port == other.Port;
            }

            // A virtual endpoint is its own physical transport per wire (no line
            // to share): distinct wires coexist, the same wire is one
            // transport, and no real transport shares its (empty) address.
            return Kind == "Virtual" && other.Kind == "Virtual"
                && Protocol == other.Protocol && VirtualWire.Equals(other.VirtualWire, StringComparison.Ordinal);
        }

        return Kind == "Serial" && other.Kind == "Serial"
            && SerialDevice.Equals(other.SerialDevice, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Replaces the record's generated ToString, which would print every member, so logging an
    /// endpoint shows no device, host or port.
    /// </summary>
    public override string ToString() => "HardwareTransportEndpoint(redacted)";
}
