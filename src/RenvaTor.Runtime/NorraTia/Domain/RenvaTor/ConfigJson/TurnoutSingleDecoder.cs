namespace NorraTia.Domain.RenvaTor.ConfigJson;

/// <summary>The servo addressing and output aspects for one single
/// decoder turnout.</summary>
/// <remarks>
/// A decoder is not the two-lead machine <see cref="TurnoutStateOutputs"/> declares:
/// it is one accessory address plus an offset, and three distinct output states.
/// </remarks>
public sealed class TurnoutSingleDecoder
{
    /// <summary>Alternate addressing: one address plus an offset, range
    /// -8 through 8.</summary>
    public const string Alternate = "alternate";

    /// <summary>NMRA addressing, reachable only by the operator's explicit choice.</summary>
    public const string Nmra = "nmra";

    /// <summary>Aspect numbers are 0 through this, and the three assignments must
    /// be distinct.</summary>
    public const int MaximumAspect = 31;

    /// <summary>Address offsets run from minus this through this.</summary>
    public const int MaximumAddressOffset = 8;

    /// <summary>Accessory addresses run 1 through this.</summary>
    public const int MaximumAddress = 2044;

    /// <summary>The highest usable address under NMRA addressing — one below the
    /// shared maximum.</summary>
    public const int MaximumNmraAddress = 2043;

    /// <summary>The aspects are out of range or not distinct.</summary>
    public const string AspectsInvalid = "turnout_single_decoder_aspects_invalid";

    /// <summary>The addressing is neither spelling, or the offset is out of range.</summary>
    public const string AddressingInvalid = "turnout_single_decoder_addressing_invalid";

    /// <summary>The address plus its offset is missing or out of range.</summary>
    public const string AddressInvalid = "turnout_single_decoder_address_invalid";

    /// <summary>The offset added to the accessory address, -8 through 8.</summary>
    public int AddressOffset { get; set; }

    /// <summary>The three output states of this decoder.</summary>
    public TurnoutSingleDecoderAspects Aspects { get; set; } = new();

    /// <summary>The servo addressing, <see cref="Alternate"/> or
    /// <see cref="Nmra"/> — never a third spelling, and the standard choice where
    /// nobody declares one.</summary>
    public string Addressing { get; set; } = Alternate;

    /// <summary>A decoder with the default aspects and alternate addressing.</summary>
    public static TurnoutSingleDecoder Default() => new();

    /// <summary>Why <paramref name="decoder"/> cannot be written for a turnout whose
    /// accessory address is <paramref name="address"/>, or null where it can.</summary>
    public static string? Refusal(TurnoutSingleDecoder? decoder, int? address)
    {
        // A null decoder reports AspectsInvalid first, so the later dereference of decoder is
        // reached only when it is non-null.
        var aspects = decoder?.Aspects;
        // Aspects must be distinct: the defaults 0, 1 and 2 pass, while 3, 3 and 5 are refused.
        if (aspects is null
            || new[] { aspects.Normal, aspects.Left, aspects.Right }.Any(v => v is < 0 or > MaximumAspect)
            || aspects.Normal == aspects.Left || aspects.Normal == aspects.Right
            || aspects.Left == aspects.Right)
        {
            return AspectsInvalid;
        }

        // The maximum is picked before the spelling is checked, but an unknown spelling returns
        // AddressingInvalid before the maximum is used.
        var maximum = decoder!.Addressing == Nmra
            ? MaximumNmraAddress
            : MaximumAddress;
        // Spellings are compared case-sensitively, so "NMRA" is refused.
        if (decoder.Addressing != Alternate && decoder.Addressing != Nmra
            || decoder.AddressOffset is < -MaximumAddressOffset or > MaximumAddressOffset)
        {
            return AddressingInvalid;
        }

        // The check applies to the effective address: a base of 2040 with offset 4 is 2044, which
        // passes under alternate addressing but fails under NMRA, whose limit is 2043.
        if (address is not int basis
            || basis + decoder.AddressOffset < 1
            || basis + decoder.AddressOffset > maximum)
        {
            return AddressInvalid;
        }

        return null;
    }
}

/// <summary>The three output states of a single decoder turnout, named by
/// position.</summary>
public sealed class TurnoutSingleDecoderAspects
{
    /// <summary>The normal aspect, 0 unless declared otherwise.</summary>
    public int Normal { get; set; }

    /// <summary>
    /// The left aspect, 1 unless declared otherwise.
    /// </summary>
    public int Left { get; set; } = 1;

    /// <summary>
    /// The right aspect, 2 unless declared otherwise.
    /// </summary>
    public int Right { get; set; } = 2;
}
