namespace RenvaTor.Runtime.Contracts;

/// <summary>
///     The four accessory addresses LocoNet's own "Stationary Interrogate Command" answers, and which no turnout or
///     signal may be placed on.
/// </summary>
public static class LocoNetReservedTurnoutAddresses
{
    /// <summary>
    /// First and Last form an inclusive range of four addresses (1020 - 1017 + 1 = 4), which
    /// IsReserved and the wording of Sentence both rely on.
    /// </summary>
    public const int First = 1017;
    public const int Last = 1020;

    /// <summary>The machine-readable reason a write is refused for, as a track-plan diagnostic carries it.</summary>
    public const string Reason = "turnout_address_reserved_for_interrogation";

    /// <summary>
    /// The person-facing wording that goes with Reason.
    /// </summary>
    public const string Sentence =
        "Accessory addresses 1017 to 1020 are reserved on a LocoNet bus: RenvaTor asks the bus for its "
        + "status on those addresses after an interface connects, when track power comes back, and when you press "
        + "Request status, so a turnout or an accessory-driven signal authored here would be thrown by every one of "
        + "those sweeps with nobody asking it to move. LocoNet 1.2D Developer's Edition, "
        + "\"Stationary Interrogate Command\" (p22) over the OPC_SW_REQ field layout (p10). Give the turnout or "
        + "signal an address outside 1017-1020, or move it to a non-LocoNet bus.";

    /// <summary>
    /// A null address is never reserved. Both bounds are inclusive, so 1017 and 1020 are refused
    /// while 1016 and 1021 pass.
    /// </summary>
    public static bool IsReserved(int? address) =>
        address is { } value && value is >= First and <= Last;

    /// <summary>Whether <paramref name="driverType" /> names a LocoNet bus, base or BDL.</summary>
    public static bool IsLocoNetBus(string? driverType) =>
        HardwareConnectionCapabilities.Find(driverType)?.DriverType is "LOCONET" or "LOCONET_BDL";

    /// <summary>Whether any of <paramref name="driverTypes" /> names a LocoNet bus.</summary>
    public static bool AnyLocoNetBus(IEnumerable<string?>? driverTypes) =>
        driverTypes?.Any(IsLocoNetBus) == true;
}
