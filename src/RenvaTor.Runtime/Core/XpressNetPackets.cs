using System;
using System.Collections.Generic;
using System.IO;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// XpressNet (Lenz-serial) frame construction and reply parsing.
///
/// Messages share XBus's header, length rule and checksum; on the serial side each
/// one is wrapped in <c>0xFF 0xFE</c> ahead of the message.
///
/// Everything here is a byte array and a struct: no serial port, no socket. The
/// transport is a separate layer.
/// </summary>
internal static class XpressNetPackets
{
    // --- Frame ------------------------------------------------------------------

    internal const byte InterfacePrefix = 0xFF;
    internal const byte Solicited = 0xFE;
    internal const byte Unsolicited = 0xFD;

    /// <summary>Header of the interface's own reports about a transmission.</summary>
    internal const byte InterfaceMessage = 0x01;
    internal const byte InterfacePcTimeout = 0x01;
    internal const byte InterfaceStationTimeout = 0x02;
    internal const byte InterfaceUnknownError = 0x03;
    internal const byte InterfaceSendSuccess = 0x04;
    internal const byte InterfaceNoTimeslot = 0x05;
    internal const byte InterfaceBufferOverflow = 0x06;
    internal const byte InterfaceTimeslotRestored = 0x07;
    internal const byte InterfaceSentWithoutTimeslot = 0x08;
    internal const byte InterfaceBadRequest = 0x09;
    internal const byte InterfaceRetransmit = 0x0A;
    internal const byte InterfaceVersionRequest = 0xF0;
    internal const byte InterfaceVersionResponse = 0x02;

    internal const byte ServiceResponse = 0x63;         // the station's own report
    internal const byte ServiceVersionDb0 = 0x21;

    internal const byte AccessoryOperation = 0x52;
    internal const byte AccessoryInformation = 0x42;

    internal const byte FeedbackFamily = 0x40;          // headers 0x40..0x4F
    internal const byte FeedbackFamilyMask = 0xF0;

    internal const byte LocomotiveInfoDb0 = 0x00;
    internal const byte LocomotiveTakenDb0 = 0x40;
    internal const byte LocomotiveInfoResponse = 0xE4;

    internal const byte OpsModeProgramming = 0xE6;
    internal const byte OpsModeWriteDb0 = 0x30;

    internal const byte Group1 = 0x20;
    internal const byte Group2 = 0x21;
    internal const byte Group3 = 0x22;
    internal const byte Group4 = 0x23;
    internal const byte Group5 = 0x28;

    internal const int MinimumLocomotiveAddress = 1;
    internal const int MaximumLocomotiveAddress = 9999;
    internal const int LongAddressThreshold = 100;

    /// <summary>
    /// Accessory addresses accepted from the client: 256 decoders with four
    /// outputs each (256 × 4 = 1024).
    /// </summary>
    internal const int MinimumAccessoryAddress = 1;
    internal const int MaximumAccessoryAddress = 1024;

    /// <summary>Feedback encoders are numbered 0..255: the byte is the encoder, not an address.</summary>
    internal const int MaximumFeedbackEncoder = 0xFF;
    internal const int InputsPerEncoder = 8;
    internal const int InputsPerNibble = 4;
    internal const int MaximumSensorAddress = 2048;

    internal const int MaximumFunction = 12;

    /// <summary>1..1024, written as an octet plus two bits.</summary>
    internal const int MinimumCv = 1;
    internal const int MaximumCv = 1024;

    internal const int Version36 = 0x36;

    /// <summary>The header and the checksum: a message is never shorter.</summary>
    internal const int MinimumFrame = 2;

    internal const string StationNotIdentified = "xpressnet_station_not_identified";
    internal const string FrameMalformed = "xpressnet_frame_malformed";
    internal const string UnknownCommand = "xpressnet_unknown_command";
    internal const string InterfaceError = "xpressnet_interface_error";
    internal const string TimeslotLost = "xpressnet_timeslot_lost";
    internal const string LocomotiveTakenOver = "xpressnet_loco_taken_over";
    internal const string ResponseUnexpected = "xpressnet_response_unexpected";

    /// <summary>Refused locally, before anything is sent, when no feedback encoders are configured.</summary>
    internal const string NoFeedbackEncoders = "xpressnet_no_feedback_encoders_configured";

    internal const byte StatusEmergencyOff = 0x01;
    internal const byte StatusEmergencyStop = 0x02;
    internal const byte StatusServiceMode = 0x08;
    internal const byte StatusPoweringUp = 0x40;

    // --- Construction -----------------------------------------------------------

    /// <summary>
    /// Wraps a message in <c>0xFF</c>, the <see cref="Solicited"/> byte and the
    /// message's checksum.
    /// </summary>
    internal static byte[] Frame(ReadOnlySpan<byte> message)
    {
        // An empty message has no header to check, so it is refused rather than framed.
        if (message.IsEmpty)
        {
            throw new InvalidDataException(FrameMalformed);
        }

        // Two prefix bytes plus the message plus one checksum byte: a three-byte message becomes
        // six bytes.
        var frame = new byte[message.Length + 3];
        frame[0] = InterfacePrefix;
        frame[1] = Solicited;
        message.CopyTo(frame.AsSpan(2));
        // The checksum covers only the message, not the 0xFF 0xFE prefix.
        frame[^1] = XBusPackets.Checksum(message);
        return frame;
    }

    internal static byte[] Status() => Frame(XBusPackets.Status());

    /// <summary>0x21 0x21: the command station's type and version. The first question of every setup.</summary>
    internal static byte[] Version() => Frame([ServiceVersionDb0, 0x21]);

    /// <summary>0xF0: the interface's own version.</summary>
    internal static byte[] InterfaceVersion() => Frame([InterfaceVersionRequest]);

    internal static byte[] Power(bool on) => Frame(XBusPackets.Power(on));

    internal static byte[] EmergencyStopAll() => Frame(XBusPackets.EmergencyStopAll());

    /// <summary>
    /// Speed without touching the function bits.
    ///
    /// Returns null when the address is out of range.
    /// </summary>
    internal static byte[]? Speed(int address, int speed128, bool forward)
    {
        var message = XBusPackets.Speed(address, speed128, forward, LongAddressThreshold);
        return message is null ? null : Frame(message);
    }

    internal static byte[]? EmergencyStop(int address)
    {
        var message = XBusPackets.EmergencyStop(address, LongAddressThreshold);
        return message is null ? null : Frame(message);
    }

    /// <summary>
    /// Set locomotive function group (0xE4): the group header, the locomotive
    /// address and the group's bits. Group 1 spans the low nibble and F0 (bit 4).
    /// </summary>
    internal static byte[]? FunctionGroup(int address, byte group, byte bits)
    {
        // Function groups accept every locomotive address; the long/short split is left to
        // AddressHigh.
        var valid = address is >= MinimumLocomotiveAddress and <= MaximumLocomotiveAddress;
        valid = valid && group is Group1 or Group2 or Group3 or Group4 or Group5;

        return valid
            ? Frame(stackalloc byte[] { LocomotiveInfoResponse, group, AddressHigh(address), AddressLow(address), bits })
            : null;
    }

    /// <summary>Group and bit of a function, or null when it has no group.</summary>
    internal static byte? GroupOf(int function) =>
        function is >= 0 and <= 4 ? Group1
        : function is >= 5 and <= 8 ? Group2
        : function is >= 9 and <= MaximumFunction ? Group3
        : null;

    /// <summary>
    /// Unknown functions give 0, so ApplyFunctionBit with that bit leaves the group unchanged.
    /// </summary>
    internal static byte BitOf(int function) => function switch
    {
        0 => 0b0001_0000,                       // F0, bit 4
        >= 1 and <= 4 => XBusPackets.OrderedBit(function, 1),
        >= 5 and <= 8 => XBusPackets.OrderedBit(function, 5),
        >= 9 and <= MaximumFunction => XBusPackets.OrderedBit(function, 9),
        _ => 0,
    };

    /// <summary>
    /// The command station overwrites the whole group with whatever arrives, so the
    /// bits that are not being changed have to be read, not assumed.
    /// </summary>
    internal static byte ApplyFunctionBit(byte bits, byte bit, bool on) =>
        (byte)(on ? bits | bit : bits & ~bit);

    /// <summary>
    /// Turnout, one decoder output at a time.
    ///
    /// The first data byte carries the decoder (<c>(address - 1) / 4</c> for addresses
    /// 1..1024); the second the position within it, the direction and whether this
    /// frame is an activation or a de-activation.
    /// </summary>
    internal static byte[]? Turnout(int address, bool reverse, bool activate)
    {
        if (address is < MinimumAccessoryAddress or > MaximumAccessoryAddress)
        {
            return null;
        }

        // Address 1..1024 becomes decoder 0..255 and output 0..3; address 6 gives decoder 1,
        // position 1, so bits 2..1 of the data byte are 01.
        var decoder = (address - MinimumAccessoryAddress) / 4;
        var position = (address - MinimumAccessoryAddress) % 4;
        // Bit 7 is always set, bit 3 chooses activation over de-activation, bits 2..1 the output,
        // bit 0 the direction.
        var data = (byte)(0x80 | (activate ? 0x08 : 0x00) | (position << 1) | (reverse ? 0x01 : 0x00));

        return Frame(stackalloc byte[] { AccessoryOperation, (byte)decoder, data });
    }

    /// <summary>Feedback state of one encoder (0x42).</summary>
    internal static byte[]? FeedbackRequest(int encoder, bool upperNibble) =>
        encoder is >= 0 and <= 255
            ? Frame(stackalloc byte[] { AccessoryInformation, (byte)encoder, (byte)(0x80 | (upperNibble ? 0x01 : 0x00)) })
            : null;

    /// <summary>Locomotive information (0xE3 0x00).</summary>
    internal static byte[]? LocomotiveInfoRequest(int address) =>
        address is >= MinimumLocomotiveAddress and <= MaximumLocomotiveAddress
            ? Frame(stackalloc byte[] { 0xE3, LocomotiveInfoDb0, AddressHigh(address), AddressLow(address) })
            : null;

    /// <summary>
    /// Direct-mode CV write on the main track (OPS mode programming): byte 0xE6,
    /// subcommand 0x30, locomotive address, CV as high entry + low byte minus one.
    /// </summary>
    internal static byte[]? WriteCvOnMain(int address, int cv, int value)
    {
        if (address is < MinimumLocomotiveAddress or > MaximumLocomotiveAddress
            || cv is < MinimumCv or > MaximumCv
            || value is < 0 or > 0xFF)
        {
            return null;
        }

        // CVs are sent zero-based: CV 1 goes out as index 0, CV 1024 as 0x3FF, split across the
        // two low bits of one byte and the next byte.
        var index = cv - 1;

        return Frame(stackalloc byte[]
        {
            OpsModeProgramming,
            OpsModeWriteDb0,
            AddressHigh(address),
            AddressLow(address),
            (byte)(0xEC | ((index >> 8) & 0x03)),
            (byte)(index & 0xFF),
            (byte)value,
        });
    }

    internal static byte AddressHigh(int address) => XBusPackets.AddressHigh(address, LongAddressThreshold);

    internal static byte AddressLow(int address) => XBusPackets.AddressLow(address);

    /// <summary>
    /// The sensor address of one input: eight inputs per encoder, four per nibble,
    /// counted from one.
    /// </summary>
    internal static int SensorAddress(int encoder, int nibble, int bit) =>
        (encoder * InputsPerEncoder) + (nibble * InputsPerNibble) + bit + MinimumAccessoryAddress;

    // --- Reply parsing ----------------------------------------------------------

    /// <summary>
    /// Parses one already de-framed reply, or returns null when its length or
    /// checksum does not hold.
    /// </summary>
    internal static XpressNetReply? Read(ReadOnlySpan<byte> message)
    {
        // Checks are in this order so the header is read only once at least two bytes exist; a
        // checksum over the whole message including its last byte is zero when it holds.
        if (message.Length < 2 || message.Length != XBusPackets.FrameLength(message[0]) || XBusPackets.Checksum(message) != 0)
        {
            return null;
        }

        var header = message[0];
        // The body keeps the header at index 0 and drops the checksum, so data bytes start at
        // body[1].
        var body = message[..^1];

        return (header & FeedbackFamilyMask) == FeedbackFamily
            ? ReadFeedback(header, body)
            : header switch
            {
                InterfaceMessage => ReadInterface(header, body),
                InterfaceVersionResponse => new XpressNetReply(XpressNetReplyKind.InterfaceVersion, header)
                {
                    Version = body[2],
                    StationType = body[1],
                },
                0x61 when body[1] == 0x00 => new XpressNetReply(XpressNetReplyKind.TrackPower, header) { Flag = false },
                0x61 when body[1] == 0x01 => new XpressNetReply(XpressNetReplyKind.TrackPower, header) { Flag = true },
                0x61 when body[1] == 0x02 => new XpressNetReply(XpressNetReplyKind.ProgrammingMode, header) { Flag = false },
                0x61 when body[1] == 0x81 => new XpressNetReply(XpressNetReplyKind.StationBusy, header),
                0x61 when body[1] is 0x80 or 0x82 => new XpressNetReply(XpressNetReplyKind.StationRefusal, header) { Refusal = UnknownCommand },
                0x61 when body[1] is >= 0x11 and <= 0x1F => new XpressNetReply(XpressNetReplyKind.ProgrammingResult, header),
                0x61 => new XpressNetReply(XpressNetReplyKind.Unexpected, header),
                0x81 when body[1] == 0x00 => new XpressNetReply(XpressNetReplyKind.Stopped, header),
                0x62 when body[1] == 0x22 => new XpressNetReply(XpressNetReplyKind.StationStatus, header)
                {
                    Flag = (body[2] & (StatusEmergencyOff | StatusServiceMode | StatusPoweringUp)) == 0,
                    EmergencyStop = (body[2] & StatusEmergencyStop) != 0,
                    StationType = body[2],
                },
                ServiceResponse when body[1] == ServiceVersionDb0 && body.Length >= 4 => new XpressNetReply(XpressNetReplyKind.StationVersion, header)
                {
                    Version = body[2],
                    StationType = body[3],
                },
                ServiceResponse => new XpressNetReply(XpressNetReplyKind.ProgrammingResult, header),
                0xE3 when body[1] == LocomotiveTakenDb0 && body.Length >= 4 => new XpressNetReply(XpressNetReplyKind.LocomotiveTaken, header)
                {
                    Address = XBusPackets.ReadAddress(body[2], body[3]),
                    Refusal = LocomotiveTakenOver,
                },
                LocomotiveInfoResponse when body.Length == 5 && (body[1] & 0xF0) == 0x00 => ReadLocomotive(header, body),
                _ => new XpressNetReply(XpressNetReplyKind.Unexpected, header),
            };
    }

    /// <summary>The interface's own report about a transmission.</summary>
    private static XpressNetReply ReadInterface(int header, ReadOnlySpan<byte> body) => body[1] switch
    {
        InterfaceSendSuccess => new XpressNetReply(XpressNetReplyKind.InterfaceOk, header),
        InterfaceTimeslotRestored => new XpressNetReply(XpressNetReplyKind.TimeslotRestored, header),
        InterfaceNoTimeslot or InterfaceSentWithoutTimeslot => new XpressNetReply(XpressNetReplyKind.InterfaceError, header)
        {
            Refusal = TimeslotLost,
        },
        InterfacePcTimeout or InterfaceStationTimeout or InterfaceUnknownError
            or InterfaceBufferOverflow or InterfaceBadRequest or InterfaceRetransmit => new XpressNetReply(XpressNetReplyKind.InterfaceError, header)
            {
                Refusal = InterfaceError,
            },
        _ => new XpressNetReply(XpressNetReplyKind.Unexpected, header),
    };

    private static XpressNetReply ReadLocomotive(int header, ReadOnlySpan<byte> body)
    {
        // The first data byte holds the speed-step mode and the busy flag; the station reports the
        // locomotive as busy when another controller holds it.
        var speedStep = body[1];
        var functions = XBusPackets.Group1Functions(body[3]);
        // The second function byte maps bit n to F(5 + n), so bit 0 is F5 and bit 7 is F12; F0..F4
        // come from the group 1 byte.
        for (var bit = 0; bit < 8; bit += 1)
        {
            if ((body[4] & (1 << bit)) != 0)
            {
                functions |= 1u << (5 + bit);
            }
        }

        return new XpressNetReply(XpressNetReplyKind.LocomotiveInfo, header)
        {
            Speed = XBusPackets.ReadSpeed(body[2], XBusPackets.SpeedSteps(speedStep)),
            Forward = (body[2] & 0x80) != 0,
            Busy = XBusPackets.IsBusy(speedStep),
            Functions = functions,
            FunctionsKnown = 0b1_1111_1111_1111u,
        };
    }

    private static XpressNetReply ReadFeedback(int header, ReadOnlySpan<byte> body)
    {
        // Feedback headers 0x41..0x4F carry (header & 0x0F) data bytes in address/data pairs; an
        // odd count or zero pairs is refused. For 0x44 that is 4 data bytes, two pairs.
        var replies = (header & 0x0F) / 2;
        if (replies == 0 || (header & 0x0F) % 2 != 0)
        {
            return new XpressNetReply(XpressNetReplyKind.Unexpected, header);
        }

        var pairs = new List<XpressNetReply>(replies);
        // Pairs are read from the body that still holds the header but not the checksum, so data
        // starts at offset 1; a trailing odd byte is never read.
        for (var offset = 1; offset + 1 < body.Length; offset += 2)
        {
            pairs.Add(ReadFeedbackItem(header, body[offset], body[offset + 1]));
        }

        if (pairs.Count == 0)
        {
            return new XpressNetReply(XpressNetReplyKind.Unexpected, header);
        }

        // A single pair is returned as its own reply, so callers see one shape for the common case
        // and a broadcast only when several pairs arrive.
        return pairs.Count == 1
            ? pairs[0]
            : new XpressNetReply(XpressNetReplyKind.FeedbackBroadcast, header) { Pairs = pairs };
    }

    private static XpressNetReply ReadFeedbackItem(int header, byte address, byte data)
    {
        // Bits 6..5 name the item type: 00 a turnout decoder without feedback, 01 one with
        // feedback, 10 a feedback encoder, 11 reserved.
        var status = (data & 0b0110_0000) >> 5;
        var upperNibble = (data & 0b0001_0000) != 0 ? 1 : 0;

        // 10b: four train-detection inputs, the nibble bit says which half.
        if (status == 0b10)
        {
            return new XpressNetReply(XpressNetReplyKind.FeedbackEncoder, header)
            {
                Address = address,
                Nibble = upperNibble,
                Inputs = (byte)(data & 0x0F),
            };
        }

        // 11b: reserved.
        if (status == 0b11)
        {
            return new XpressNetReply(XpressNetReplyKind.Unexpected, header);
        }

        // Each nibble carries two outputs of one decoder: this address and the one above it.
        var first = (address * 4) + 1 + (upperNibble * 2);
        var firstStatus = data & 0b0000_0011;
        var secondStatus = (data & 0b0000_1100) >> 2;

        return new XpressNetReply(XpressNetReplyKind.TurnoutInfo, header)
        {
            Address = first,
            Flag = Thrown(firstStatus) ?? false,
            PairedAddress = first + 1,
            PairedFlag = Thrown(secondStatus),
            Inputs = (byte)(data & 0x0F),
            Busy = (data & 0x80) != 0,
            WithFeedback = status == 0b01,
        };
    }

    private static bool? Thrown(int status) => status switch
    {
        0b01 => false,
        0b10 => true,
        _ => null,
    };

    /// <summary>The display name of a command station type.</summary>
    internal static string StationName(int stationType) => stationType switch
    {
        0x00 => "Lenz LZ100/LZV100",
        0x01 => "Lenz LH200",
        0x02 => "Lenz Compact / Atlas Commander",
        0x04 => "Roco LokMaus II",
        0x07 => "LDH35",
        0x10 => "Roco multiMAUS",
        0x12 => "Roco z21",
        _ => "command station type 0x" + stationType.ToString("X2"),
    };

    /// <summary>
    /// The nibble.nibble version string, or empty before the station has
    /// reported one.
    /// </summary>
    internal static string VersionName(int version) =>
        version > 0 ? $"{(version >> 4) & 0x0F}.{version & 0x0F}" : "";
}
