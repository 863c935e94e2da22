/*
 * Backs an editor form for one hardware connection slot of a layout. It loads a saved settings
 * row, an unconfigured row from the catalog, or a new blank one, holds each field as editable
 * text, and builds a new settings record for a save request. Most driver-specific fields live
 * inside one JSON text, config, which every JSON-backed property parses on read and rewrites on
 * write. ConfigureBasicTransport runs when the driver or endpoint changes; it reshapes that JSON
 * for the chosen transport and sets basicTransportValid, which several setters also overwrite with
 * their own checks. Field edits end in Changed, and TryConnection and Request combine all the
 * checks into the record that gets saved.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// Raises property change notifications through ObservableObject. Many setters also raise
/// notifications for other properties that read the same JSON, so bound controls refresh together.
/// </summary>
public sealed class HardwareConnectionEditorViewModel : ObservableObject
{
    /// <summary>
    /// Callback from the owner, invoked at the end of every Changed call.
    /// </summary>
    private readonly Action changed;
    /// <summary>
    /// The baseline row. It is the template for the record built in TryConnection, the comparison
    /// point for HasChanges, and the source of the connection id when clearing.
    /// </summary>
    private readonly HardwareConnectionSettings original;
    /// <summary>
    /// True when the constructor found a saved row. Clearing is only valid, and only sent, for such
    /// a slot.
    /// </summary>
    private readonly bool existing;
    /// <summary>
    /// Passed to the final validation in TryConnection.
    /// </summary>
    private readonly Guid layoutId;
    /// <summary>
    /// The user's capability choices. CapabilityChanged updates it, and the Driver setter hands it
    /// to Reconcile when the driver changes.
    /// </summary>
    private HardwareConnectionCapabilities.Decisions decisions;
    private string capabilityMessage = "";
    /// <summary>
    /// Shared validity flag. ConfigureBasicTransport and the JMRI prefix, Märklin number, cab
    /// address and encoder setters each overwrite it with their own result, and DriverConfig resets
    /// it to true. It therefore reflects the latest of these checks, and TryConnection refuses
    /// while it is false.
    /// </summary>
    private bool basicTransportValid = true;
    private HardwareDriverChoice driver;
    private string name;
    private string endpoint;
    private string mode;
    private string port;
    /// <summary>
    /// The driver settings JSON as text. Every JSON-backed property below parses it on read and
    /// writes a fresh serialization on change; it may be empty, which the readers treat as having
    /// no object.
    /// </summary>
    private string config;
    /// <summary>
    /// Baud rate kept as typed text; TryConnection needs it to parse as an all-digit integer.
    /// </summary>
    private string baud;
    private bool available;
    /// <summary>
    /// Set by Changed and never reset here, so HasChanges stays false until the first edit.
    /// </summary>
    private bool edited;
    private bool clear;
    private bool enabled;
    private bool primary;
    private bool autoConnect;

    /// <summary>
    /// Inclusive range for NCE AIU cab addresses, used by both the text parser and the list check.
    /// </summary>
    internal const int MinimumAiuCabAddress = 1;
    internal const int MaximumAiuCabAddress = 63;
    /// <summary>
    /// Inclusive range for XpressNet feedback encoder addresses; unlike cab addresses, 0 is
    /// allowed.
    /// </summary>
    internal const int MinimumFeedbackEncoder = 0;
    internal const int MaximumFeedbackEncoder = 255;

    /// <summary>The HSI-88 form's three module counts, held in the saved settings JSON's "leftModules",
    /// "middleModules" and "rightModules" keys. Changing any one writes that key straight back into
    /// <see cref="DriverConfig"/>.</summary>
    public bool IsHsi88 => driver?.Code == "HSI88";

    public string Hsi88LeftModulesText
    {
        get => Hsi88Number("leftModules");
        set => SetHsi88Number("leftModules", value, nameof(Hsi88LeftModulesText));
    }

    public string Hsi88MiddleModulesText
    {
        get => Hsi88Number("middleModules");
        set => SetHsi88Number("middleModules", value, nameof(Hsi88MiddleModulesText));
    }

    public string Hsi88RightModulesText
    {
        get => Hsi88Number("rightModules");
        set => SetHsi88Number("rightModules", value, nameof(Hsi88RightModulesText));
    }

    /// <summary>
    /// Returns the key's value as node text, or "0" when the key is missing or config is empty or
    /// not JSON. A value stored as text, such as "abc", comes back as that text, so the field still
    /// shows what was typed.
    /// </summary>
    private string Hsi88Number(string key)
    {
        try
        {
            return JsonNode.Parse(config)?[key]?.ToString() ?? "0";
        }
        catch (Exception error) when (error is System.Text.Json.JsonException or InvalidOperationException)
        {
            return "0";
        }
    }

    private void SetHsi88Number(string key, string value, string property)
    {
        // Only plain digits are stored as a JSON number. NumberStyles.None refuses signs, spaces
        // and separators, so "12" becomes 12 while "-1" or "1,0" stay text.
        string text = (value ?? "").Trim();
        try
        {
            // An empty config starts a new object, and JSON that parses to something other than an
            // object is replaced by one.
            JsonObject json = config.Length == 0 ? [] : JsonNode.Parse(config) as JsonObject ?? [];
            if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int number))
                json[key] = number;
            else
                json[key] = text; // left for validation to refuse on save rather than discarded here
            config = json.ToJsonString();
        }
        catch (Exception error) when (error is System.Text.Json.JsonException or InvalidOperationException)
        {
            // Unparsable config is left untouched and no change is raised.
            return;
        }
        OnPropertyChanged(property);
        OnPropertyChanged(nameof(DriverConfig));
        Changed();
    }

    // The HSI-88 runs at 9600 baud; each module count is a non-negative JSON integer (a missing one
    // counts as zero), and together they must come to between 1 and 31 modules.
    private bool ValidHsi88Settings()
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(config);
            JsonElement root = document.RootElement;
            // Worked example: baud "9600" with left 16, middle 0 and right 8 totals 24 and passes.
            // All three at zero fails, and so does a module key holding text. The baud check
            // compares the text exactly, so the stored text must be "9600".
            if (baud != "9600"
                || root.ValueKind != JsonValueKind.Object
                || !NonNegativeIntegerProperty("leftModules", out int left)
                || !NonNegativeIntegerProperty("middleModules", out int middle)
                || !NonNegativeIntegerProperty("rightModules", out int right))
                return false;
            int total = left + middle + right;
            return total > 0 && total <= 31;

            bool NonNegativeIntegerProperty(string key, out int count)
            {
                count = 0;
                // A missing key passes with a count of zero. A present key must be a JSON number
                // that fits an int in 0..31.
                if (!root.TryGetProperty(key, out JsonElement element))
                    return true;
                return element.ValueKind is JsonValueKind.Number
                    && element.TryGetInt32(out count)
                    && count is >= 0 and <= 31;
            }
        }
        catch (System.Text.Json.JsonException)
        {
            // Empty or malformed config counts as invalid.
            return false;
        }
    }

    /// <summary>
    /// Reads a positive integer simulator setting and returns the fallback when it is missing, not
    /// an integer, or zero or below. For example, "blocks": 0 gives 8.
    /// </summary>
    private static int SimulatedSetting(JsonObject json, string name, int fallback)
    {
        try
        {
            return json[name] is JsonValue setting
                && setting.TryGetValue(out int value)
                && value > 0
                    ? value
                    : fallback;
        }
        catch (Exception error) when (error is System.Text.Json.JsonException or InvalidOperationException or FormatException)
        {
            return fallback;
        }
    }

    private static IReadOnlyList<int> SavedFeedbackEncoders(JsonObject json) =>
        SavedAddressList(json, "feedbackEncoders");

    private static IReadOnlyList<int> SavedAiuCabAddresses(JsonObject json) =>
        SavedAddressList(json, "aiuCabAddresses");

    /// <summary>
    /// Collects the integer items of the array under key, skipping any item that is not an integer
    /// value. A missing key or a non-array value gives an empty list. Out-of-range or repeated
    /// numbers are kept, for the list checks to judge.
    /// </summary>
    private static IReadOnlyList<int> SavedAddressList(JsonObject json, string key)
    {
        try
        {
            if (json[key] is not JsonArray array)
                return [];
            List<int> addresses = [];
            foreach (JsonNode item in array)
                if (item is JsonValue value && value.TryGetValue(out int address))
                    addresses.Add(address);
            return addresses;
        }
        catch (Exception error) when (error is System.Text.Json.JsonException or InvalidOperationException or FormatException)
        {
            return [];
        }
    }

    /// <summary>
    /// Rebuilds config for the selected driver's transport and sets basicTransportValid from the
    /// endpoint. It runs on endpoint and driver changes, and from SetBaud when config holds no
    /// object. With resetBaud true, as on a driver change, the typed baud is ignored in favour of
    /// the driver's standard rate.
    /// </summary>
    private void ConfigureBasicTransport(bool resetBaud = false)
    {
        if (driver is null)
        {
            // With no driver there is nothing to shape, so the form cannot be valid.
            basicTransportValid = false;
            return;
        }
        (string transport, int defaultBaud, int defaultPort) = driver.Code switch
        {
            "Z21" => ("Udp", 0, 21105),
            "LOCONET" or "LOCONET_BDL" => ("Serial", 57_600, 0),
            "XPRESSNET" => ("Serial", 57_600, 0),
            "NCE" or "EASYDCC" or "SELECTRIX" or "SPROG" or "HSI88" => ("Serial", 9_600, 0),
            "BIDIB" or "BIDIB_FEEDBACK" => ("Serial", 115_200, 0),
            "DCC_EX" => ("SerialOrTcp", 115_200, 2560),
            "ESU" => ("Tcp", 0, 15471),
            "MAERKLIN" => ("Tcp", 0, 15731),
            "LCC" => ("Tcp", 0, 12021),
            "CBUS" => ("Tcp", 0, 5550),
            "WITHROTTLE" => ("Tcp", 0, 12090),
            "JMRI" => ("WebSocket", 0, 12080),
            "MQTT" => ("Mqtt", 0, 1883),
            _ => ("Virtual", 0, 0)
        };
        // The table gives each driver code its transport kind, standard baud (serial only) and
        // standard network port. Codes not listed, SIMULATOR among them, fall to Virtual.
        string selectedTransport = transport;
        string endpointText = endpoint.Trim();
        if (selectedTransport == "SerialOrTcp")
            selectedTransport = endpointText.StartsWith("tcp://", StringComparison.OrdinalIgnoreCase) || (!endpointText.StartsWith("serial://", StringComparison.OrdinalIgnoreCase) && endpointText.Contains(':') && !endpointText.StartsWith("COM", StringComparison.OrdinalIgnoreCase)) ? "Tcp" : "Serial";
        // An empty or reset baud field adopts the protocol's standard rate.
        int effectiveBaud = !resetBaud && int.TryParse(baud, NumberStyles.None, CultureInfo.InvariantCulture, out int typedBaud) && typedBaud > 0 ? typedBaud : defaultBaud;
        // Network and virtual transports carry no baud, so for them the baud text becomes "0" at
        // the end.
        if (selectedTransport != "Serial") effectiveBaud = 0;
        JsonObject json;
        // Saved keys are kept only when the saved "kind" matches the new transport. Switching from
        // Udp to Serial, for instance, starts from an empty object, so no stale host keys carry
        // over. A "kind" that cannot be read as a string also starts afresh.
        try { json = JsonNode.Parse(config) as JsonObject is { } saved && saved["kind"]?.GetValue<string>() == selectedTransport ? saved : []; }
        catch (Exception error) when (error is System.Text.Json.JsonException or InvalidOperationException) { json = []; }
        json["kind"] = selectedTransport;
        // Reset here so each branch below decides validity from scratch.
        basicTransportValid = true;
        if (selectedTransport == "Serial")
        {
            string candidate = endpointText.StartsWith("serial://", StringComparison.OrdinalIgnoreCase) ? endpointText[9..] : endpointText;
            int separator = candidate.LastIndexOf('@');
            if (separator >= 0 && !int.TryParse(candidate[(separator + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out effectiveBaud)) basicTransportValid = false;
            if (separator >= 0) candidate = candidate[..separator].Trim();
            // The Win32 device prefix is dropped, so "\\.\COM12" is stored as "COM12".
            if (candidate.StartsWith(@"\\.\", StringComparison.Ordinal)) candidate = candidate[4..];
            bool windows = candidate.StartsWith("COM", StringComparison.OrdinalIgnoreCase) && int.TryParse(candidate[3..], NumberStyles.None, CultureInfo.InvariantCulture, out int comPort) && comPort > 0;
            // A valid port is COMn with n at least 1, or a path under /dev/ without a scheme. It
            // must contain no control characters, and the baud must be from 1 to 4,000,000.
            basicTransportValid = basicTransportValid && (windows || (candidate.StartsWith("/dev/", StringComparison.Ordinal) && !candidate.Contains("://", StringComparison.Ordinal))) && !candidate.Any(char.IsControl) && effectiveBaud is > 0 and <= 4_000_000;
            json["port"] = candidate;
            json["baud"] = effectiveBaud;
            // fallbackBaud is only rewritten when already present, never added.
            if (json.ContainsKey("fallbackBaud")) json["fallbackBaud"] = effectiveBaud;
            json.Remove("numAiuBoards");
            json.Remove("jmriSystemPrefix");
            // NCE keeps its cab list, rewritten from the integer items found, and that list must
            // pass the range and repeat check. Other serial drivers lose the key; XpressNet does
            // the same with feedback encoders below.
            if (driver.Code == "NCE")
            {
                IReadOnlyList<int> cabs = SavedAiuCabAddresses(json);
                json["aiuCabAddresses"] = new JsonArray(cabs.Select(address => JsonValue.Create(address)).ToArray());
                basicTransportValid &= IsValidAiuCabAddressList(cabs);
            }
            else json.Remove("aiuCabAddresses");
            if (driver.Code == "XPRESSNET")
            {
                IReadOnlyList<int> encoders = SavedFeedbackEncoders(json);
                json["feedbackEncoders"] = new JsonArray(encoders.Select(address => JsonValue.Create(address)).ToArray());
                basicTransportValid &= IsValidFeedbackEncoderList(encoders);
            }
            else json.Remove("feedbackEncoders");
        }
        else if (transport != "Virtual")
        {
            int schemeSeparator = endpointText.IndexOf("://", StringComparison.Ordinal);
            string address = schemeSeparator >= 0 ? endpointText[(schemeSeparator + 3)..] : endpointText;
            bool parsed = Uri.TryCreate("tcp://" + address, UriKind.Absolute, out Uri uri) && uri.UserInfo.Length == 0 && uri.Query.Length == 0 && uri.Fragment.Length == 0;
            string host = parsed ? uri.DnsSafeHost.Trim('[', ']') : "";
            int hostPort = parsed && uri.Port > 0 ? uri.Port : defaultPort;
            // User info, a query or a fragment makes the endpoint invalid, as does an empty host
            // or one containing whitespace.
            basicTransportValid = parsed && host.Length > 0 && !host.Any(char.IsWhiteSpace) && hostPort is > 0 and <= 65535;
            // MQTT stores its address under the broker keys; other network drivers use host and
            // port.
            json[transport == "Mqtt" ? "broker" : "host"] = host;
            json[transport == "Mqtt" ? "brokerPort" : "port"] = hostPort;
            json.Remove("baud"); json.Remove("fallbackBaud"); json.Remove("numAiuBoards"); json.Remove("aiuCabAddresses"); json.Remove("feedbackEncoders");
            if (driver.Code == "JMRI")
            {
                if (json["jmriSystemPrefix"] is JsonValue prefixValue && prefixValue.TryGetValue(out string prefix))
                {
                    string trimmed = prefix.Trim();
                    if (trimmed.Length == 0) json.Remove("jmriSystemPrefix");
                    else
                    {
                        json["jmriSystemPrefix"] = trimmed;
                        // A JMRI prefix must be one uppercase ASCII letter followed by up to seven
                        // ASCII digits, such as "L" or "M2". A blank one is removed rather than
                        // refused.
                        basicTransportValid &= trimmed.Length <= 8 && char.IsAsciiLetterUpper(trimmed[0]) && trimmed.Skip(1).All(char.IsAsciiDigit);
                    }
                }
            }
            else json.Remove("jmriSystemPrefix");
        }
        else
        {
            // Virtual drivers keep any positive saved values for blocks, turnouts and interval,
            // and otherwise get 8, 4 and 3000 ms. All endpoint keys are removed.
            json["blocks"] = SimulatedSetting(json, "blocks", 8);
            json["turnouts"] = SimulatedSetting(json, "turnouts", 4);
            json["intervalMilliseconds"] = SimulatedSetting(json, "intervalMilliseconds", 3_000);
            json.Remove("port"); json.Remove("host"); json.Remove("baud"); json.Remove("fallbackBaud"); json.Remove("numAiuBoards"); json.Remove("aiuCabAddresses"); json.Remove("feedbackEncoders"); json.Remove("jmriSystemPrefix");
        }
        // HSI-88 module counts are seeded to zero when absent, so the form fields have a key to
        // read and write; other drivers lose these keys.
        if (driver.Code == "HSI88")
        {
            foreach (string key in (string[])["leftModules", "middleModules", "rightModules"])
                if (!json.ContainsKey(key)) json[key] = 0;
        }
        else
        {
            json.Remove("leftModules");
            json.Remove("middleModules");
            json.Remove("rightModules");
        }
        // Writes back the normalized baud text and JSON, then raises notifications for every
        // property computed from them.
        baud = effectiveBaud.ToString(CultureInfo.InvariantCulture); config = json.ToJsonString();
        OnPropertyChanged(nameof(IsHsi88));
        OnPropertyChanged(nameof(Hsi88LeftModulesText));
        OnPropertyChanged(nameof(Hsi88MiddleModulesText));
        OnPropertyChanged(nameof(Hsi88RightModulesText));
        OnPropertyChanged(nameof(BaudText));
        OnPropertyChanged(nameof(DriverConfig));
        OnPropertyChanged(nameof(IsNceStation));
        OnPropertyChanged(nameof(AiuCabAddressesText));
        OnPropertyChanged(nameof(IsXpressNetStation));
        OnPropertyChanged(nameof(FeedbackEncodersText));
        OnPropertyChanged(nameof(IsDccExStation));
        OnPropertyChanged(nameof(TransportModeHint));
        OnPropertyChanged(nameof(IsJmriBridge));
        OnPropertyChanged(nameof(JmriSystemPrefixText));
    }

    /// <summary>
    /// With no row passed, the first catalog row without a driver type is reused. If none exists, a
    /// new disabled slot is created with a fresh id and a sort order one past the highest, or 0 in
    /// an empty catalog.
    /// </summary>
    public HardwareConnectionEditorViewModel(HardwareConnectionsSnapshot catalog, Action changed, HardwareConnectionSettings? saved = null)
    {
        this.changed = changed;
        layoutId = catalog.LayoutId;
        saved ??= catalog.Connections.FirstOrDefault(row => string.IsNullOrEmpty(row.DriverType));
        existing = saved is not null;
        original = saved ?? new()
        {
            ConnectionId = Guid.NewGuid().ToString("D"),
            LayoutId = catalog.LayoutId.ToString("D"),
            SortOrder = catalog.Connections.IsEmpty ? 0 : catalog.Connections.Max(row => row.SortOrder) + 1,
            IsEnabled = false,
            AutoConnect = false
        };
        name = original.DisplayName;
        endpoint = original.ConnectionString;
        // Mode and driver names pass through HardwareConnectionCapabilities.Find, and the raw
        // saved value is kept when Find returns nothing.
        mode = HardwareConnectionCapabilities.Find(original.Mode)?.DriverType ?? original.Mode;
        port = original.Port;
        config = original.DriverConfig;
        baud = original.BaudRate.ToString(CultureInfo.InvariantCulture);
        enabled = original.IsEnabled;
        primary = original.IsPrimary;
        autoConnect = original.AutoConnect;
        // Driver stays null when no choice has a matching code, which TryConnection refuses until
        // one is picked.
        driver = Drivers.FirstOrDefault(row => row.Code == (HardwareConnectionCapabilities.Find(original.DriverType)?.DriverType ?? original.DriverType));
        // A row with no driver yet has no saved capabilities to keep: the chosen driver's defaults apply.
        decisions = string.IsNullOrEmpty(original.DriverType)
            ? HardwareConnectionCapabilities.Decisions.None
            : HardwareConnectionCapabilities.Decisions.FromSavedRow(HardwareConnectionCapabilities.Read(original));
        (HardwareConnectionCapabilities.Capability Flag, string Label)[] capabilityRows =
        [
            (HardwareConnectionCapabilities.Capability.TrackPower, "Track power"),
            (HardwareConnectionCapabilities.Capability.LocoControl, "Locomotive control"),
            (HardwareConnectionCapabilities.Capability.TurnoutControl, "Turnouts"),
            (HardwareConnectionCapabilities.Capability.Detection, "Detection"),
            (HardwareConnectionCapabilities.Capability.SignalControl, "Signals"),
            (HardwareConnectionCapabilities.Capability.RailCom, "RailCom"),
            (HardwareConnectionCapabilities.Capability.Programming, "Programming")
        ];
        // Each capability row reports its toggles through CapabilityChanged. ApplyCapabilities
        // runs after driver is set because it reads that driver's allowed mask.
        Capabilities = [.. capabilityRows.Select(row => new HardwareCapabilityChoice(row.Flag, row.Label, CapabilityChanged))];
        ApplyCapabilities(HardwareConnectionCapabilities.Read(original));
    }
    public ImmutableArray<HardwareDriverChoice> Drivers => DriverChoices;
    /// <summary>
    /// One static list shared by every editor; lookups throughout match on Code, not on instance.
    /// </summary>
    public static ImmutableArray<HardwareDriverChoice> DriverChoices { get; } =
    [
        new("LOCONET", "Digitrax / LocoNet control", "Enter the actual serial device path or COM port."),
        new("LOCONET_BDL", "Digitrax / LocoNet feedback", "Enter the actual serial device path or COM port."),
        new("Z21", "Roco / Fleischmann z21 and Z21", "Enter the station's host or IP address, for example 192.168.0.111. The default UDP port is 21105."),
        new("NCE", "NCE", "Enter the actual serial device path or COM port for the NCE interface."),
        new("DCC_EX", "DCC-EX (Arduino, ESP32, Teensy)", "Enter the serial device path or COM port for a board on its USB cable, or host:port for one on WiFi. The defaults are 115200 baud on a cable and port 2560 over WiFi."),
        new("XPRESSNET", "Lenz / XpressNet", "Enter the serial device path or COM port for the LI-USB, LI101F or LI100. The default rate is 57600, which is the LI-USB's only one; an LI100 runs at 9600."),
        new("ESU", "ESU ECoS / CabControl", "Enter the ECoS's IP address, or host:port. The default port is 15471, which is the only one the ECoS's PC interface listens on."),
        new("MAERKLIN", "Märklin CS2 / CS3", "Enter the station's host or IP address, for example 192.168.0.60. The TCP port is 15731, which the station does not let you change."),
        new("LCC", "LCC / OpenLCB", "Enter the gateway host and port."),
        new("EASYDCC", "CVP EasyDCC", "Enter the actual serial device path or COM port."),
        new("CBUS", "MERG CBUS", "Enter the gateway endpoint."),
        new("SELECTRIX", "Selectrix", "Enter the actual serial device path or COM port."),
        new("WITHROTTLE", "WiThrottle server (phone throttles)", "Enter the interface and port this computer listens on for phone throttles (Engine Driver, WiThrottle). Use 0.0.0.0:12090 to accept phones on every network this machine is on, or 127.0.0.1:12090 for this machine only."),
        new("JMRI", "JMRI bridge (any JMRI-supported command station)", "Enter the host running JMRI, or host:port. The default port is 12080, which is JMRI's Web Server port in its preferences; the JSON web socket lives at /json/ on it."),
        new("HSI88", "LDT HSI-88 serial / S88", "Enter the serial device path or COM port for the RS-232 HSI-88. The HSI-88-USB is a different interface."),
        new("SPROG", "SPROG", "Enter the actual serial device path or COM port."),
        new("SIMULATOR", "Simulator (no hardware)", "No endpoint: this driver is the layout. Leave it blank for the standard demo of 8 blocks and 4 turnouts with the train moving every 3 seconds, or set \"blocks\", \"turnouts\" and \"intervalMilliseconds\" in the advanced JSON."),
        new("BIDIB", "BiDiB", "Enter the interface endpoint."),
        new("BIDIB_FEEDBACK", "BiDiB feedback", "Enter the feedback interface endpoint."),
        new("MQTT", "MQTT", "Enter the broker endpoint.")
    ];
    public ImmutableArray<HardwareCapabilityChoice> Capabilities { get; }
    /// <summary>
    /// Set by the owner and not routed through Changed, so it does not mark the form edited.
    /// </summary>
    public bool Available { get => available; internal set => SetProperty(ref available, value); }
    public bool IsExisting => existing;
    /// <summary>
    /// Needs a prior edit. After that, the form counts as changed when clearing, when it cannot
    /// build a valid record, or when the built record differs from original by record equality. An
    /// edit undone by hand can therefore read as unchanged.
    /// </summary>
    public bool HasChanges => edited && (clear || !TryConnection(out HardwareConnectionSettings? value) || value != original);
    /// <summary>
    /// Clearing is only valid for a slot that already exists.
    /// </summary>
    public bool IsValid => clear ? existing : TryConnection(out _);
    public string SlotDescription => "Connection: " + original.ConnectionId;
    public string EndpointHint => driver?.EndpointHint ?? "Choose the configuration type, then enter the actual endpoint. No device is selected automatically.";
    public bool IsNceStation => driver?.Code == "NCE";
    public bool IsXpressNetStation => driver?.Code == "XPRESSNET";
    public bool IsDccExStation => driver?.Code == "DCC_EX";
    public bool IsJmriBridge => driver?.Code == "JMRI";
    public string JmriSystemPrefixText
    {
        get
        {
            try
            {
                // Missing, non-string or unparsable values show as blank.
                return JsonNode.Parse(config) is JsonObject json && json["jmriSystemPrefix"] is JsonValue value && value.TryGetValue(out string? text) ? text : "";
            }
            catch (Exception error) when (error is System.Text.Json.JsonException or InvalidOperationException) { return ""; }
        }
        set
        {
            string normalized = (value ?? "").Trim();
            // Re-entering the same value does nothing, so no change is raised.
            if (JmriSystemPrefixText == normalized) return;
            // Same rule as in ConfigureBasicTransport: blank, or an uppercase letter followed by
            // up to seven digits.
            bool prefixValid = normalized.Length == 0 || (normalized.Length <= 8 && char.IsAsciiLetterUpper(normalized[0]) && normalized.Skip(1).All(char.IsAsciiDigit));
            try
            {
                JsonObject json = config.Length == 0 ? [] : JsonNode.Parse(config) as JsonObject ?? [];
                if (normalized.Length == 0) json.Remove("jmriSystemPrefix");
                else json["jmriSystemPrefix"] = normalized;
                config = json.ToJsonString();
            }
            catch (Exception error) when (error is System.Text.Json.JsonException or InvalidOperationException) { }
            // Validity is recorded even when config could not be parsed and was left unchanged.
            basicTransportValid = prefixValid;
            OnPropertyChanged(nameof(JmriSystemPrefixText));
            OnPropertyChanged(nameof(DriverConfig));
            Changed();
        }
    }
    public bool IsMarklinStation => driver?.Code == "MAERKLIN";
    /// <summary>
    /// Lists the first element of each MarklinFormLimits.TrackProtocols entry for the picker.
    /// </summary>
    public static IReadOnlyList<string> MarklinTrackProtocols { get; } = [.. MarklinFormLimits.TrackProtocols.Select(entry => entry.Item1)];
    public string MarklinTrackProtocolText
    {
        get
        {
            try
            {
                // The saved value is matched after trimming and lowercasing. Missing, unknown or
                // unreadable values all show as "Motorola".
                string saved = config.Length != 0 && JsonNode.Parse(config) is JsonObject json && json["trackProtocol"] is JsonValue value && value.TryGetValue(out string? text) ? text.Trim().ToLowerInvariant() : "";
                return saved switch
                {
                    "mfx" => "mfx",
                    "dcc" => "DCC",
                    _ => "Motorola"
                };
            }
            catch (Exception error) when (error is System.Text.Json.JsonException or InvalidOperationException) { return "Motorola"; }
        }
        set
        {
            string normalized = (value ?? "").Trim();
            if (MarklinTrackProtocolText == normalized) return;
            try
            {
                JsonObject json = config.Length == 0 ? [] : JsonNode.Parse(config) as JsonObject ?? [];
                // Stored in lowercase; anything other than mfx or DCC is saved as "motorola".
                json["trackProtocol"] = normalized.Equals("mfx", StringComparison.OrdinalIgnoreCase) ? "mfx" : normalized.Equals("DCC", StringComparison.OrdinalIgnoreCase) ? "dcc" : "motorola";
                config = json.ToJsonString();
            }
            catch (Exception error) when (error is System.Text.Json.JsonException or InvalidOperationException) { }
            OnPropertyChanged(nameof(MarklinTrackProtocolText));
            OnPropertyChanged(nameof(DriverConfig));
            Changed();
        }
    }
    public string MarklinS88ModulesText
    {
        get => MarklinNumber("s88Modules", 0);
        // Shown as 0 when unset; accepted from 0 to 1024.
        set => SetMarklinNumber("s88Modules", value, 0, 0, 1024, nameof(MarklinS88ModulesText));
    }
    public string MarklinSwitchTimeText
    {
        get => MarklinNumber("switchTimeMilliseconds", 200);
        // Shown as 200 when unset; accepted from 10 to 2000.
        set => SetMarklinNumber("switchTimeMilliseconds", value, 200, 10, 2000, nameof(MarklinSwitchTimeText));
    }
    /// <summary>
    /// Reads an integer from config as text. It falls back when the key is missing or not an
    /// integer, or when config is empty or unreadable.
    /// </summary>
    private string MarklinNumber(string key, int fallback)
    {
        try
        {
            return config.Length != 0 && JsonNode.Parse(config) is JsonObject json && json[key] is JsonValue value && value.TryGetValue(out int number)
                ? number.ToString(CultureInfo.InvariantCulture)
                : fallback.ToString(CultureInfo.InvariantCulture);
        }
        catch (Exception error) when (error is System.Text.Json.JsonException or InvalidOperationException)
        {
            return fallback.ToString(CultureInfo.InvariantCulture);
        }
    }
    private void SetMarklinNumber(string key, string value, int fallback, int minimum, int maximum, string property)
    {
        string text = (value ?? "").Trim();
        // Text equal to what is shown is ignored. With the key unset, typing "200" into the switch
        // time counts as no change, since 200 is already displayed.
        if (MarklinNumber(key, fallback) == text) return;
        bool numberValid = int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int number) && number >= minimum && number <= maximum;
        try
        {
            JsonObject json = config.Length == 0 ? [] : JsonNode.Parse(config) as JsonObject ?? [];
            // Blank removes the key, so the default shows again. A number in range is stored as a
            // number; anything else is kept as text and marks the form invalid.
            if (text.Length == 0) json.Remove(key);
            else if (numberValid) json[key] = number;
            else json[key] = text;
            config = json.ToJsonString();
        }
        catch (Exception error) when (error is System.Text.Json.JsonException or InvalidOperationException) { }
        basicTransportValid = text.Length == 0 | numberValid;
        OnPropertyChanged(property);
        OnPropertyChanged(nameof(DriverConfig));
        Changed();
    }
    public string TransportModeHint
    {
        get
        {
            // Only the DCC-EX form shows a hint, and it reads the "kind" that
            // ConfigureBasicTransport stored.
            if (!IsDccExStation) return "";
            return SavedKind() == "Tcp"
                ? "This endpoint is read as WiFi TCP: the board is reached over the network on port 2560 unless another is given."
                : "This endpoint is read as USB/serial: the board is reached over its own cable at 115200 baud.";
        }
    }
    /// <summary>
    /// Returns the saved "kind" string, or "Serial" when config is empty, unreadable or has no
    /// string kind.
    /// </summary>
    private string SavedKind()
    {
        try
        {
            return config.Length != 0 && JsonNode.Parse(config) is JsonObject json && json["kind"] is JsonValue value && value.TryGetValue(out string? kind) ? kind : "Serial";
        }
        catch (Exception error) when (error is System.Text.Json.JsonException or InvalidOperationException) { return "Serial"; }
    }
    public string AiuCabAddressesText
    {
        get
        {
            try
            {
                // Shows the saved integer cab addresses joined by ", "; non-integer items are not
                // shown.
                return config.Length != 0 && JsonNode.Parse(config) is JsonObject json
                    ? string.Join(", ", SavedAiuCabAddresses(json).Select(address => address.ToString(CultureInfo.InvariantCulture)))
                    : "";
            }
            catch (Exception error) when (error is System.Text.Json.JsonException or InvalidOperationException) { return ""; }
        }
        set
        {
            // The comparison is against the normalized text such as "3, 5", so typing "3,5" still
            // counts as a change and is rewritten.
            if (AiuCabAddressesText == (value ?? "")) return;
            bool valid = ParseAiuCabAddresses(value, out IReadOnlyList<int> addresses);
            try
            {
                JsonObject json = config.Length == 0 ? [] : JsonNode.Parse(config) as JsonObject ?? [];
                // Any numAiuBoards key is dropped whenever cab addresses are written, as
                // ConfigureBasicTransport also does.
                json.Remove("numAiuBoards");
                // Unparsable input is saved as [0], an address outside 1..63. A later
                // ConfigureBasicTransport check of the saved list therefore also refuses it until
                // the text is corrected.
                IReadOnlyList<int> saved = valid ? addresses : [0];
                json["aiuCabAddresses"] = new JsonArray(saved.Select(address => JsonValue.Create(address)).ToArray());
                config = json.ToJsonString();
                OnPropertyChanged(nameof(DriverConfig));
            }
            catch (Exception error) when (error is System.Text.Json.JsonException or InvalidOperationException) { }
            basicTransportValid = valid;
            OnPropertyChanged(nameof(AiuCabAddressesText));
            Changed();
        }
    }
    public string FeedbackEncodersText
    {
        get
        {
            try
            {
                return config.Length != 0 && JsonNode.Parse(config) is JsonObject json
                    ? string.Join(", ", SavedFeedbackEncoders(json).Select(address => address.ToString(CultureInfo.InvariantCulture)))
                    : "";
            }
            catch (Exception error) when (error is System.Text.Json.JsonException or InvalidOperationException) { return ""; }
        }
        set
        {
            if (FeedbackEncodersText == (value ?? "")) return;
            bool valid = ParseFeedbackEncoders(value, out IReadOnlyList<int> encoders);
            try
            {
                JsonObject json = config.Length == 0 ? [] : JsonNode.Parse(config) as JsonObject ?? [];
                // Likewise, -1 lies outside 0..255 and keeps the saved list invalid.
                IReadOnlyList<int> saved = valid ? encoders : [-1];
                json["feedbackEncoders"] = new JsonArray(saved.Select(address => JsonValue.Create(address)).ToArray());
                config = json.ToJsonString();
                OnPropertyChanged(nameof(DriverConfig));
            }
            catch (Exception error) when (error is System.Text.Json.JsonException or InvalidOperationException) { }
            basicTransportValid = valid;
            OnPropertyChanged(nameof(FeedbackEncodersText));
            Changed();
        }
    }
    /// <summary>
    /// Splits on commas, spaces and semicolons: "3, 5;7" gives [3, 5, 7] and true. Blank gives an
    /// empty list and true. A non-digit part, a number out of range or a repeat such as "3 3" gives
    /// false, with the list holding only what was parsed before it.
    /// </summary>
    internal static bool ParseFeedbackEncoders(string text, out IReadOnlyList<int> encoders)
    {
        List<int> parsed = [];
        encoders = parsed;
        string trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0) return true;
        foreach (string part in trimmed.Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            bool invalid = !int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out int address)
                || address < MinimumFeedbackEncoder || address > MaximumFeedbackEncoder;
            if (invalid || parsed.Contains(address)) return false;
            parsed.Add(address);
        }
        return true;
    }
    /// <summary>
    /// List form of the same rule, used on lists read back from JSON: every value in range and no
    /// repeats. An empty list passes.
    /// </summary>
    internal static bool IsValidFeedbackEncoderList(IReadOnlyList<int> encoders) =>
        encoders.All(address => address >= MinimumFeedbackEncoder && address <= MaximumFeedbackEncoder) && encoders.Distinct().Count() == encoders.Count;
    /// <summary>
    /// Same parsing as ParseFeedbackEncoders with the 1..63 range, so 0 is refused here.
    /// </summary>
    internal static bool ParseAiuCabAddresses(string text, out IReadOnlyList<int> addresses)
    {
        List<int> parsed = [];
        addresses = parsed;
        string trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0) return true;
        foreach (string part in trimmed.Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            bool invalid = !int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out int address)
                || address < MinimumAiuCabAddress || address > MaximumAiuCabAddress;
            if (invalid || parsed.Contains(address)) return false;
            parsed.Add(address);
        }
        return true;
    }
    internal static bool IsValidAiuCabAddressList(IReadOnlyList<int> addresses) =>
        addresses.All(address => address >= MinimumAiuCabAddress && address <= MaximumAiuCabAddress) && addresses.Distinct().Count() == addresses.Count;
    public string CapabilityMessage => capabilityMessage;
    public string Preview
    {
        get
        {
            // Clearing takes precedence over every other state.
            if (clear) return "Save to clear configuration while retaining this slot, name and ordering.";
            if (!HasChanges) return "No unsaved changes.";
            // When the form is invalid, WiThrottleEndpointRule.Refuse supplies the message if it
            // returns one; otherwise a generic prompt is shown.
            if (!IsValid)
                return WiThrottleEndpointRule.Refuse(driver?.Code, endpoint)
                    ?? "Choose a driver, name and endpoint. Advanced JSON, baud and capability settings must agree.";
            return "Ready to save configuration.";
        }
    }
    public HardwareDriverChoice? Driver
    {
        get => driver;
        set
        {
            // The value is matched by code to an entry of Drivers, so a null, unknown or identical
            // choice is ignored.
            HardwareDriverChoice? selected = Drivers.FirstOrDefault(row => row.Code == value?.Code);
            if (selected is null || selected == driver)
                return;
            // The enabled capabilities are captured before switching so Reconcile sees what the
            // user had. When Reconcile returns null, the rows and the message are left as they
            // were.
            HardwareConnectionCapabilities.Capability entered = CurrentCapabilities();
            driver = selected;
            // Mode follows the driver code on every driver change, replacing any typed mode.
            mode = selected.Code;
            OnPropertyChanged(nameof(Mode));
            HardwareConnectionCapabilities.Reconciliation? reconciliation = HardwareConnectionCapabilities.Reconcile(selected.Code, decisions, entered);
            if (reconciliation is not null)
            {
                ApplyCapabilities(reconciliation.Result);
                capabilityMessage = $"Capabilities retained: {CapabilityNames(reconciliation.Kept)}. Removed by driver limits: {CapabilityNames(reconciliation.DroppedByLimits)}. Enabled: {CapabilityNames(reconciliation.NewlyEnabled)}.";
            }
            // Passing true resets baud to the new driver's standard rate; JSON keys from a
            // different transport kind are dropped.
            ConfigureBasicTransport(true);
            OnPropertyChanged(nameof(Driver));
            OnPropertyChanged(nameof(Mode));
            OnPropertyChanged(nameof(EndpointHint));
            OnPropertyChanged(nameof(IsNceStation));
            OnPropertyChanged(nameof(AiuCabAddressesText));
            OnPropertyChanged(nameof(IsXpressNetStation));
            OnPropertyChanged(nameof(FeedbackEncodersText));
            OnPropertyChanged(nameof(IsDccExStation));
            OnPropertyChanged(nameof(TransportModeHint));
            OnPropertyChanged(nameof(CapabilityMessage));
            Changed();
        }
    }
    public string Name
    {
        get => name;
        set
        {
            if (SetProperty(ref name, value ?? ""))
                Changed();
        }
    }
    public string Endpoint
    {
        get => endpoint;
        set
        {
            // Port mirrors the endpoint as long as the user has not typed a different port. With
            // port and endpoint both "COM3", changing the endpoint to "COM4" also sets port to
            // "COM4", but a port edited to something else is left alone.
            string previous = endpoint;
            if (SetProperty(ref endpoint, value ?? ""))
            {
                if (port == previous || port.Length == 0)
                {
                    port = endpoint;
                    OnPropertyChanged(nameof(Port));
                }
                // Passing false keeps the typed baud unless the endpoint carries an "@baud"
                // suffix.
                ConfigureBasicTransport(false);
                Changed();
            }
        }
    }
    public string Mode
    {
        get => mode;
        set
        {
            if (SetProperty(ref mode, value ?? ""))
                Changed();
        }
    }
    public string Port
    {
        get => port;
        set
        {
            if (SetProperty(ref port, value ?? ""))
                Changed();
        }
    }
    public string DriverConfig
    {
        get => config;
        set
        {
            if (SetProperty(ref config, value ?? ""))
            {
                // Hand edits of the JSON clear any earlier field failure; the new text is then
                // judged only by TryConnection's remaining checks.
                basicTransportValid = true;
                Changed();
            }
        }
    }
    public string BaudText
    {
        get => baud;
        set
        {
            // Raw comparison, so null against "" still counts as a change and calls SetBaud.
            if (baud != value)
            {
                SetBaud(value ?? "");
                Changed();
            }
        }
    }
    public bool Enabled
    {
        get => enabled;
        set
        {
            if (SetProperty(ref enabled, value))
                Changed();
        }
    }
    public bool Primary
    {
        get => primary;
        set
        {
            if (SetProperty(ref primary, value))
                Changed();
        }
    }
    public bool AutoConnect
    {
        get => autoConnect;
        set
        {
            if (SetProperty(ref autoConnect, value))
                Changed();
        }
    }
    public bool Clear
    {
        get => clear;
        set
        {
            if (SetProperty(ref clear, value))
                Changed();
        }
    }

    private void SetBaud(string value)
    {
        // The text is stored even when it is not a positive number; only valid rates are copied
        // into the JSON.
        baud = value;
        OnPropertyChanged(nameof(BaudText));
        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int baudRate) || baudRate <= 0) return;
        try
        {
            JsonObject? json = config.Length == 0 ? null : JsonNode.Parse(config) as JsonObject;
            // An empty or non-object config is rebuilt by ConfigureBasicTransport, which picks up
            // the baud just stored.
            if (json is null) { ConfigureBasicTransport(); return; }
            // Keys are collected before assigning so the object is not modified while it is
            // enumerated. Both baud and fallbackBaud get the new rate, and baud is added when
            // neither exists.
            string[] keys = json.Select(row => row.Key).Where(key => key is "baud" or "fallbackBaud").ToArray();
            foreach (string key in keys) json[key] = baudRate;
            if (keys.Length == 0) json["baud"] = baudRate;
            config = json.ToJsonString();
            OnPropertyChanged(nameof(DriverConfig));
        }
        catch (System.Text.Json.JsonException) { }
    }

    /// <summary>
    /// ORs the flags of all enabled rows; with no rows enabled the result is the empty value.
    /// </summary>
    private HardwareConnectionCapabilities.Capability CurrentCapabilities() =>
        Capabilities.Where(row => row.Enabled).Aggregate(default(HardwareConnectionCapabilities.Capability), (value, row) => value | row.Flag);

    private void ApplyCapabilities(HardwareConnectionCapabilities.Capability value)
    {
        // With no driver, or one that Find does not know, the allowed mask is empty.
        HardwareConnectionCapabilities.Capability allowed = HardwareConnectionCapabilities.Find(driver?.Code ?? "")?.Allowed ?? default;
        foreach (HardwareCapabilityChoice row in Capabilities)
            row.Apply((value & row.Flag) != default, (allowed & row.Flag) != default);
    }

    private void CapabilityChanged(HardwareCapabilityChoice row)
    {
        // Records the toggle before re-applying, so a later driver change can reconcile against
        // it.
        decisions = decisions.Record(row.Flag, row.Enabled);
        ApplyCapabilities(CurrentCapabilities());
        Changed();
    }

    /// <summary>
    /// Names the flags, or returns "none" for an empty set.
    /// </summary>
    private static string CapabilityNames(HardwareConnectionCapabilities.Capability flags)
    {
        return flags == default ? "none" : string.Join(", ", HardwareConnectionCapabilities.Names(flags));
    }

    private bool TryConnection(out HardwareConnectionSettings? value)
    {
        value = null;
        // A blank or non-numeric baud fails here as well, and HSI-88 connections must also pass
        // ValidHsi88Settings.
        if (!basicTransportValid
            || (IsHsi88 && !ValidHsi88Settings())
            || driver is null
            || !int.TryParse(baud, NumberStyles.None, CultureInfo.InvariantCulture, out int baudRate))
            return false;
        // Builds on a copy of original, so fields not listed keep their saved values. Source is
        // always set to the same string, and HardwareConnectionCapabilities.Apply merges in the
        // enabled capabilities.
        value = HardwareConnectionCapabilities.Apply(original with
        {
            DriverType = driver.Code,
            DisplayName = name.Trim(),
            ConnectionString = endpoint.Trim(),
            Mode = mode,
            Port = port,
            BaudRate = baudRate,
            DriverConfig = config,
            IsEnabled = enabled,
            IsPrimary = primary,
            AutoConnect = autoConnect,
            Source = "renvatordesktop"
        }, CurrentCapabilities());
        // The last check is HardwareConnectionsValidation.ValidConnection against this layout's
        // id.
        return global::RenvaTor.Presentation.Accounts.HardwareConnectionsValidation.ValidConnection(value, layoutId);
    }
    /// <summary>
    /// Clearing an existing slot sends a request with no settings and the slot's id. Otherwise a
    /// request is built only from a valid record, and null means nothing can be saved. Clear on a
    /// new slot falls through to the normal path.
    /// </summary>
    internal SaveHardwareConnectionRequest? Request(ReadHardwareConnectionsRequest read) =>
        clear && existing
            ? new SaveHardwareConnectionRequest(read.MountId, read.LayoutId, read.ExpectedCatalogRevision, read.ExpectedDefinitionRevision, null, Guid.Parse(original.ConnectionId))
            : TryConnection(out HardwareConnectionSettings? value) && value is not null
                ? new SaveHardwareConnectionRequest(read.MountId, read.LayoutId, read.ExpectedCatalogRevision, read.ExpectedDefinitionRevision, value)
                : null;
    /// <summary>
    /// Marks the form edited, refreshes the three derived properties and notifies the owner.
    /// </summary>
    private void Changed()
    {
        edited = true;
        OnPropertyChanged(nameof(HasChanges));
        OnPropertyChanged(nameof(IsValid));
        OnPropertyChanged(nameof(Preview));
        changed();
    }
}
