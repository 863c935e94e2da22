namespace NorraTia.App.Services;

/// <summary>
/// One yard track: identity, the spot/capacity figures, the car types it
/// accepts, and the cars parked on it.
/// </summary>
/// <param name="TrackId">The track's stable id.</param>
/// <param name="TrackName">What cabs and logs call the track.</param>
/// <param name="TrackType">The kind of track.</param>
/// <param name="Capacity">How many cars fit end to end.</param>
/// <param name="CurrentCars">Cars parked on the track now.</param>
/// <param name="AvailableSpots">Free spaces right now.</param>
/// <param name="UtilizationPercent">The track's fill, as a percent figure.</param>
/// <param name="LengthFeet">Track length in feet, when the track reports it.</param>
/// <param name="AcceptedCarTypes">Car types this track accepts.</param>
/// <param name="Cars">The cars themselves.</param>
public sealed record YardTrackDetail(Guid TrackId, string TrackName, string TrackType,
                                     int Capacity, int CurrentCars, int AvailableSpots,
                                     decimal UtilizationPercent, decimal? LengthFeet,
                                     IReadOnlyList<string> AcceptedCarTypes,
                                     IReadOnlyList<YardCar> Cars);

/// <summary>
/// One Yard state map's whole data pull: what the server knows about the yard right
/// now, in one value.
/// </summary>
/// <param name="Overview">The named-yard snapshot, null when no yard is named.</param>
/// <param name="Occupancy">Block occupancy rows.</param>
/// <param name="Inventory">Every car the server knows about, its inventory order.</param>
/// <param name="Classification">Classification cut rows.</param>
/// <param name="ArrivalDeparture">Inbound/outbound counts, null when there is no snapshot of them.</param>
public sealed record YardSnapshot(YardOverview? Overview,
                                  IReadOnlyList<YardTrackOccupancy> Occupancy,
                                  IReadOnlyList<YardCar> Inventory,
                                  IReadOnlyList<YardClassificationCut> Classification,
                                  YardInboundOutbound? ArrivalDeparture)
{
    /// <summary>True when the server named a yard.</summary>
    public bool HasYard => Overview is not null;

    /// <summary>The "the server does not name a yard yet" value: every list empty.</summary>
    public static YardSnapshot NoYard() => new(null, Array.Empty<YardTrackOccupancy>(),
                                              Array.Empty<YardCar>(), Array.Empty<YardClassificationCut>(), null);
}
