using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RenvaTor.Runtime.Core;

// The ECoS layer of the seam.
//
// The ECoS wire is line-oriented. Object ids used here: the system is object 1,
// the locomotive manager 10, the accessory manager 11, the feedback manager 26;
// feedback modules take ids 100-163 (S88) and 200-299 (detectors), locomotives
// 1000-1999 and accessories 20000-29999.
//
// LAN 1.5 is NOT ECoS 2: the safe power plane is the same — `set(1, go)` /
// `set(1, stop)` — but the Hello/Auth handshake, the heartbeat and the binary
// event framing do not exist there, so none of them are spoken here. Identity
// therefore comes out of the reply to `get(1, info)`.
//
// No process, no socket: callers hand in device replies.
//
// Access rules. `request(x, view)` / `release(x, view)` on an object id attaches
// a session to the object. `request(1, view)` attaches a session to the system.
// `request(x, control)` takes control of a locomotive or an accessory.
static class EcosPackets
{
    internal const int SystemObject = 1;
    internal const int ProgrammerObject = 5;
    internal const int LocomotiveManager = 10;     // "LOCOLIST0"
    internal const int AccessoryManager = 11;      // "ACCESSORIES0"
    internal const int FeedbackManager = 26;       // "FBK0"
    internal const int FirstS88Module = 100;
    internal const int LastS88Module = 163;
    internal const int FirstDetectorModule = 200;
    internal const int LastDetectorModule = 299;
    internal const int FirstLocomotiveObject = 1000;
    internal const int LastLocomotiveObject = 1999;
    internal const int FirstAccessoryObject = 20000;
    internal const int LastAccessoryObject = 29999;

    internal const int MaximumSpeed = 126;         // wire range 0..127; 127 is reserved
    internal const int EmergencyStopSpeed = 1;
    internal const int MinimumLocomotiveAddress = 1;
    internal const int MaximumLocomotiveAddress = 9999;
    internal const int MaximumFunction = 68;

    internal const int MinimumAccessoryAddress = 1;
    internal const int MaximumAccessoryAddress = 2044;  // an ECoS limit

    internal const int SmallModulePorts = 8;
    internal const int LargeModulePorts = 16;
    internal const int PortsPerModulePosition = 16;
    internal const int DetectorSensorBase = 1024;   // detectors follow the 64 S88 module positions

    internal const int ResultOk = 0;
    internal const int ResultObjectUnknown = 15;
    internal const int ResultNoControl = 25;
    internal const int ResultNoAppend = 35;

    // The Residency words for a seam this layer cannot complete.
    internal const string StationNotIdentified = "ecos_station_not_identified";
    internal const string CommandRefused = "ecos_command_refused";
    internal const string ReplyMalformed = "ecos_reply_malformed";
    internal const string ControlHeldElsewhere = "ecos_control_held_elsewhere";
    internal const string ObjectUnknown = "ecos_object_unknown";
    internal const string CommandUnanswered = "ecos_command_unanswered";

    internal const string ReplyPrefix = "<REPLY ";
    internal const string EventPrefix = "<EVENT ";
    internal const string EndPrefix = "<END ";

    // --- the exact wire strings ---------------------------------------------

    internal const string SystemInfoCommand = "get(1, info)";
    internal const string SystemStatusCommand = "get(1, status)";
    internal const string ViewSystemCommand = "request(1, view)";
    internal const string ReleaseSystemCommand = "release(1, view)";
    internal const string PowerOnCommand = "set(1, go)";
    internal const string PowerOffCommand = "set(1, stop)";
    internal const string FeedbackModulesCommand = "queryObjects(26, ports)";
    internal const string ViewFeedbackManagerCommand = "request(26, view)";
    internal const string ReleaseFeedbackManagerCommand = "release(26, view)";
    internal const string AccessoriesCommand = "queryObjects(11, addr)";
    internal const string ViewAccessoryManagerCommand = "request(11, view)";
    internal const string ReleaseAccessoryManagerCommand = "release(11, view)";
    internal const string LocomotivesCommand = "queryObjects(10, addr, name, protocol)";
    internal const string ViewLocomotiveManagerCommand = "request(10, view)";
    internal const string ReleaseLocomotiveManagerCommand = "release(10, view)";

    internal const string InventedObjectIdIsNotAnAddress =
        "An ECoS object id is the station's to hand out; it is never derived from a DCC address.";

    internal const string StationToken = "ECoS";

    // --- speed-step option byte ---
    // 160 = speed only, 161 = direction only, 224 = drive, 225 = functions.
    internal const byte ObservedSpeedOnly = 160;
    internal const byte ObservedDirectionOnly = 161;
    internal const byte ObservedDrive = 224;
    internal const byte ObservedFunctions = 225;

    // Two event tokens — not reply codes — that move state and a Get must not
    // silently lose. LIST_CHANGED is the notification that an object list went stale.
    internal const byte ObservedControlLost = 226;
    internal const string ControlLost = "CONTROL_LOST";
    internal const string ListChanged = "LIST_CHANGED";

    // --- frames --------------------------------------------------------------

    internal static byte[] Frame(string command) => Encoding.UTF8.GetBytes(command + "\n");

    internal static string Inside(string line, string prefix)
    {
        var inside = line[prefix.Length..].Trim();
        // Only one closing '>' is dropped, and only when present, so a line without it still
        // yields its body rather than failing.
        return inside.EndsWith('>') ? inside[..^1].TrimEnd() : inside;
    }

    // "0 (OK)" → (0, "OK"); "0" → (0, ""); "15 (ERR_UNKNOWN_OBJECT)" → (15, "ERR_UNKNOWN_OBJECT").
    internal static (int Code, string Text) ReadEnd(string inside)
    {
        var paren = inside.IndexOf('(');
        var digits = (paren < 0 ? inside : inside[..paren]).Trim();
        // TrimEnd strips every trailing ')', so "15 (ERR_X))" reads as text "ERR_X"; a missing '('
        // leaves the text empty.
        var text = paren < 0 ? "" : inside[(paren + 1)..].TrimEnd(')').Trim();
        // A code that is not a number comes back as -1, which no Result constant matches, so
        // RefusalFor treats it as a refusal.
        return (Number(digits, fallback: -1), text);
    }

    internal static string CommandName(string header)
    {
        var paren = header.IndexOf('(');
        // A '(' at position 0 counts as no parenthesis, so "(x)" keeps the whole trimmed header
        // instead of yielding an empty name.
        return paren <= 0 ? header.Trim() : header[..paren].Trim();
    }

    internal static int HeaderObjectId(string header)
    {
        var paren = header.IndexOf('(');
        // -1 marks a header with no argument list; a first argument that is not a number also
        // yields -1.
        if (paren < 0) return -1;
        var rest = header[(paren + 1)..];
        var separator = rest.IndexOfAny(new[] { ',', ')' });
        // With no ',' or ')' after the '(', everything to the end of the header is read as the id.
        return Number((separator < 0 ? rest : rest[..separator]).Trim(), fallback: -1);
    }

    internal static bool SameCommand(string header, string command) =>
        string.Equals(Collapse(header), Collapse(command), StringComparison.OrdinalIgnoreCase);

    // Both forms of the wire can spell one command differently ("queryObjects(10, addr)"
    // against "queryObjects(10,addr)"); the identity check must not hinge on a space.
    static string Collapse(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var c in text)
            if (!char.IsWhiteSpace(c)) sb.Append(c);
        return sb.ToString();
    }

    internal static int Number(string text, int fallback = 0)
    {
        var trimmed = text.Trim();
        // Hex is read only after a "0x" or "0X" prefix; "0x" alone or bad hex digits give the
        // fallback, never a thrown exception.
        return trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? (int.TryParse(trimmed[2..], System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out var hex) ? hex : fallback)
            : int.TryParse(trimmed, System.Globalization.NumberStyles.AllowLeadingSign,
                System.Globalization.CultureInfo.InvariantCulture, out var value) ? value
            : fallback;
    }

    static string Text(int value) =>
        value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    // "341 COMMAND_QUERY name[PowerState] status[0]" parsed into its pieces.
    internal static EcosLine ReadLine(string text)
    {
        // The first whitespace-free token is read as the object id; a line that starts with a
        // space yields an empty token and keeps -1.
        var cursor = 0;
        var objectId = -1;
        while (cursor < text.Length && !char.IsWhiteSpace(text[cursor])) cursor++;
        var first = text[..cursor];
        // A first token that is not a number also leaves -1, so every IsXxxObject check rejects
        // that line.
        if (first.Length > 0) objectId = Number(first, fallback: -1);

        var attributes = new List<EcosAttribute>();
        // Each pass reads one attribute; whitespace between attributes is skipped at the top of
        // the loop.
        while (cursor < text.Length)
        {
            while (cursor < text.Length && char.IsWhiteSpace(text[cursor])) cursor++;
            if (cursor >= text.Length) break;
            var nameStart = cursor;
            while (cursor < text.Length && text[cursor] != '[' && !char.IsWhiteSpace(text[cursor])) cursor++;
            var name = text[nameStart..cursor];

            // A bare word with no '[' becomes a value-less attribute; ReadIdentity relies on this
            // to find the product name.
            if (cursor >= text.Length || text[cursor] != '[')
            {
                if (name.Length > 0) attributes.Add(new EcosAttribute(name, Array.Empty<string>()));
                continue;
            }

            cursor++;                       // past '['
            var values = new List<string>();
            var current = new StringBuilder();
            var inQuote = false;
            while (cursor < text.Length)
            {
                var c = text[cursor];
                if (inQuote)
                {
                    // Inside quotes a doubled quote stands for one literal quote, the inverse of
                    // Quote; e.g. "a""b" reads as a"b.
                    if (c == '"' && cursor + 1 < text.Length && text[cursor + 1] == '"')
                    {
                        current.Append('"');
                        cursor += 2;
                    }
                    else if (c == '"')
                    {
                        inQuote = false;
                        cursor++;
                    }
                    else
                    {
                        current.Append(c);
                        cursor++;
                    }
                    continue;
                }

                // A ',' or ']' inside quotes stays part of the value, because this branch runs
                // only when not in a quote.
                if (c == '"') { inQuote = true; cursor++; continue; }
                // The first unquoted ']' closes the value list even when values are empty, so
                // "x[]" yields one empty-string value.
                if (c == ']') { cursor++; break; }
                // Values are trimmed as they are split, so "func[3, 1]" gives "3" and "1".
                if (c == ',') { values.Add(current.ToString().Trim()); current.Clear(); cursor++; continue; }
                current.Append(c);
                cursor++;
            }
            // Runs also when the text ends before ']', so a cut-off line still keeps its last
            // partial value.
            values.Add(current.ToString().Trim());
            attributes.Add(new EcosAttribute(name, values));
        }
        return new EcosLine(objectId, text, attributes);
    }

    // --- composing -----------------------------------------------------------

    internal static byte[] SystemInfo() => Frame(SystemInfoCommand);

    internal static byte[] SystemStatus() => Frame(SystemStatusCommand);

    internal static byte[] ViewSystem() => Frame(ViewSystemCommand);

    internal static byte[] ReleaseSystem() => Frame(ReleaseSystemCommand);

    internal static byte[] Power(bool on) => Frame(on ? PowerOnCommand : PowerOffCommand);

    internal static byte[] FeedbackModules() => Frame(FeedbackModulesCommand);

    internal static byte[] ViewFeedbackManager() => Frame(ViewFeedbackManagerCommand);

    internal static byte[] ReleaseFeedbackManager() => Frame(ReleaseFeedbackManagerCommand);

    internal static string ViewModuleCommand(int module) => "request(" + Text(module) + ", view)";

    // Only a feedback module id is framed; anything else answers null.
    internal static byte[] ViewModule(int module) =>
        IsFeedbackModule(module)
            ? Frame(ViewModuleCommand(module))
            : null;

    internal static string ReleaseModuleCommand(int module) => "release(" + Text(module) + ", view)";

    internal static byte[] ReleaseModule(int module) =>
        IsFeedbackModule(module)
            ? Frame(ReleaseModuleCommand(module))
            : null;

    internal static string ModuleStateCommand(int module) => "get(" + Text(module) + ", state)";

    internal static byte[] ModuleState(int module) =>
        IsFeedbackModule(module)
            ? Frame(ModuleStateCommand(module))
            : null;

    internal static bool IsFeedbackModule(int objectId) =>
        (objectId >= FirstS88Module && objectId <= LastS88Module)
        || (objectId >= FirstDetectorModule && objectId <= LastDetectorModule);

    // Sensor addresses: S88 modules 100-163 take 16 addresses each from 0;
    // detector modules 200-299 take 16 addresses each from DetectorSensorBase.
    internal static int SensorAddress(int module, int port) =>
        module < FirstDetectorModule
            ? (module - FirstS88Module) * PortsPerModulePosition + port
            : DetectorSensorBase + (module - FirstDetectorModule) * PortsPerModulePosition + port;

    internal static byte[] Accessories() => Frame(AccessoriesCommand);

    internal static byte[] ViewAccessoryManager() => Frame(ViewAccessoryManagerCommand);

    internal static byte[] ReleaseAccessoryManager() => Frame(ReleaseAccessoryManagerCommand);

    // The drive reading is `state`, not `position`.
    // An unknown object answers `<END 15 (ERR_UNKNOWN_OBJECT)>` — the <REPLY> never happens.
    internal static string AccessoryStateCommand(int accessory) =>
        "get(" + Text(accessory) + ", state)";

    internal static byte[] AccessoryState(int accessory) =>
        IsAccessoryObject(accessory)
            ? Frame(AccessoryStateCommand(accessory))
            : null;

    // `request(x, view)` on an object id is its own live attachment.
    internal static string ViewAccessoryCommand(int accessory) =>
        "request(" + Text(accessory) + ", view)";

    internal static byte[] ViewAccessory(int accessory) =>
        IsAccessoryObject(accessory)
            ? Frame(ViewAccessoryCommand(accessory))
            : null;

    internal static string ReleaseAccessoryCommand(int accessory) =>
        "release(" + Text(accessory) + ", view)";

    internal static byte[] ReleaseAccessory(int accessory) =>
        IsAccessoryObject(accessory)
            ? Frame(ReleaseAccessoryCommand(accessory))
            : null;

    // `state` is two words — [0, off/red], [1, on/green] — and the write
    // `switch[DCCnr]` on the accessory manager does the same by DCC address.
    internal static string SetAccessoryStateCommand(int accessory, bool thrown) =>
        "set(" + Text(accessory) + ", state[" + (thrown ? "1" : "0") + "])";

    internal static byte[] SetAccessoryState(int accessory, bool thrown) =>
        IsAccessoryObject(accessory)
            ? Frame(SetAccessoryStateCommand(accessory, thrown))
            : null;

    // `switch` here is g = green (straight), r = red (turnout).
    internal static string SwitchAccessoryCommand(int address, bool thrown) =>
        "set(11, switch[DCC" + Text(address) + (thrown ? "r" : "g") + "])";

    internal static byte[] SwitchAccessory(int address, bool thrown) =>
        address < MinimumAccessoryAddress || address > MaximumAccessoryAddress
            ? null
            : Frame(SwitchAccessoryCommand(address, thrown));

    internal static bool IsAccessoryObject(int objectId) =>
        objectId >= FirstAccessoryObject && objectId <= LastAccessoryObject;

    internal static byte[] Locomotives() => Frame(LocomotivesCommand);

    internal static byte[] ViewLocomotiveManager() => Frame(ViewLocomotiveManagerCommand);

    internal static byte[] ReleaseLocomotiveManager() => Frame(ReleaseLocomotiveManagerCommand);

    internal static string ViewLocomotiveCommand(int locomotive) =>
        "request(" + Text(locomotive) + ", view)";

    internal static byte[] ViewLocomotive(int locomotive) =>
        IsLocomotiveObject(locomotive)
            ? Frame(ViewLocomotiveCommand(locomotive))
            : null;

    internal static string ReleaseLocomotiveCommand(int locomotive) =>
        "release(" + Text(locomotive) + ", view)";

    internal static byte[] ReleaseLocomotive(int locomotive) =>
        IsLocomotiveObject(locomotive)
            ? Frame(ReleaseLocomotiveCommand(locomotive))
            : null;

    // `force` is per locomotive and non-persistent (LOCOLIST0 CONTROL_FORCE).
    internal static string ControlCommand(int objectId, bool force = false) =>
        "request(" + Text(objectId) + ", control" + (force ? ", force" : "") + ")";

    internal static byte[] Control(int objectId, bool force = false) =>
        IsLocomotiveObject(objectId) || IsAccessoryObject(objectId)
            ? Frame(ControlCommand(objectId, force))
            : null;

    internal static string ReleaseControlCommand(int objectId) =>
        "release(" + Text(objectId) + ", control)";

    internal static byte[] ReleaseControl(int objectId) =>
        IsLocomotiveObject(objectId) || IsAccessoryObject(objectId)
            ? Frame(ReleaseControlCommand(objectId))
            : null;

    // The seam speaks 0..128; the wire speed is 0 for a stop, 1 for an emergency
    // stop and at most MaximumSpeed otherwise, so 127 is never sent.
    internal static string SpeedCommand(int locomotive, int speed128) =>
        "set(" + Text(locomotive) + ", speed[" + Text(WireSpeed(speed128)) + "])";

    internal static byte[] Speed(int locomotive, int speed128)
    {
        // 128 is allowed in and capped by WireSpeed, so the seam range 0..128 never reaches the
        // wire as 127 or 128.
        if (!IsLocomotiveObject(locomotive) || speed128 is < 0 or > 128) return null;
        return Frame(SpeedCommand(locomotive, speed128));
    }

    // 0 and below is 0, 1 stays 1, everything above is capped at MaximumSpeed.
    internal static int WireSpeed(int speed128) =>
        speed128 <= 0
            ? 0
            : speed128 == EmergencyStopSpeed
                ? EmergencyStopSpeed
                : Math.Min(speed128, MaximumSpeed);

    /// <summary>
    /// Wire values outside 0..126 fold to the ends, so a reported 127 reads as 126.
    /// </summary>
    internal static int SeamSpeed(int wire) => Math.Clamp(wire, 0, MaximumSpeed);

    internal static string DirectionCommand(int locomotive, bool forward) =>
        "set(" + Text(locomotive) + ", dir[" + (forward ? "0" : "1") + "])";

    internal static byte[] Direction(int locomotive, bool forward) =>
        IsLocomotiveObject(locomotive)
            ? Frame(DirectionCommand(locomotive, forward))
            : null;

    // Drives speed and direction in one command.
    internal static string DriveCommand(int locomotive, int speed128, bool forward) =>
        "set(" + Text(locomotive) + ", dir[" + (forward ? "0" : "1") + "], speed[" + Text(WireSpeed(speed128)) + "])";

    internal static byte[] Drive(int locomotive, int speed128, bool forward)
    {
        // Same limits as Speed; an unknown object or speed outside 0..128 gives null rather than a
        // frame.
        if (!IsLocomotiveObject(locomotive) || speed128 is < 0 or > 128) return null;
        return Frame(DriveCommand(locomotive, speed128, forward));
    }

    internal static string FunctionCommand(int locomotive, int function, bool on) =>
        "set(" + Text(locomotive) + ", func[" + Text(function) + ", " + (on ? "1" : "0") + "])";

    internal static byte[] Function(int locomotive, int function, bool on)
    {
        // Functions 0..MaximumFunction only; the on/off flag is sent as 1 or 0 after the function
        // number.
        if (!IsLocomotiveObject(locomotive) || function is < 0 or > MaximumFunction) return null;
        return Frame(FunctionCommand(locomotive, function, on));
    }

    internal static string StopCommand(int locomotive) => "set(" + Text(locomotive) + ", stop)";

    internal static byte[] Stop(int locomotive) =>
        IsLocomotiveObject(locomotive)
            ? Frame(StopCommand(locomotive))
            : null;

    // --- create: cab roster (LOCOLIST0) --------------------------------------
    // The wire:
    //     create(10, addr[9], name["Shunter"], protocol[MM28], append)
    // The name is quoted with embedded quotes doubled; an address outside
    // 1..9999 or an empty protocol is not framed.
    internal static string CreateLocomotiveCommand(int address, string name, string protocol) =>
        "create(" + LocomotiveManager + ", addr[" + Text(address) + "], name[" + Quote(name) + "], protocol["
            + protocol + "], append)";

    internal static byte[] CreateLocomotive(int address, string name, string protocol)
    {
        // An empty name is still framed as "" but an empty protocol is refused; a null protocol or
        // name throws.
        if (address < MinimumLocomotiveAddress || address > MaximumLocomotiveAddress
                || protocol.Length == 0) return null;
        return Frame(CreateLocomotiveCommand(address, name, protocol));
    }

    /// <summary>
    /// Doubles every embedded quote so ReadLine can restore it, e.g. Big "Boy" becomes "Big
    /// ""Boy""".
    /// </summary>
    internal static string Quote(string value) => "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    internal static bool IsLocomotiveObject(int objectId) =>
        objectId >= FirstLocomotiveObject && objectId <= LastLocomotiveObject;

    // --- replies -------------------------------------------------------------

    // Identity comes out of the reply to `get(1, info)`: the first attribute
    // without values is the product, and ProtocolVersion, ApplicationVersion and
    // HardwareVersion are read by name.
    internal static EcosStationIdentity ReadIdentity(EcosFrame frame)
    {
        var product = "";
        var protocol = "";
        var application = "";
        var hardware = "";
        foreach (var line in frame.Lines)
            foreach (var attribute in line.Attributes)
            {
                if (attribute.Values.Count == 0)
                {
                    // Only the first value-less attribute is kept as the product, so later bare
                    // words on any line are ignored.
                    if (product.Length == 0) product = attribute.Name;
                }
                else if (string.Equals(attribute.Name, "ProtocolVersion", StringComparison.OrdinalIgnoreCase))
                    protocol = attribute.Value;
                else if (string.Equals(attribute.Name, "ApplicationVersion", StringComparison.OrdinalIgnoreCase))
                    application = attribute.Value;
                else if (string.Equals(attribute.Name, "HardwareVersion", StringComparison.OrdinalIgnoreCase))
                    hardware = attribute.Value;
            }
        return new EcosStationIdentity(product, protocol, application, hardware);
    }

    internal static bool IsStationIdentity(EcosFrame frame, EcosStationIdentity identity)
    {
        // Either the product or any raw line containing "ECoS" ignoring case is enough to count as
        // identified.
        if (identity.Product.Contains(StationToken, StringComparison.OrdinalIgnoreCase)) return true;
        return frame.Lines.Any(line => line.Text.Contains(StationToken, StringComparison.OrdinalIgnoreCase));
    }

    // `get(1, status)` answers the power state as status[GO]/status[STOP];
    // SHUTDOWN also reads as off.
    internal static bool? ReadPower(EcosLine line)
    {
        var status = line.Find("status");
        // A missing status attribute and an unknown word both give null, meaning the power state
        // is unknown, not off.
        if (status is null) return null;
        var word = status.Value;
        if (string.Equals(word, "GO", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(word, "STOP", StringComparison.OrdinalIgnoreCase)
            || string.Equals(word, "SHUTDOWN", StringComparison.OrdinalIgnoreCase)) return false;
        return null;
    }

    // Per the command reference, `queryObjects(26, ports)` lists feedback modules with port counts of 8 or 16.
    internal static IReadOnlyList<EcosFeedbackModule> ReadFeedbackModules(EcosFrame frame)
    {
        var modules = new List<EcosFeedbackModule>();
        foreach (var line in frame.Lines)
        {
            // Lines for other object ids, such as the manager's own line, are skipped.
            if (!IsFeedbackModule(line.ObjectId)) continue;
            var ports = line.Find("ports");
            if (ports is not null)
            {
                var count = ports.Number(0);
                // A port count other than 8 or 16, including a non-numeric one read as 0, drops
                // the module from the list.
                if (count is SmallModulePorts or LargeModulePorts)
                    modules.Add(new EcosFeedbackModule(line.ObjectId, count));
            }
        }
        return modules;
    }

    // The module state returned by `get(<id>, state)` is a number.
    // A non-numeric or negative value reads as unknown.
    internal static int? ReadModuleState(EcosLine line)
    {
        var reading = line.Find("state");
        if (reading is null) return null;
        var state = reading.Value;
        // An empty value counts as unknown rather than 0, since Number's fallback here is -1.
        if (state.Length == 0) return null;
        var number = Number(state, fallback: -1);
        // Zero is a valid state; only a negative or unparsed value gives null.
        return number >= 0 ? number : null;
    }

    // An accessory reports its address as addr (or addrext); its leading digits
    // are the DCC number. The object id is taken from the line that answered.
    internal static IReadOnlyList<EcosAccessory> ReadAccessories(EcosFrame frame)
    {
        var accessories = new List<EcosAccessory>();
        foreach (var line in frame.Lines)
        {
            if (!IsAccessoryObject(line.ObjectId)) continue;
            // addr is preferred; addrext is read only when addr is absent.
            var address = line.Find("addr") ?? line.Find("addrext");
            if (address is null) continue;
            // Only the leading digits count, e.g. "12g" gives 12; no leading digit gives an empty
            // string and so 0, which the range check drops.
            var number = Number(new string(address.Value.TakeWhile(char.IsDigit).ToArray()));
            // An address outside 1..MaximumAccessoryAddress drops the accessory rather than
            // clamping it.
            if (number is < MinimumAccessoryAddress or > MaximumAccessoryAddress) continue;
            accessories.Add(new EcosAccessory(line.ObjectId, number));
        }
        return accessories;
    }

    // state[0] = off/red, state[1] = on/green.
    internal static bool? ReadAccessoryState(EcosLine line)
    {
        var word = line.Find("state");
        // Only exactly "0" or "1" is read; any other word, spaces, or a missing state give null.
        return word?.Value switch { "0" => false, "1" => true, _ => null };
    }

    // Speed steps are not on the LOCOLIST0 wire; the protocol name tells them.
    internal static IReadOnlyList<EcosLocomotive> ReadLocomotives(EcosFrame frame)
    {
        var locomotives = new List<EcosLocomotive>();
        foreach (var line in frame.Lines)
        {
            if (!IsLocomotiveObject(line.ObjectId)) continue;
            var address = line.Find("addr");
            if (address is null) continue;
            // A non-numeric addr reads as 0 and is then dropped by the range check.
            var number = address.Number(0);
            if (number is < MinimumLocomotiveAddress or > MaximumLocomotiveAddress) continue;
            locomotives.Add(new EcosLocomotive(
                line.ObjectId,
                number,
                line.Find("name")?.Value ?? "",
                line.Find("protocol")?.Value ?? ""));
        }
        return locomotives;
    }

    // Speed steps from the protocol string's ending: 128, 28, 27, 14 or 32; anything else is 0.
    internal static int SpeedStepsOf(string protocol)
    {
        // Order matters: "128" must be tested before "28", since every name ending in 128 also
        // ends in 28.
        if (protocol.EndsWith("128", StringComparison.OrdinalIgnoreCase)) return 128;
        if (protocol.EndsWith("28", StringComparison.OrdinalIgnoreCase)) return 28;
        if (protocol.EndsWith("27", StringComparison.OrdinalIgnoreCase)) return 27;
        if (protocol.EndsWith("14", StringComparison.OrdinalIgnoreCase)) return 14;
        // A protocol ending in none of these, including an empty one, gives 0.
        return protocol.EndsWith("32", StringComparison.OrdinalIgnoreCase) ? 32 : 0;
    }

    internal static bool Says(EcosLine line, string token)
    {
        var msg = line.Find("msg");
        // The token may appear at any position among msg's values, matched ignoring case.
        return msg is not null && msg.Values.Any(value => string.Equals(value, token, StringComparison.OrdinalIgnoreCase));
    }

    // switching[1] while an accessory moves, switching[0] once it has settled.
    internal static bool Switched(EcosLine line)
    {
        var switching = line.Find("switching");
        // A non-numeric or missing switching value reads as -1, so only an explicit 0 counts as
        // settled.
        return switching is not null && switching.Number(-1) == 0;
    }

    // An ECoS reply code is not the scheme's reason. Unknown codes map to refusal.
    internal static string RefusalFor(int resultCode) =>
        resultCode switch
        {
            ResultObjectUnknown => ObjectUnknown,
            ResultNoControl => ControlHeldElsewhere,
            _ => CommandRefused,
        };
}
