/*
 * Records pair runtime objects with display names for choice lists, and build labels for a decoder
 * contested by another connection.
 */
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed record PhysicalScheduleRunChoice(PhysicalScheduleRun Source, string Name);
public sealed record PhysicalRouteTrainOption(
    string Name,
    PhysicalControlTrain? Train)
{
    /// <summary>
    /// Shared entry for the empty choice; IsUnassigned tests for a null Train, not identity with
    /// this instance.
    /// </summary>
    public static PhysicalRouteTrainOption Unassigned { get; }
        = new("No train assigned", null);
    public bool IsUnassigned => Train is null;
}

public sealed record HostedPhoneChoice(PhysicalHostedTurnoutClient Source, string Name);
public sealed record PhysicalCabObservationChoice(
    PhysicalCabObservation Source,
    string Name);
public sealed record PhysicalCabContestedChoice(
    Guid ConnectionId,
    int RealDccAddress,
    string ConnectionName)
{
    /// <summary>
    /// For address 3 on connection "Yard" these give "Take over decoder 3" and "Decoder 3 on Yard".
    /// </summary>
    public string TakeoverLabel => $"Take over decoder {RealDccAddress}";
    public string Name => $"Decoder {RealDccAddress} on {ConnectionName}";
}
