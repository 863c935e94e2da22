using NorraTia.Domain.RenvaTor.ConfigJson;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// One NMRA extended accessory (signal decoder) packet: the 11-bit raw address, the aspect byte, and
/// the packet bytes with their error byte last.
/// </summary>
internal sealed record NmraExtendedAccessory(int RawAddress, int Aspect, byte[] Packet)
{
    /// <summary>
    /// The packet for the decoder's own address offset and addressing, or null where the effective
    /// address or the aspect is out of range.
    /// </summary>
    internal static NmraExtendedAccessory? For(TurnoutSingleDecoder decoder, int address, int aspect) =>
        decoder is null || TurnoutSingleDecoder.Refusal(decoder, address) is not null
            ? null
            : Build(address + decoder.AddressOffset, decoder.Addressing, aspect);

    /// <summary>
    /// Alternate addressing puts accessory address 1 on raw address 4 less one (the Roco/Lenz
    /// shift); NMRA addressing puts it on raw address 4. Either way the raw address ends at 2047.
    /// </summary>
    internal static NmraExtendedAccessory? Build(int address, string addressing, int aspect)
    {
        var maximum = addressing == TurnoutSingleDecoder.Nmra
            ? TurnoutSingleDecoder.MaximumNmraAddress
            : addressing == TurnoutSingleDecoder.Alternate ? TurnoutSingleDecoder.MaximumAddress : -1;
        if (address < 1 || address > maximum || aspect is < 0 or > TurnoutSingleDecoder.MaximumAspect)
            return null;
        var raw = addressing == TurnoutSingleDecoder.Nmra ? address + 4 : address + 3;
        var first = (byte)(0x80 | ((raw >> 2) & 0x3F));
        var second = (byte)((((~raw >> 8) & 0x07) << 4) | ((raw & 0x03) << 1) | 0x01);
        var third = (byte)aspect;
        return new NmraExtendedAccessory(raw, aspect, [first, second, third, (byte)(first ^ second ^ third)]);
    }
}
