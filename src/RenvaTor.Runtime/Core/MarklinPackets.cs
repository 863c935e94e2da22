using System;
using System.Buffers.Binary;
using System.Globalization;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The Märklin CAN frame: builders for the commands this runtime sends and
/// readers for the answers it receives.
/// </summary>
internal static class MarklinPackets
{
    /// <summary>A frame on the wire is always thirteen bytes.</summary>
    internal const int FrameBytes = 13;

    /// <summary>Payload is at most eight bytes.</summary>
    internal const int DataBytes = 8;

    // ---- Commands --------------------------------------------------------

    /// <summary>System commands: stop, go, halt and the rest.</summary>
    internal const int System = 0x00;

    /// <summary>Locomotive discovery.</summary>
    internal const int LocoDiscovery = 0x01;

    /// <summary>Write the mfx hash which a decoder has to answer to.</summary>
    internal const int MfxBind = 0x02;

    /// <summary>Read the mfx hash a decoder currently answers to.</summary>
    internal const int MfxVerify = 0x03;

    /// <summary>Locomotive speed.</summary>
    internal const int LocoSpeed = 0x04;

    /// <summary>Direction as a command of its own.</summary>
    internal const int LocoDirection = 0x05;

    /// <summary>Switch one function or ask for its state.</summary>
    internal const int LocoFunction = 0x06;

    /// <summary>Read one configuration variable.</summary>
    internal const int ReadConfig = 0x07;

    /// <summary>Write one configuration variable.</summary>
    internal const int WriteConfig = 0x08;

    /// <summary>Throw or close an accessory.</summary>
    internal const int Accessory = 0x0b;

    /// <summary>The decoder&#8217;s own configuration.</summary>
    internal const int AccessoryConfig = 0x0c;

    /// <summary>Ask an S88 bus to clock its modules.</summary>
    internal const int S88Poll = 0x10;

    /// <summary>One contact as addressed by device and contact.</summary>
    internal const int S88Event = 0x11;

    /// <summary>A contact of the older bus.</summary>
    internal const int Sx1Event = 0x12;

    /// <summary>The discovery ping and its answer.</summary>
    internal const int Ping = 0x18;

    /// <summary>The station&#8217;s own status and configuration data.</summary>
    internal const int StatusData = 0x1d;

    /// <summary>A bulk data exchange.</summary>
    internal const int DataQuery = 0x20;

    /// <summary>Layout configuration data stream.</summary>
    internal const int ConfigStream = 0x21;

    // ---- Subcommands of the system command -------------------------------

    internal const int SystemStop = 0x00;
    internal const int SystemGo = 0x01;
    internal const int SystemHalt = 0x02;
    internal const int LocoEmergencyStop = 0x03;
    internal const int LocoCycleEnd = 0x04;
    internal const int LocoProtocol = 0x05;
    internal const int SwitchTime = 0x06;
    internal const int MfxFastRead = 0x07;
    internal const int TrackProtocol = 0x08;
    internal const int MfxCounter = 0x09;
    internal const int SystemOverload = 0x0a;
    internal const int SystemStatus = 0x0b;
    internal const int SystemIdentifier = 0x0c;
    internal const int SystemReset = 0x80;

    // ---- The address space -----------------------------------------------

    internal const uint MotorolaLocoBase = 0x0000;
    internal const uint MotorolaLocoLast = 0x03ff;

    internal const uint Sx1Base = 0x0800;
    internal const uint Sx1Last = 0x0bff;

    internal const uint MotorolaAccessoryBase = 0x3000;
    internal const uint MotorolaAccessoryLast = 0x33ff;

    internal const uint DccAccessoryBase = 0x3800;
    internal const uint DccAccessoryLast = 0x3fff;

    internal const uint MfxBase = 0x4000;
    internal const uint MfxLast = 0x7fff;

    internal const uint Sx2Base = 0x8000;
    internal const uint Sx2Last = 0xbfff;

    internal const uint DccLocoBase = 0xc000;
    internal const uint DccLocoLast = 0xffff;

    /// <summary>Addresses a command to every device at once.</summary>
    internal const uint BroadcastUid = 0x00000000;

    /// <summary>A uid which has not been allocated yet.</summary>
    internal const uint UninitializedUid = 0xffffffff;

    // ---- Ranges ----------------------------------------------------------

    internal const int MotorolaLocoAddresses = 1024;
    internal const int MotorolaAccessoryAddresses = 1024;
    internal const int DccLocoAddresses = 1 << 14;
    internal const int DccAccessoryAddresses = 1 << 11;
    internal const int MinimumLocomotiveAddress = 1;
    internal const int MaximumLocomotiveAddress = 9999;
    internal const int MinimumAccessoryAddress = 1;
    internal const int MaximumAccessoryAddress = 2048;

    /// <summary>System-wide speed range, a thousand steps.</summary>
    internal const int MaximumSystemSpeed = 1000;

    /// <summary>Largest speed value the wire carries.</summary>
    internal const int SystemSpeedCeiling = 1023;

    /// <summary>System units per seam step.</summary>
    internal const int StepWidth126 = 8;

    /// <summary>System value of the emergency stop.</summary>
    internal const int EmergencyStopSpeed = 1;

    internal const int MaximumSeamSpeed = 128;

    /// <summary>Highest function number.</summary>
    internal const int MaximumFunction = 31;

    /// <summary>Direction values.</summary>
    internal const int DirectionKeep = 0b00;

    internal const int DirectionForward = 0b01;
    internal const int DirectionReverse = 0b10;
    internal const int DirectionToggle = 0b11;

    /// <summary>Turnout positions.</summary>
    internal const int PositionThrown = 0;

    internal const int PositionClosed = 1;

    /// <summary>Solenoid power.</summary>
    internal const int AccessoryPowerOff = 0;

    internal const int AccessoryPowerOn = 1;

    /// <summary>One unit of switch time on the wire.</summary>
    internal const int SwitchTimeMilliseconds = 10;

    /// <summary>Default turnout switch time.</summary>
    internal const int DefaultSwitchTimeMilliseconds = 200;

    internal const int MinimumSwitchTimeMilliseconds = 10;

    /// <summary>Two seconds.</summary>
    internal const int MaximumSwitchTimeMilliseconds = 2000;

    /// <summary>Contacts per S88 module.</summary>
    internal const int PortsPerModule = 16;

    /// <summary>Contacts with addresses of their own.</summary>
    internal const int MaximumContact = 1 << 14;

    /// <summary>And the modules which make them up.</summary>
    internal const int MaximumModules = 1 << 10;

    // ---- Device names ----------------------------------------------------

    internal const int DeviceTrackFormatProcessor = 0x0000;
    internal const int DeviceGleisbox = 0x0010;
    internal const int DeviceConnect6021 = 0x0020;
    internal const int DeviceMobileStation2 = 0x0030;
    internal const int DeviceWireless = 0xffe0;
    internal const int DeviceCs2Gui = 0xffff;

    /// <summary>
    /// An unknown device is shown by its number as four hex digits, so every value gets a name.
    /// </summary>
    internal static string DeviceName(int device) => device switch
    {
        DeviceTrackFormatProcessor => "Track format processor",
        DeviceGleisbox => "Gleisbox",
        DeviceConnect6021 => "Connect 6021",
        DeviceMobileStation2 => "Mobile Station 2",
        DeviceWireless => "Wireless device",
        DeviceCs2Gui => "CS2/CS3",
        _ => "Device 0x" + device.ToString("X4", CultureInfo.InvariantCulture),
    };

    /// <summary>Whether a device is one of the protocol devices or a command station.</summary>
    internal static bool IsCommandStation(int device) => device is
        DeviceTrackFormatProcessor or DeviceGleisbox or DeviceConnect6021 or DeviceCs2Gui;

    // ---- Error codes and the hash ----------------------------------------

    internal const string StationNotIdentified = "marklin_station_not_identified";
    internal const string FrameMalformed = "marklin_frame_malformed";
    internal const string CommandRefused = "marklin_command_refused";
    internal const string Overload = "marklin_overload";
    internal const string Stale = "marklin_stale";
    internal const string LocomotiveUnknown = "marklin_loco_unknown";
    internal const string HashCollision = "marklin_hash_collision";

    /// <summary>
    /// Bits eight and nine are forced on in every hash made here. For example, uid 0x12345678 folds
    /// to 0x1234 ^ 0x5678 = 0x444c, and the marker turns it into 0x474c.
    /// </summary>
    internal const int HashMarkerSet = 0x300;
    /// <summary>
    /// Bit seven is forced off after the marker is applied, so no order of set and clear can leave
    /// it on.
    /// </summary>
    internal const int HashMarkerClear = 0x80;
    /// <summary>
    /// A CV number takes ten bits: two beside the index in one byte and eight in the next.
    /// </summary>
    internal const int MaximumCv = 1023;

    /// <summary>Folds a uid&#8217;s halves into a hash with the marker bits set and bit seven clear.</summary>
    internal static int Hash(uint uid) =>
        (((int)uid >>> 16 ^ (int)uid) & 0xffff | HashMarkerSet) & ~HashMarkerClear;

    /// <summary>Whether a hash is one a frame may carry: within sixteen bits,
    /// both marker bits set and bit seven clear.</summary>
    internal static bool IsWellFormedHash(int hash) =>
        hash is >= 0 and <= 0xffff
        && (hash & HashMarkerSet) == HashMarkerSet
        && (hash & HashMarkerClear) == 0;

    /// <summary>The next hash, wrapped and marked the same way as a uid&#8217;s,
    /// so that it is always well formed again.</summary>
    internal static int NextHash(int hash) =>
        ((hash + 1) & 0xffff | HashMarkerSet) & ~HashMarkerClear;

    // ---- Encoder ---------------------------------------------------------

    /// <summary>
    /// Builds one frame. The command is eight bits, the hash sixteen bits,
    /// and the data is at most eight bytes.
    /// </summary>
    internal static byte[] Build(int command, bool response, int hash, ReadOnlySpan<byte> data)
    {
        // A command above 255 cannot fit the two bits it is split across, so it is refused rather
        // than truncated.
        if (command is < 0 or > (1 << 8) - 1)
            throw new global::System.IO.InvalidDataException(FrameMalformed);
        // Sixteen bits are the most bytes two and three can hold.
        if (hash is < 0 or > (1 << 16) - 1)
            throw new global::System.IO.InvalidDataException(FrameMalformed);
        // More than eight bytes would run past the end of the frame.
        if (data.Length > DataBytes)
            throw new global::System.IO.InvalidDataException(FrameMalformed);

        var frame = new byte[FrameBytes];
        // The command may use all eight bits, so bit seven goes alone into the lowest bit of byte
        // zero and the other seven move into byte one. For example, command 0x04 without response
        // gives byte zero 0x00 and byte one 0x08.
        frame[0] = (byte)(command >> 7 & 0x01);
        // The lowest bit of byte one is the response flag. Readers rely on this bit to tell an
        // answer from a request.
        frame[1] = (byte)((command << 1 & 0xfe) | (response ? 1 : 0));
        // The hash is written most significant byte first. For example, 0x474c gives byte two 0x47
        // and byte three 0x4c.
        frame[2] = (byte)(hash >> 8 & 0xff);
        frame[3] = (byte)(hash & 0xff);
        // Byte four carries the real payload length. The trailing bytes of the thirteen stay zero
        // when the data is shorter than eight.
        frame[4] = (byte)data.Length;
        // The payload always starts at byte five. The earlier length check keeps this copy inside
        // the thirteen bytes.
        data.CopyTo(frame.AsSpan(5));
        return frame;
    }

    /// <summary>
    /// Reads one frame, or returns null if it is not one.
    /// </summary>
    internal static MarklinFrame? Read(ReadOnlySpan<byte> frame)
    {
        // Only a buffer of exactly thirteen bytes counts as a frame. A short or long buffer gives
        // null instead of an exception.
        if (frame.Length != FrameBytes) return null;
        var length = frame[4];
        // A length byte above eight describes more data than the frame has room for.
        if (length > DataBytes) return null;
        // All eight payload bytes are copied whatever the length says. Callers must bound their
        // reads by the frame's length.
        var payload = new byte[DataBytes];
        frame.Slice(5, DataBytes).CopyTo(payload);
        return new MarklinFrame(
            Priority: frame[0] >> 1 & 0x0f,
            Command: (frame[0] & 0x01) << 7 | frame[1] >> 1,
            Response: (frame[1] & 0x01) == 1,
            Hash: frame[2] << 8 | frame[3],
            Length: length,
            Data: payload);
    }

    /// <summary>A frame&#8217;s UID followed by the given bytes.</summary>
    private static byte[] Uid(uint uid, params byte[] rest)
    {
        // The uid takes four bytes, so the rest may be at most four bytes. Otherwise the data
        // exceeds eight and the frame builder throws.
        var data = new byte[4 + rest.Length];
        // The uid is written most significant byte first.
        data[0] = (byte)(uid >> 24);
        data[1] = (byte)(uid >> 16);
        data[2] = (byte)(uid >> 8);
        data[3] = (byte)uid;
        rest.CopyTo(data, 4);
        return data;
    }

    // ---- Command builders ------------------------------------------------
    //
    // Each returns null for what cannot be framed rather than framing it.

    /// <summary>Locomotive address to uid in the given protocol&#8217;s space.</summary>
    internal static uint? LocomotiveUid(int address, MarklinTrackProtocol protocol) =>
        address < MinimumLocomotiveAddress ? null : protocol switch
        {
            MarklinTrackProtocol.Motorola => address < MotorolaLocoAddresses ? (uint)address : null,
            MarklinTrackProtocol.Mfx => address < MfxLast - MfxBase + 1 ? MfxBase + (uint)address : null,
            MarklinTrackProtocol.Dcc => address < DccLocoLast - DccLocoBase + 1 ? DccLocoBase + (uint)address : null,
            _ => null,
        };

    /// <summary>
    /// A uid back to a decimal address in the given protocol&#8217;s space.
    /// </summary>
    internal static int? LocomotiveAddress(uint uid, MarklinTrackProtocol protocol) => protocol switch
    {
        MarklinTrackProtocol.Motorola => uid is >= MotorolaLocoBase and <= MotorolaLocoLast && uid > 0
            ? (int)uid : null,
        MarklinTrackProtocol.Mfx => uid is >= MfxBase and <= MfxLast ? (int)(uid - MfxBase) : null,
        MarklinTrackProtocol.Dcc => uid is >= DccLocoBase and <= DccLocoLast ? (int)(uid - DccLocoBase) : null,
        _ => null,
    };

    /// <summary>Accessory address to uid. Motorola accessories live in a
    /// space of their own; mfx and DCC accessories share the DCC space.</summary>
    internal static uint? AccessoryUid(int address, MarklinTrackProtocol protocol) =>
        address < MinimumAccessoryAddress ? null : protocol switch
        {
            MarklinTrackProtocol.Motorola =>
                address <= MotorolaAccessoryAddresses ? MotorolaAccessoryBase + (uint)address - 1 : null,
            MarklinTrackProtocol.Mfx or MarklinTrackProtocol.Dcc =>
                address <= DccAccessoryAddresses ? DccAccessoryBase + (uint)address - 1 : null,
            _ => null,
        };

    /// <summary>
    /// An accessory uid back to its decimal address. The protocol argument
    /// selects which space the uid is read in.
    /// </summary>
    internal static int? AccessoryAddress(uint uid, MarklinTrackProtocol protocol) => protocol switch
    {
        MarklinTrackProtocol.Motorola when uid is >= MotorolaAccessoryBase and <= MotorolaAccessoryLast =>
            (int)(uid - MotorolaAccessoryBase) + 1,
        MarklinTrackProtocol.Mfx or MarklinTrackProtocol.Dcc when uid is >= DccAccessoryBase and <= DccAccessoryLast =>
            (int)(uid - DccAccessoryBase) + 1,
        _ => null,
    };

    /// <summary>
    /// A decoder&#8217;s seam value to system-wide units: zero up to one, then
    /// eight per step, capped at the system maximum.
    /// </summary>
    internal static int SystemSpeed(int seamSpeed)
    {
        // Seam values zero and one both map to a standstill of zero.
        if (seamSpeed <= 1) return 0;
        // Values above 127 are treated as 127. The result counts steps from one, so seam two is
        // step one.
        var step = Math.Min(seamSpeed, 127) - 1;
        // Step one lands on one and each further step adds eight. For example, seam 3 gives 9, and
        // seam 127 gives 1001, which is capped to 1000.
        return Math.Min(MaximumSystemSpeed,
                        EmergencyStopSpeed + (step - 1) * StepWidth126);
    }

    /// <summary>The seam value of a system speed.</summary>
    internal static int SeamSpeed(int systemSpeed)
    {
        // Zero and negative speeds stop the decoder.
        if (systemSpeed <= 0) return 0;
        // Inputs above 1023 are clamped first. The half-step is added before dividing so the
        // result rounds to the nearest step. For example, 9 gives 1 + 12/8 = 2.
        var step = 1 + (Math.Min(systemSpeed, SystemSpeedCeiling) - 1
                        + StepWidth126 / 2) / StepWidth126;
        // One more than the step keeps the inverse of the seam mapping: 9 returns seam 3, and 1000
        // gives step 126, which returns seam 127.
        return Math.Min(127, step + 1);
    }

    /// <summary>Track power.</summary>
    internal static byte[] Power(bool on, int hash) =>
        Build(System, false, hash, Uid(BroadcastUid, on ? (byte)1 : (byte)0));

    /// <summary>Emergency stop of every device.</summary>
    internal static byte[] Halt(int hash) =>
        Build(System, false, hash, Uid(BroadcastUid, SystemHalt));

    /// <summary>Emergency stop of one locomotive.</summary>
    internal static byte[] EmergencyStop(uint locomotive, int hash) =>
        Build(System, false, hash, Uid(locomotive, LocoEmergencyStop));

    /// <summary>
    /// Turnout switch time for every device; null for a time the wire could
    /// not carry.
    /// </summary>
    internal static byte[]? DefaultSwitchTime(int milliseconds, int hash)
    {
        // 163000 ms makes 16300 units, which still fits the two bytes written below.
        if (milliseconds is < 0 or > 163000) return null;
        // Integer division drops any part of a unit. For example, 15 ms goes out as one unit,
        // which is 10 ms.
        var units = milliseconds / SwitchTimeMilliseconds;
        // The unit count is written high byte first.
        return Build(System, false, hash, Uid(BroadcastUid, SwitchTime, (byte)(units >> 8), (byte)units));
    }

    /// <summary>The track protocols the station is to generate.</summary>
    internal static byte[] TrackProtocols(bool motorola, bool mfx, bool dcc, int hash) =>
        Build(System, false, hash, Uid(BroadcastUid, TrackProtocol,
            (byte)((motorola ? 1 : 0) | (mfx ? 2 : 0) | (dcc ? 4 : 0))));

    /// <summary>Asks a station for the status of one channel.</summary>
    internal static byte[] StatusChannel(uint station, int channel, int hash) =>
        Build(System, false, hash, Uid(station, SystemStatus, (byte)channel));

    /// <summary>One index of the station&#8217;s own configuration data.</summary>
    internal static byte[] StatusConfiguration(uint station, int index, int hash) =>
        Build(StatusData, false, hash, Uid(station, (byte)index));

    /// <summary>
    /// Writes a locomotive&#8217;s system speed in two bytes; null for a value
    /// the range cannot carry.
    /// </summary>
    internal static byte[]? Drive(uint locomotive, int systemSpeed, int hash)
    {
        // 1023 is the most the two speed bytes carry here, so the high byte is at most three.
        if (systemSpeed is < 0 or > SystemSpeedCeiling) return null;
        return Build(LocoSpeed, false, hash,
            Uid(locomotive, (byte)(systemSpeed >> 8), (byte)systemSpeed));
    }

    /// <summary>Sets direction without speed.</summary>
    internal static byte[] Direction(uint locomotive, bool forward, int hash) =>
        Build(LocoDirection, false, hash,
            Uid(locomotive, (byte)(forward ? DirectionForward : DirectionReverse)));

    /// <summary>Asks for a locomotive&#8217;s speed.</summary>
    internal static byte[] AskSpeed(uint locomotive, int hash) =>
        Build(LocoSpeed, false, hash, Uid(locomotive));

    /// <summary>Asks for a locomotive&#8217;s direction.</summary>
    internal static byte[] AskDirection(uint locomotive, int hash) =>
        Build(LocoDirection, false, hash, Uid(locomotive));

    /// <summary>Switches a function. Null for a function number out of range.</summary>
    internal static byte[]? Function(uint locomotive, int function, bool on, int hash) =>
        function is < 0 or > MaximumFunction ? null
            : Build(LocoFunction, false, hash, Uid(locomotive, (byte)function, on ? (byte)1 : (byte)0));

    /// <summary>Asks for a function&#8217;s state. Null for a function number
    /// out of range.</summary>
    internal static byte[]? AskFunction(uint locomotive, int function, int hash) =>
        function is < 0 or > MaximumFunction ? null
            : Build(LocoFunction, false, hash, Uid(locomotive, (byte)function));

    /// <summary>One broadcast per protocol to ask who is there.</summary>
    internal static byte[] Discovery(int protocolIdentifier, int hash) =>
        Build(LocoDiscovery, false, hash, [(byte)protocolIdentifier]);

    /// <summary>
    /// Writes one configuration variable, on the main track if asked. Null
    /// for a cv, index or value the command cannot carry.
    /// </summary>
    internal static byte[]? WriteCv(uint locomotive, int cv, int index, int value, bool mainTrack, int hash)
    {
        // Index takes six bits, the value one byte and the CV ten bits. Anything wider is refused
        // rather than silently cut.
        if (cv is < 1 or > MaximumCv || index is < 0 or > 63 || value is < 0 or > 255) return null;
        // The CV is already at most 1023 here, so the mask leaves it unchanged. For example, CV
        // 300 gives a top part of 1 and a low byte of 0x2c.
        var cvIndex = cv & MaximumCv;
        // Index in the upper six bits of byte 0 beside the CV's top two bits,
        // then the low eight bits of the CV number, then the value, then the
        // main-track flag.
        var first = (byte)((index & 0x3f) << 2 | cvIndex >> 8 & 0x3);
        // The uid and four bytes give the full eight data bytes that a write frame must have to
        // pass the plausibility check.
        return Build(WriteConfig, false, hash,
            Uid(locomotive, first, (byte)(cvIndex & 0xff), (byte)value, mainTrack ? (byte)0x80 : (byte)0x00));
    }

    /// <summary>Reads one configuration variable back. Null for a cv or
    /// index the command cannot carry.</summary>
    internal static byte[]? ReadCv(uint locomotive, int cv, int index, int hash)
    {
        // These are the same limits as for writing, without the value.
        if (cv is < 1 or > MaximumCv || index is < 0 or > 63) return null;
        var cvIndex = cv & MaximumCv;
        // The first byte is packed the same way as in the write, so a CV read and written with the
        // same arguments addresses the same variable.
        return Build(ReadConfig, false, hash,
            Uid(locomotive, (byte)((index & 0x3f) << 2 | cvIndex >> 8 & 0x3), (byte)(cvIndex & 0xff)));
    }

    /// <summary>
    /// Throws or closes one accessory with its solenoid powered for the given
    /// time. Null for a time the wire could not carry.
    /// </summary>
    internal static byte[]? Switch(uint accessory, bool thrown, int milliseconds, int hash)
    {
        // The range is 10 ms to 2000 ms, so the unit count is between 1 and 200.
        if (milliseconds is < MinimumSwitchTimeMilliseconds or > MaximumSwitchTimeMilliseconds)
            return null;
        // Any remainder below 10 ms is dropped. For example, 205 ms goes out as 20 units.
        var units = milliseconds / SwitchTimeMilliseconds;
        // The byte after the position turns the solenoid power on. With the two time bytes this
        // gives eight data bytes.
        return Build(Accessory, false, hash, Uid(accessory,
            (byte)(thrown ? PositionThrown : PositionClosed), 1, (byte)(units >> 8), (byte)units));
    }

    /// <summary>The same switch with the solenoid power off and no time.</summary>
    internal static byte[] SwitchOff(uint accessory, bool thrown, int hash) =>
        Build(Accessory, false, hash,
            Uid(accessory, (byte)(thrown ? PositionThrown : PositionClosed), 0));

    /// <summary>The position an answer reports, as boolean so that PositionThrown
    /// is a property of the value rather than a name at every call site.</summary>
    internal static bool? ReadPosition(MarklinFrame frame) =>
        frame.Length < 5 ? null : frame.At(4) switch
        {
            PositionThrown => true,
            PositionClosed => false,
            _ => null,
        };

    // ---- Feedback ----------------------------------------------------------

    /// <summary>
    /// Asks an S88 bus to clock its modules. Null for a module count out of
    /// range.
    /// </summary>
    internal static byte[]? PollS88(uint device, int modules, int hash) =>
        modules is < 1 or > MaximumModules ? null
            : Build(S88Poll, false, hash, Uid(device, (byte)Math.Min(modules, 255)));

    /// <summary>An encoded status: two bytes of device and two of contact,
    /// most significant first inside each.</summary>
    internal static byte[] AskContact(int device, int contact, int hash) =>
        Build(S88Event, false, hash,
            [(byte)(device >> 8), (byte)device, (byte)(contact >> 8), (byte)contact]);

    /// <summary>The station&#8217;s poll answer: the device and a word of bits.</summary>
    internal static (int Module, int Bits)? ReadPoll(MarklinFrame frame) =>
        frame.Command != S88Poll || !frame.Response || frame.Length < 7
            ? null : ((int)frame.At(4), frame.Word(5));

    /// <summary>An unsolicited contact report.</summary>
    internal static (int Device, int Address, bool Occupied, bool Manual, int TimeMilliseconds)? ReadEvent(
        MarklinFrame frame) =>
        frame.Command != S88Event || frame.Length < 6
            ? null
            : (frame.Word(0), frame.Word(2), frame.At(4) != 0, frame.At(5) != 0,
               frame.Length >= 8 ? frame.Word(6) : 0);

    /// <summary>Contact number from a module and a port. Port sixteen of
    /// module one is contact sixteen; the first port is contact one.</summary>
    internal static int ContactAddress(int module, int port) =>
        (module - 1) * PortsPerModule + port;

    /// <summary>
    /// The identification probe, sent with no data.
    /// </summary>
    internal static byte[] PingAll(int hash) =>
        Build(Ping, false, hash, []);

    /// <summary>What a device says about itself in answer to a ping.</summary>
    internal static (uint Uid, int Major, int Minor, int Device)? ReadPing(MarklinFrame frame) =>
        frame.Command != Ping || !frame.Response || frame.Length < 8
            ? null
            : (frame.Uid, frame.At(4), frame.At(5), frame.Word(6));

    /// <summary>
    /// The invariant culture is used so the separator between major and minor is always a dot,
    /// whatever the machine's locale.
    /// </summary>
    internal static string Version(int major, int minor) =>
        major.ToString(CultureInfo.InvariantCulture) + "." + minor.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Whether a frame&#8217;s command and the length of its payload belong
    /// together.
    /// </summary>
    internal static bool IsPlausible(MarklinFrame frame) => frame.Command switch
    {
        System => frame.Length is >= 5 and <= 8,
        LocoDiscovery => frame.Length is 0 or 1 or 5 or 6,
        MfxBind => frame.Length == 6,
        MfxVerify => frame.Length is 6 or 7,
        LocoSpeed => frame.Length is 4 or 6,
        LocoDirection => frame.Length is 4 or 5,
        LocoFunction => frame.Length is 5 or 6 or 8,
        ReadConfig => frame.Length is 6 or 7,
        WriteConfig => frame.Length == 8,
        Accessory => frame.Length is 6 or 8,
        S88Poll => frame.Length is >= 5 and <= 8,
        S88Event => frame.Length is 4 or 5 or 7 or 8,
        Sx1Event => frame.Length is 5 or 6,
        Ping => frame.Length is 0 or 5 or 7 or 8,
        StatusData => frame.Length is 5 or 6 or 8,
        _ => frame.Length <= DataBytes,
    };
}
