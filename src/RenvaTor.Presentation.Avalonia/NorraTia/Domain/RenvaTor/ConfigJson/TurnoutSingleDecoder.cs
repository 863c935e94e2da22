using System;
using System.Linq;

namespace NorraTia.Domain.RenvaTor.ConfigJson;

/// <summary>Single Digital NMRA decoder for an ordinary two-way turnout: selectable
/// 0-31 normal, left-route, and right-route aspects. <c>Addressing</c> is
/// <c>alternate</c> (default) or <c>nmra</c> for an individual 1-2043 address.</summary>
public sealed class TurnoutSingleDecoder
{
    public const string Alternate = "alternate";
    public const string Nmra = "nmra";
    public const int MaximumAspect = 31;
    public const int MaximumAddressOffset = 8;
    public const int MaximumAddress = 2044;
    public const int MaximumNmraAddress = 2043;
    public const string AspectsInvalid = "turnout_single_decoder_aspects_invalid";
    public const string AddressingInvalid = "turnout_single_decoder_addressing_invalid";
    public const string AddressInvalid = "turnout_single_decoder_address_invalid";

    public TurnoutSingleDecoderAspects Aspects { get; set; } = new();

    public string Addressing { get; set; } = Alternate;

    /// <summary>Adjustment added to the address before range checking.
    /// Valid range -8..8.</summary>
    public int AddressOffset { get; set; } = 0;

    /// <summary>Runtime-applicable compatibility default.</summary>
    public static TurnoutSingleDecoder Default() => new();

    /// <summary>First data-only refusal for this profile, or null when valid.</summary>
    public static string? Refusal(TurnoutSingleDecoder? decoder, int? address)
    {
        var aspects = decoder?.Aspects;
        // A null decoder or aspect set fails here. Any aspect outside 0..31 also fails, as do two
        // aspects sharing a value. Past this check the decoder is non-null.
        if (aspects is null
            || new[] { aspects.Normal, aspects.Left, aspects.Right }.Any(value => value < 0 || value > MaximumAspect)
            || aspects.Normal == aspects.Left
            || aspects.Normal == aspects.Right
            || aspects.Left == aspects.Right)
            return AspectsInvalid;
        // The token match is case-sensitive, so "NMRA" is refused. An offset beyond ±8 is refused
        // too.
        if (decoder?.Addressing != Alternate && decoder?.Addressing != Nmra
            || decoder.AddressOffset < -MaximumAddressOffset || decoder.AddressOffset > MaximumAddressOffset)
            return AddressingInvalid;
        // Alternate allows up to 2044 and nmra up to 2043.
        var maximum = decoder.Addressing == Nmra ? MaximumNmraAddress : MaximumAddress;
        // The offset is added before the range check. Address 2040 with offset 5 gives 2045, which
        // both modes refuse. Address 1 with offset -1 gives 0, which is also refused. A null
        // address always fails.
        if (address is not { } value || value + decoder.AddressOffset is < 1 || value + decoder.AddressOffset > maximum)
            return AddressInvalid;
        return null;
    }
}

/// <summary>App-owned selectable aspects; equality duplicates are rejected.</summary>
public sealed class TurnoutSingleDecoderAspects
{
    public int Normal { get; set; } = 0;

    public int Left { get; set; } = 1;

    public int Right { get; set; } = 2;
}
