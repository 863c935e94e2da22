using System;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// One authored indication of a signaling system, exactly as the import produced it
/// (signal-indications.sqlite, SignalIndication rows: Code + speed limits). Loaded separately
/// from the calculation model because it is interpretation metadata, not scheduling data, and
/// must never influence the calculation itself. Together with the bound
/// SignalHeadModel.IndicationCode it resolves a shown indication to its speed limit.
/// </summary>
internal sealed record SignalIndicationDefinition(
    string Code,
    int? PassengerMaxSpeedMph,
    int? FreightMaxSpeedMph)
{
    /// <summary>
    /// True when both train categories have a speed limit of zero: the indication forbids passage.
    /// </summary>
    internal bool IsStop => PassengerMaxSpeedMph == 0 && FreightMaxSpeedMph == 0;

    /// <summary>
    /// The applicable speed limit for a train category, or null when this indication
    /// imposes none (clear aspect): null combined with a non-forbidding outcome means
    /// unrestricted speed. Exact where the user's train category is known; without one
    /// the most restrictive known limit is reported (fail safe).
    /// </summary>
    internal int? MaxSpeedMph(NativeTrainType type) => type switch
    {
        NativeTrainType.Freight => FreightMaxSpeedMph,
        NativeTrainType.Passenger => PassengerMaxSpeedMph,
        _ => PassengerMaxSpeedMph is { } p
             && FreightMaxSpeedMph is { } f ? Math.Min(p, f) : PassengerMaxSpeedMph ?? FreightMaxSpeedMph
    };
}
