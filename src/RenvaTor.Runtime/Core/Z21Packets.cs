/*
 * Builds and parses Z21 LAN datagrams without holding any state. Each builder checks its arguments
 * and returns null when they are out of range. Otherwise it frames the bytes with Record, which
 * adds the length and header prefix, and XBus messages first go through XBusRecord to get their
 * checksum. Several XBus message bodies come from XBusPackets, with 128 speed steps fixed. On the
 * way in, Split cuts a datagram into length-prefixed records. Read then takes each record and
 * dispatches on its header to a parser that fills a Z21Reply, and short or unknown payloads become
 * Unexpected replies.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Encodes and decodes Z21 LAN datagrams.
/// Every record is length-prefixed and little-endian; locomotive and accessory traffic rides in
/// an XBus record closed by a checksum that is the XOR of the XBus message's bytes.
/// <para/>
/// Locomotive addresses run 1-9999, accessory addresses are one-origin here and zero-origin on
/// the wire, and the function ceiling depends on the firmware.
/// </summary>
internal static class Z21Packets
{
    /// <summary>
    /// Record headers are written little-endian into bytes 2 and 3 of each record, and Read's
    /// switch matches on them.
    /// </summary>
    internal const int GetSerialNumber = 0x10;
    internal const int GetHardwareInfo = 0x1A;
    internal const int Logoff = 0x30;
    internal const int XBus = 0x40;
    internal const int SetBroadcastFlags = 0x50;
    internal const int FeedbackDataChanged = 0x80;
    internal const int FeedbackGetData = 0x81;
    internal const int SystemStateDataChanged = 0x84;
    internal const int SystemStateGetData = 0x85;
    internal const int RailComDataChanged = 0x88;
    internal const int RailComGetData = 0x89;

    // XBus sub-command
    internal const byte XStatusGroup = 0x21;
    internal const byte XStatusRequest = 0x24;
    /// <summary>
    /// XPowerOff and XSetStop share 0x80, and XPowerOn and XStopped share 0x81, so each value only
    /// has meaning in its own message position.
    /// </summary>
    internal const byte XPowerOff = 0x80;
    internal const byte XPowerOn = 0x81;
    internal const byte XSetStop = 0x80;

    /// <summary>
    /// Broadcast replies carry XBroadcast in the first payload byte, followed by one of these
    /// status codes, which ReadXBus maps to reply kinds.
    /// </summary>
    internal const byte XBroadcast = 0x61;
    internal const byte XBroadcastPowerOff = 0x00;
    internal const byte XBroadcastPowerOn = 0x01;
    internal const byte XBroadcastProgramming = 0x02;
    internal const byte XBroadcastShortCircuit = 0x08;
    internal const byte XBroadcastUnknownCommand = 0x82;
    internal const byte XStopped = 0x81;
    internal const byte XStatusChanged = 0x62;
    internal const byte XStatusChangedDb0 = 0x22;
    internal const byte XFirmwareRequest = 0xF1;
    internal const byte XFirmwareReply = 0xF3;
    internal const byte XFirmwareDb0 = 0x0A;
    internal const byte XTurnout = 0x43;

    // XBus 0x53: the wire's plain accessory command.
    internal const byte XSetTurnout = 0x53;

    // XBus 0x54: the wire's extended accessory write.
    internal const byte XSetExtendedAccessory = 0x54;
    /// <summary>
    /// ReadXBus dispatches on XLocoInfo at the start of the payload and hands the whole payload to
    /// ReadLocomotive.
    /// </summary>
    internal const byte XLocoRequest = 0xE3;
    internal const byte XLocoInfoDb0 = 0xF0;
    internal const byte XLocoInfo = 0xEF;
    internal const byte XLocoCommand = 0xE4;
    internal const byte XDrive128 = 0x13;
    internal const byte XDrive28 = 0x12;
    internal const byte XDrive14 = 0x10;
    internal const byte XSetFunction = 0xF8;
    internal const byte XLocoEmergencyStop = 0x92;
    internal const byte XCvWrite = 0x24;
    internal const byte XCvWriteDb0 = 0x12;
    internal const byte XPomWrite = 0xE6;
    internal const byte XPomWriteDb0 = 0x30;

    /// <summary>
    /// Builders check these ranges and return null for values outside them instead of throwing.
    /// One-origin accessory addresses 1..2044 become wire addresses 0..2043.
    /// </summary>
    internal const int MinimumLocomotiveAddress = 1;
    internal const int MaximumLocomotiveAddress = 9999;
    internal const int LongAddressThreshold = 128;
    internal const int MinimumAccessoryAddress = 1;
    internal const int MaximumAccessoryAddress = 2044;
    /// <summary>
    /// FunctionCommand limits the function number by this value, which fits the six low bits of its
    /// data byte. It does not consult FunctionCeiling.
    /// </summary>
    internal const int MaximumWireFunction = 63;

    // Where the wire stops at 28.
    internal static int FunctionCeiling(int firmware)
        => firmware < Firmware142 ? 28
            : 31;
    /// <summary>
    /// Firmware numbers are BCD, so Firmware142 reads as 1.42. FunctionCeiling gives 28 below it
    /// (e.g. 0x140) and 31 from it upward (e.g. 0x143).
    /// </summary>
    internal const int Firmware142 = 0x142;
    internal const int Firmware140 = 0x140;
    internal const string ExtendedAccessoryFirmwareUnsupported =
        "z21_extended_accessory_firmware_unsupported";
    internal const int Firmware143 = 0x143;
    internal const int Firmware124 = 0x124;
    /// <summary>
    /// 2 groups of 10 modules of 8 inputs make 160 inputs, matching MaximumSensorAddress. Group 1,
    /// module 9, input 7 gives SensorAddress (19*8)+7+1 = 160.
    /// </summary>
    internal const int FeedbackGroups = 2;
    internal const int FeedbackModulesPerGroup = 10;
    internal const int FeedbackInputsPerModule = 8;
    internal const int MaximumSensorAddress = 160;
    /// <summary>
    /// CVs are one-origin here. WriteCv and WriteCvOnMain send cv - 1 as ten bits.
    /// </summary>
    internal const int MinimumCv = 1;
    internal const int MaximumCv = 1024;
    /// <summary>
    /// The smallest record is the two length bytes plus the two header bytes with no body. Split
    /// and Read reject anything shorter.
    /// </summary>
    internal const int MinimumRecord = 4;
    /// <summary>
    /// Default for BroadcastSubscription, which sends it as four bytes, lowest first.
    /// </summary>
    internal const uint BroadcastFlags = 0x0005_0107;

    /// <summary>
    /// These codes serve as exception messages. FrameMalformed is what Record, XBusRecord and Split
    /// throw.
    /// </summary>
    internal const string StationNotIdentified = "z21_station_not_identified";
    internal const string FrameMalformed = "z21_frame_malformed";
    internal const string UnknownCommand = "z21_unknown_command";

    internal const string ShortCircuit = "z21_short_circuit";

    internal const string ResponseUnexpected = "z21_response_unexpected";

    // Bits of the 0x84 snapshot's control byte.
    internal const byte CsEmergencyStop = 0x01;
    /// <summary>
    /// ReadSystemState tests only CsTrackVoltageOff and sets Flag true when that bit is clear. The
    /// whole control byte is kept in CentralState.
    /// </summary>
    internal const byte CsTrackVoltageOff = 0x02;
    internal const byte CsShortCircuit = 0x04;
    internal const byte CsProgrammingModeActive = 0x20;

    /// <summary>A record: length, header, and the body, everything little-endian.</summary>
    internal static byte[] Record(int header, ReadOnlySpan<byte> data)
    {
        // The length counts the four prefix bytes too. For example, four data bytes give 8,
        // written 0x08 0x00, and a 0x50 header follows as 0x50 0x00.
        int length = 4 + data.Length;
        // The length must fit the two-byte prefix, so a body longer than 65531 bytes throws
        // FrameMalformed.
        if (length > 0xFFFF)
        {
            throw new InvalidDataException(FrameMalformed);
        }

        byte[] buffer = new byte[length];
        buffer[0] = (byte)(length & 0xFF);
        buffer[1] = (byte)((length >> 8) & 0xFF);
        buffer[2] = (byte)(header & 0xFF);
        buffer[3] = (byte)((header >> 8) & 0xFF);
        data.CopyTo(buffer.AsSpan(4));
        return buffer;
    }

    /// <summary>The console's 0x40 envelope around a shared XBus message, checksum appended.</summary>
    internal static byte[] XBusRecord(ReadOnlySpan<byte> message)
    {
        // An empty message has no XBus header byte, so it is refused rather than framed as a lone
        // checksum.
        if (message.IsEmpty)
        {
            throw new InvalidDataException(FrameMalformed);
        }

        // Message plus checksum is assembled on the stack, then copied into the record's own array
        // by Record.
        Span<byte> framed = stackalloc byte[message.Length + 1];
        message.CopyTo(framed);
        framed[^1] = Checksum(message);
        return Record(XBus, framed);
    }

    /// <summary>Single-byte checksum: XOR of every prior byte of the XBus message.</summary>
    internal static byte Checksum(ReadOnlySpan<byte> message) => XBusPackets.Checksum(message);

    /// <summary>
    /// Walks back-to-back records using each one's own length prefix. A trailing fragment or a bad
    /// length throws FrameMalformed, so one bad record discards the whole datagram.
    /// </summary>
    internal static List<ArraySegment<byte>> Split(ReadOnlyMemory<byte> datagram)
    {
        List<ArraySegment<byte>> records = new();
        // Copying into a fresh array keeps the returned segments valid regardless of what happens
        // to the caller's memory.
        byte[] bytes = datagram.ToArray();
        int offset = 0;
        while (offset < bytes.Length)
        {
            // Fewer than four remaining bytes cannot hold a length and header. For example, an
            // 8-byte record followed by 2 stray bytes throws here.
            if (offset + MinimumRecord > bytes.Length)
            {
                throw new InvalidDataException(FrameMalformed);
            }

            int length = bytes[offset] | (bytes[offset + 1] << 8);
            // A length of zero would leave offset unchanged and loop forever, and a length past
            // the end would read beyond the datagram.
            if (length < MinimumRecord || offset + length > bytes.Length)
            {
                throw new InvalidDataException(FrameMalformed);
            }

            records.Add(new ArraySegment<byte>(bytes, offset, length));
            offset += length;
        }

        return records;
    }

    /// <summary>
    /// Header-only requests with empty bodies, four bytes each.
    /// </summary>
    internal static byte[] SerialNumber() => Record(GetSerialNumber, ReadOnlySpan<byte>.Empty);
    internal static byte[] HardwareInfo() => Record(GetHardwareInfo, ReadOnlySpan<byte>.Empty);
    /// <summary>
    /// This request is sent as an XBus message, so its answer comes back inside an XBus record and
    /// is parsed by ReadXBus.
    /// </summary>
    internal static byte[] FirmwareVersion() => XBusRecord(stackalloc byte[]
        { XFirmwareRequest, XFirmwareDb0 });

    // Four little-endian flag bytes.
    internal static byte[] BroadcastSubscription(uint flags = BroadcastFlags)
        => Record(SetBroadcastFlags, stackalloc byte[]
        {
            (byte)(flags & 0xFF), (byte)((flags >> 8) & 0xFF),
            (byte)((flags >> 16) & 0xFF), (byte)((flags >> 24) & 0xFF)
        });
    internal static byte[] SystemState() => Record(SystemStateGetData, ReadOnlySpan<byte>.Empty);

    /// <summary>
    /// Only groups 0 and 1 exist, and any other value yields null.
    /// </summary>
    internal static byte[]? FeedbackGroup(int group)
        => group is >= 0 and < FeedbackGroups
            ? Record(FeedbackGetData, stackalloc byte[] { (byte)group })
            : null;

    /// <summary>
    /// XBusPackets builds the bare message and XBusRecord adds checksum and envelope. The
    /// locomotive builders below fix 128 speed steps and pass on null whenever XBusPackets returns
    /// null.
    /// </summary>
    internal static byte[] Status() => XBusRecord(XBusPackets.Status());
    internal static byte[] Power(bool on) => XBusRecord(XBusPackets.Power(on));

    internal static byte[] EmergencyStopAll() => XBusRecord(XBusPackets.EmergencyStopAll());

    internal static byte[]? Speed(int address, int speed128, bool forward)
    {
        // The step count passed is always 128, so speed128 is interpreted on that scale.
        byte[]? message = XBusPackets.Speed(address, speed128, forward, 128);
        return message is null ? null : XBusRecord(message);
    }

    internal static byte SpeedByte(int speed128, bool forward) => XBusPackets.SpeedByte(speed128, forward);

    /// <summary>
    /// The data byte is 0x40 when switching on, ORed with the function number. For example, F5 on
    /// gives 0x45 and F5 off gives 0x05.
    /// </summary>
    internal static byte[]? FunctionCommand(int address, int function, bool on)
        => address is < MinimumLocomotiveAddress or > MaximumLocomotiveAddress
            || function is < 0 or > MaximumWireFunction
            ? null
            : XBusRecord(stackalloc byte[] { XLocoCommand, XSetFunction,
                AddressHigh(address), AddressLow(address),
                (byte)((on ? 0x40 : 0) | function) });

    internal static byte[]? EmergencyStop(int address)
    {
        byte[]? message = XBusPackets.EmergencyStop(address, 128);
        return message is null ? null : XBusRecord(message);
    }

    internal static byte[]? EmergencyStopByDrive(int address)
    {
        byte[]? message = XBusPackets.EmergencyStopByDrive(address, 128);
        return message is null ? null : XBusRecord(message);
    }

    /// <summary>
    /// Over the fixed 0x80, queue sets 0x20, activate sets 0x08 and reverse sets the lowest bit.
    /// For example, reverse with activate and no queue gives 0x89.
    /// </summary>
    internal static byte[]? Turnout(int address, bool reverse, bool activate, bool queue)
    {
        if (address is < MinimumAccessoryAddress or > MaximumAccessoryAddress)
        {
            return null;
        }

        // Converts the one-origin address to the zero-origin wire address, sent high byte first.
        // For example, 300 becomes 299, sent as 0x01 0x2B.
        int wire = address - 1;
        byte data = (byte)(0x80 | (queue ? 0x02 << 4 : 0) | (activate ? 0x08 : 0) | (reverse ? 1 : 0));
        return XBusRecord(stackalloc byte[] { XSetTurnout, (byte)((wire >> 8) & 0xFF), (byte)(wire & 0xFF), data });
    }

    // Raw address 0..2047, value 0..255.
    internal static byte[]? ExtendedAccessory(int rawAddress, int value)
        => rawAddress is < 0 or > 0x7FF || value is < 0 or > 0xFF
            ? null
            : XBusRecord(stackalloc byte[] { XSetExtendedAccessory,
                (byte)((rawAddress >> 8) & 0xFF), (byte)(rawAddress & 0xFF),
                (byte)value, 0x00 });

    /// <summary>
    /// The reply arrives as XTurnout, and ReadXBus adds the one back to return a one-origin
    /// address.
    /// </summary>
    internal static byte[]? TurnoutInfo(int address)
    {
        if (address is < MinimumAccessoryAddress or > MaximumAccessoryAddress)
        {
            return null;
        }

        int wire = address - 1;
        return XBusRecord(stackalloc byte[] { XTurnout, (byte)((wire >> 8) & 0xFF), (byte)(wire & 0xFF) });
    }

    internal static byte[]? LocomotiveInfo(int address)
        => address is >= MinimumLocomotiveAddress and <= MaximumLocomotiveAddress
            ? XBusRecord(stackalloc byte[] { XLocoRequest, XLocoInfoDb0, AddressHigh(address), AddressLow(address) })
            : null;

    internal static byte[] LogOff() => Record(Logoff, ReadOnlySpan<byte>.Empty);

    /// <summary>
    /// This body puts the address low byte first, unlike the high-then-low order of the XBus
    /// addresses above.
    /// </summary>
    internal static byte[] RailComData(int address)
        => Record(RailComGetData, stackalloc byte[]
        {
            1, (byte)(address & 0xFF), (byte)((address >> 8) & 0xFF)
        });

    /// <summary>
    /// cv - 1 is split into its two high bits and a low byte. For example, cv 1024 sends 0x03 0xFF
    /// and cv 1 sends 0x00 0x00.
    /// </summary>
    internal static byte[]? WriteCv(int cv, int value)
        => cv is < MinimumCv or > MaximumCv || value is < 0 or > 255
            ? null
            : XBusRecord(stackalloc byte[] { XCvWrite, XCvWriteDb0, (byte)(((cv - 1) >> 8) & 0x03), (byte)((cv - 1) & 0xFF), (byte)value });

    /// <summary>
    /// Uses the same cv encoding as WriteCv, with the two high bits ORed into 0xEC, since &amp;
    /// binds tighter than |. For example, cv 29 gives 0xEC then 0x1C.
    /// </summary>
    internal static byte[]? WriteCvOnMain(int address, int cv, int value)
        => address is < MinimumLocomotiveAddress or > MaximumLocomotiveAddress
            || cv is < MinimumCv or > MaximumCv
            || value is < 0 or > 255
            ? null
            : XBusRecord(stackalloc byte[]
            {
                XPomWrite, XPomWriteDb0, AddressHigh(address), AddressLow(address),
                (byte)(0xEC | ((cv - 1) >> 8) & 0x03), (byte)((cv - 1) & 0xFF), (byte)value
            });

    internal static byte AddressHigh(int address) => XBusPackets.AddressHigh(address, 128);
    internal static byte AddressLow(int address) => XBusPackets.AddressLow(address);

    internal static int ReadAddress(byte high, byte low) => XBusPackets.ReadAddress(high, low);

    /// <summary>
    /// Speed on the console scale from the speed byte.
    /// </summary>
    internal static int ReadSpeed(byte speedByte, int speedSteps)
        => XBusPackets.ReadSpeed(speedByte, speedSteps);

    /// <summary>Reads one record; <c>null</c> when the bytes are not a complete datagram.</summary>
    internal static Z21Reply? Read(ReadOnlySpan<byte> record)
    {
        // Framing that does not check out gives null rather than an exception.
        if (record.Length < MinimumRecord)
        {
            return null;
        }

        int length = record[0] | (record[1] << 8);
        // The prefix must equal the span length exactly, so a span still holding a following
        // record is refused. Records from Split fit.
        if (length != record.Length)
        {
            return null;
        }

        int header = record[2] | (record[3] << 8);
        ReadOnlySpan<byte> data = record[4..];
        // A known header with too short a body, or any unknown header, yields an Unexpected reply
        // carrying that header. The serial number and hardware words are read little-endian, and
        // Firmware keeps only the low 16 bits of the second hardware word.
        return header switch
        {
            GetSerialNumber => data.Length == 4
                ? new Z21Reply(Z21ReplyKind.SerialNumber, header) { Serial = Little32(data) }
                : new Z21Reply(Z21ReplyKind.Unexpected, header),
            GetHardwareInfo => data.Length >= 8
                ? new Z21Reply(Z21ReplyKind.HardwareInfo, header)
                {
                    HardwareType = (int)Little32(data),
                    Firmware = (int)Little32(data[4..]) & 0xFFFF
                }
                : new Z21Reply(Z21ReplyKind.Unexpected, header),
            SystemStateDataChanged => ReadSystemState(header, data),
            FeedbackDataChanged => ReadFeedback(header, data),
            RailComDataChanged => ReadRailCom(header, data),
            XBus => ReadXBus(header, data),
            _ => new Z21Reply(Z21ReplyKind.Unexpected, header)
        };
    }

    private static Z21Reply ReadXBus(int header, ReadOnlySpan<byte> data)
    {
        // XOR across an intact message together with its own checksum byte is zero, so one pass
        // over the whole body checks it.
        if (data.Length < 2 || Checksum(data) != 0)
        {
            return null!;
        }

        // The checksum byte is dropped, leaving payload[0] as the XBus header the switch keys on.
        ReadOnlySpan<byte> payload = data[..^1];
        // Guarded arms fall to Unexpected when the payload is too short or its second byte does
        // not match. For example, 0xF3 0x0A 0x01 0x43 gives Firmware 0x143. In a turnout reply,
        // the fourth byte's low two bits give 1 for Flag false, 2 for Flag true, and 0 or 3 for
        // Unexpected.
        return payload[0] switch
        {
            XBroadcast when payload.Length >= 2 => payload[1] switch
            {
                XBroadcastPowerOff => new Z21Reply(Z21ReplyKind.TrackPower, header) { Flag = false },
                XBroadcastPowerOn => new Z21Reply(Z21ReplyKind.TrackPower, header) { Flag = true },
                XBroadcastProgramming => new Z21Reply(Z21ReplyKind.ProgrammingMode, header),
                XBroadcastShortCircuit => new Z21Reply(Z21ReplyKind.ShortCircuit, header),
                XBroadcastUnknownCommand => new Z21Reply(Z21ReplyKind.UnknownCommand, header),
                _ => new Z21Reply(Z21ReplyKind.Unexpected, header)
            },
            XStopped when payload.Length >= 2 && payload[1] == 0x00
                => new Z21Reply(Z21ReplyKind.Stopped, header),
            XStatusChanged when payload.Length >= 3 && payload[1] == XStatusChangedDb0
                => new Z21Reply(Z21ReplyKind.StatusChanged, header) { CentralState = payload[2] },
            XFirmwareReply when payload.Length >= 4 && payload[1] == XFirmwareDb0
                => new Z21Reply(Z21ReplyKind.FirmwareVersion, header) { Firmware = (payload[2] << 8) | payload[3] },
            XLocoInfo => ReadLocomotive(header, payload),
            XTurnout when payload.Length >= 4 => (payload[3] & 0x03) switch
            {
                1 => new Z21Reply(Z21ReplyKind.TurnoutInfo, header)
                {
                    Address = ((payload[1] << 8) | payload[2]) + MinimumAccessoryAddress,
                    Flag = false
                },
                2 => new Z21Reply(Z21ReplyKind.TurnoutInfo, header)
                {
                    Address = ((payload[1] << 8) | payload[2]) + MinimumAccessoryAddress,
                    Flag = true
                },
                _ => new Z21Reply(Z21ReplyKind.Unexpected, header)
            },
            _ => new Z21Reply(Z21ReplyKind.Unexpected, header)
        };
    }

    /// <summary>
    /// body still has XLocoInfo at index 0. The address sits at 1 and 2, the step and busy byte at
    /// 3, speed and direction at 4, F0..F4 at 5, and further function groups at 6..9.
    /// </summary>
    private static Z21Reply ReadLocomotive(int header, ReadOnlySpan<byte> body)
    {
        // DB0 DB1 DB2 DB3 DB4 DB5 [DB6..DB9]: speed steps, speed, functions F0..F31.
        if (body.Length < 5)
        {
            return new Z21Reply(Z21ReplyKind.Unexpected, header);
        }

        // An address below 1 cannot be a locomotive, so the reply is treated as Unexpected.
        int address = ReadAddress(body[1], body[2]);
        if (address < 1)
        {
            return new Z21Reply(Z21ReplyKind.Unexpected, header);
        }

        int speedSteps = XBusPackets.SpeedSteps(body[3]);
        uint functions = 0;
        uint functionsKnown = 0;
        // F0..F4 come from body[5] through Group1Functions, and FunctionsKnown marks bits 0..4
        // only when that byte is present.
        if (body.Length >= 6)
        {
            functions |= XBusPackets.Group1Functions(body[5]);
            functionsKnown |= 0b11111;
        }

        (int DbIndex, int FirstFunction)[] groups = { (6, 5), (7, 13), (8, 21), (9, 29) };
        // Groups are read in order, and the loop stops at the first absent byte, so FunctionsKnown
        // shows which bits of Functions were actually sent. For example, an 8-byte body gives
        // known bits 0..20.
        foreach ((int dbIndex, int firstFunction) in groups)
        {
            if (body.Length <= dbIndex)
            {
                break;
            }

            // The last group covers only F29..F31, which keeps every shift within the 32-bit uint.
            int shown = firstFunction == 29 ? 3 : 8;
            for (int bit = 0; bit < shown; bit++)
            {
                functionsKnown |= 1u << (firstFunction + bit);
                if ((body[dbIndex] & (1 << bit)) != 0)
                {
                    functions |= 1u << (firstFunction + bit);
                }
            }
        }

        // Forward is bit 7 of the speed byte, and ReadSpeed converts the same byte using the
        // decoded step count.
        return new Z21Reply(Z21ReplyKind.LocomotiveInfo, header)
        {
            Address = address,
            Speed = ReadSpeed(body[4], speedSteps),
            Forward = (body[4] & 0x80) != 0,
            Busy = XBusPackets.IsBusy(body[3]),
            Functions = functions,
            FunctionsKnown = functionsKnown
        };
    }

    // DB0/DB1 main current, DB10/DB11 track voltage, DB12 control byte, DB13 extended state.
    private static Z21Reply ReadSystemState(int header, ReadOnlySpan<byte> data)
        => data.Length >= 14
            ? new Z21Reply(Z21ReplyKind.SystemState, header)
            {
                MainCurrent = (short)(data[0] | (data[1] << 8)),
                TrackVoltage = data[10] | (data[11] << 8),
                CentralState = data[12],
                CentralStateEx = data[13],
                Flag = (data[12] & CsTrackVoltageOff) == 0
            }
            : new Z21Reply(Z21ReplyKind.Unexpected, header);

    // The group byte, then one status byte per module.
    private static Z21Reply ReadFeedback(int header, ReadOnlySpan<byte> data)
        => data.Length >= 1 + FeedbackModulesPerGroup && data[0] < FeedbackGroups
            ? new Z21Reply(Z21ReplyKind.FeedbackData, header)
            {
                Group = data[0],
                Feedback = data.Slice(1, FeedbackModulesPerGroup).ToArray()
            }
            : new Z21Reply(Z21ReplyKind.Unexpected, header);

    // RMBus slot group*10 plus module, eight inputs each, so group 0 module 0 input 0 is sensor 1.
    internal static int SensorAddress(int group, int module, int input)
        => (group * FeedbackModulesPerGroup + module) * FeedbackInputsPerModule + input + 1;

    /// <summary>
    /// The body starts with a little-endian locomotive address. A body under two bytes, or an
    /// address of 0, makes the reply Unexpected.
    /// </summary>
    private static Z21Reply ReadRailCom(int header, ReadOnlySpan<byte> data)
        => data.Length >= 2 && ((data[0] | (data[1] << 8)) >= 1)
            ? new Z21Reply(Z21ReplyKind.RailCom, header) { Address = data[0] | (data[1] << 8) }
            : new Z21Reply(Z21ReplyKind.Unexpected, header);

    /// <summary>
    /// Returns 0 for fewer than four bytes. Read checks body lengths before calling it.
    /// </summary>
    private static uint Little32(ReadOnlySpan<byte> data)
        => data.Length >= 4
            ? (uint)(data[0] | (data[1] << 8) | (data[2] << 16) | (data[3] << 24))
            : 0;

    /// <summary>HwT values: Z21 (2012) 0x200, Z21 0x201, z21 0x203, z21 start 0x204.</summary>
    internal static string HardwareName(int hardwareType) => hardwareType switch
    {
        0x200 => "Z21 (2012)",
        0x201 => "Z21",
        0x202 => "SmartRail",
        0x203 => "z21",
        0x204 => "z21 start",
        0x205 => "Z21 Single Booster",
        0x206 => "Z21 Dual Booster",
        0x211 => "Z21 XL",
        0x212 => "Z21 XL Booster",
        0x301 => "Z21 SwitchDecoder",
        0x302 => "Z21 SignalDecoder",
        _ => $"hardware type 0x{hardwareType:X}"
    };

    /// <summary>BCD half bytes, so 0x143 reads as 1.43.</summary>
    internal static string FirmwareName(int firmware)
        => firmware <= 0
            ? string.Empty
            : (Bcd(firmware >> 8) + "." + Bcd(firmware & 0xFF).ToString("00"));

    /// <summary>
    /// Reads only the low byte as two decimal digits, so 0x43 is 4*10+3 = 43. FirmwareName pads
    /// this to two places, so 0x105 shows as 1.05.
    /// </summary>
    private static int Bcd(int value) => ((value >> 4) & 0xF) * 10 + (value & 0xF);
}
