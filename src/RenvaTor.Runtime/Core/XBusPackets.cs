using System;
using System.Runtime.InteropServices;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// XpressNet packets shared by the Z21 and Lenz front ends, which wrap these
/// packets in different envelopes.
/// </summary>
internal static class XBusPackets
{
    internal const byte StatusGroup = 0x21;
    internal const byte StatusRequest = 0x24;
    internal const byte VersionRequest = 0x21;

    internal const byte PowerOff = 0x80;
    internal const byte PowerOn = 0x81;
    internal const byte SetStop = 0x80;

    internal const byte Broadcast = 0x61;
    internal const byte BroadcastPowerOff = 0x00;
    internal const byte BroadcastPowerOn = 0x01;
    internal const byte BroadcastProgrammingMode = 0x02;
    internal const byte BroadcastTransferError = 0x80;
    internal const byte BroadcastBusy = 0x81;
    internal const byte BroadcastUnknownCommand = 0x82;
    internal const byte BroadcastShortCircuit = 0x08;

    internal const byte Stopped = 0x81;
    internal const byte StoppedDb0 = 0x00;

    internal const byte StatusResponse = 0x62;
    internal const byte StatusResponseDb0 = 0x22;

    internal const byte LocomotiveGroup = 0xE3;
    internal const byte LocomotiveCommand = 0xE4;
    internal const byte Drive14 = 0x10;
    internal const byte Drive27 = 0x11;
    internal const byte Drive28 = 0x12;
    internal const byte Drive128 = 0x13;
    internal const byte LocomotiveEmergencyStop = 0x92;

    internal const int MinimumLocomotiveAddress = 1;
    internal const int MaximumLocomotiveAddress = 9999;
    internal const int LenzLongAddressThreshold = 100;
    internal const int Z21LongAddressThreshold = 128;

    internal const int MinimumCv = 1;
    internal const int MaximumCv = 1024;

    internal const int MinimumAccessoryAddress = 1;

    /// <summary>
    /// XOR checksum over a packet; a complete frame including its checksum byte
    /// XORs to zero.
    /// </summary>
    internal static byte Checksum(ReadOnlySpan<byte> message)
    {
        // An empty message yields 0, so a frame made only of its checksum byte 0 also checks as
        // valid.
        byte checksum = 0;
        foreach (byte value in message)
        {
            checksum ^= value;
        }

        return checksum;
    }

    /// <summary>
    /// Length in bytes of an XpressNet frame, given its header byte: the low
    /// nibble is the number of data bytes, plus the header and checksum bytes.
    /// </summary>
    internal static int FrameLength(byte header) => (header & 0x0F) + 2;

    /// <summary>
    /// Addresses below the threshold send a zero high byte. Above it, the top two bits 0xC0 mark a
    /// long address. Example: 3000 (0x0BB8) gives 0xCB, 0xB8, while 50 gives 0x00, 0x32.
    /// </summary>
    internal static byte AddressHigh(int address, int longAddressThreshold) =>
        (byte)(address < longAddressThreshold ? 0 : ((address >> 8) & 0x3F) | 0xC0);

    /// <summary>
    /// Only the low eight bits are kept; the high bits travel in AddressHigh.
    /// </summary>
    internal static byte AddressLow(int address) => (byte)(address & 0xFF);

    /// <summary>Read a locomotive address from its packed two-byte form.</summary>
    internal static int ReadAddress(byte high, byte low) =>
        high != 0 ? ((high & 0x3F) << 8) | low : low;

    /// <summary>
    /// Speed byte of a Drive128 packet from a 0..127 step count: the high bit
    /// gives the travel direction.
    /// </summary>
    internal static byte SpeedByte(int speed128, bool forward) =>
        (byte)(Math.Clamp(speed128, 0, 127) | (forward ? Z21LongAddressThreshold : 0));

    /// <summary>
    /// Speed-step mode (DCC 14/27/28/128 steps) from the identifier byte,
    /// held in its low three bits.
    /// </summary>
    internal static int SpeedSteps(byte kennung) => kennung & 0x07;

    /// <summary>
    /// Busy flag of the identifier byte.
    /// </summary>
    internal static bool IsBusy(byte kennung) => (kennung & 0x08) != 0;

    /// <summary>
    /// Raw speed byte to a 0..127 step (0 stop, 1 emergency stop, 2..127 driving
    /// steps), converting 14/27/28-step modes to the common 128-step scale.
    /// </summary>
    internal static int ReadSpeed(byte speedByte, int speedSteps)
    {
        // Bit 7 is the direction and is dropped here, so the result never depends on it.
        int raw = speedByte & 0x7F;
        switch (speedSteps)
        {
            case 4: // 128-step
                return raw;
            // Only the low nibble counts; steps 0 and 1 are stop and emergency stop, and driving
            // starts at nibble 2.
            case 0: // 14-step
                int step14 = raw & 0x0F;
                return step14 switch { 0 => 0, 1 => 1, _ => Scale(step14 - 1, 14) };
            case 1: // 27-step
            case 2: // 28-step
                // The 28-step speed is split: the nibble carries the coarse step and bit 4 the
                // half step. Example: 0x02 gives step 1, 0x12 gives step 2, and 0x1F gives step
                // 28.
                int step28 = raw & 0x0F;
                if (step28 <= 1)
                {
                    // Bit 4 is ignored here, so 0x10 still reads as stop.
                    return raw & 0x01; // stop (0) or emergency stop (1)
                }

                int steps = speedSteps == 1 ? 27 : 28;
                int step = (step28 - 2) * 2 + 1 + ((raw & 0x10) != 0 ? 1 : 0);
                return Scale(step, steps);
            // Unknown modes pass the raw value through unscaled.
            default:
                return raw;
        }
    }

    /// <summary>
    /// Maps step 1..steps onto 2..127 with rounding. Example: step 13 of 14 gives (1638 + 7) / 14 +
    /// 1 = 118, and step 28 of 28 gives 127.
    /// </summary>
    private static int Scale(int step, int steps) => ((step * 126) + (steps / 2)) / steps + 1;

    /// <summary>
    /// Functions F0..F4 from a function-status byte, mapped to bits 0..4.
    /// </summary>
    internal static uint Group1Functions(byte bits)
    {
        uint result = 0;
        // F0 sits in bit 4 of the input but is moved to bit 0, so F1..F4 follow in order.
        if ((bits & 0x10) != 0) { result |= 1 << 0; } // F0
        if ((bits & 0x01) != 0) { result |= 1 << 1; } // F1
        if ((bits & 0x02) != 0) { result |= 1 << 2; } // F2
        if ((bits & 0x04) != 0) { result |= 1 << 3; } // F3
        if ((bits & 0x08) != 0) { result |= 1 << 4; } // F4
        return result;
    }

    /// <summary>
    /// Bit of a function within its function-status group.
    /// </summary>
    internal static byte OrderedBit(int function, int firstFunction) =>
        (byte)(1 << (function - firstFunction));

    internal static byte[] Status() => [StatusGroup, StatusRequest];

    internal static byte[] Power(bool on) => [StatusGroup, on ? PowerOn : PowerOff];

    internal static byte[] EmergencyStopAll() => [SetStop];

    /// <summary>
    /// Drive128 speed command for a locomotive: speed 0..127 steps (0 stop, 1
    /// emergency stop, 2..127 driving) and travel direction.
    /// </summary>
    internal static byte[] Speed(int address, int speed128, bool forward, int longAddressThreshold)
    {
        // Out-of-range input returns null rather than throwing, so every caller must check for
        // null before sending.
        if (address is < MinimumLocomotiveAddress or > MaximumLocomotiveAddress
            || speed128 is < 0 or > Z21LongAddressThreshold)
        {
            return null;
        }

        return [LocomotiveCommand, Drive128, AddressHigh(address, longAddressThreshold), AddressLow(address), SpeedByte(speed128, forward)];
    }

    /// <summary>
    /// Emergency stop for one locomotive.
    /// </summary>
    internal static byte[] EmergencyStop(int address, int longAddressThreshold)
    {
        if (address is < MinimumLocomotiveAddress or > MaximumLocomotiveAddress)
        {
            return null;
        }

        // The same value as LocomotiveEmergencyStop, with no Drive128 identifier byte, so this
        // frame is one byte shorter than a speed command.
        return [0x92, AddressHigh(address, longAddressThreshold), AddressLow(address)];
    }

    /// <summary>
    /// Z21 emergency stop for one locomotive — Drive128 with speed raw 1.
    /// </summary>
    internal static byte[] EmergencyStopByDrive(int address, int longAddressThreshold)
    {
        if (address is < MinimumLocomotiveAddress or > MaximumLocomotiveAddress)
        {
            return null;
        }

        // A raw speed byte of 1 is emergency stop with the direction bit clear. This packet
        // therefore does not keep the current direction.
        return [LocomotiveCommand, Drive128, AddressHigh(address, longAddressThreshold), AddressLow(address), 0x01];
    }
}
