namespace NorraTia.App.Services;

// The yard read models of YardSnapshot and YardTrackDetail, with the members the Yardmaster screen reads.

/// <summary>A yard's headline figures.</summary>
public sealed record YardOverview(
    Guid YardLocationId,
    string YardName,
    string YardType,
    int TrackCount,
    decimal UtilizationPercent,
    int CurrentCarCount,
    int TotalCarCapacity,
    int TracksNearCapacity,
    int CarsToClassify,
    int InboundTrainCount,
    int OutboundTrainCount);

/// <summary>How full one yard track is.</summary>
public sealed record YardTrackOccupancy(Guid TrackId, string TrackName);

/// <summary>One car in the yard and the track it stands on.</summary>
public sealed record YardCar(string TrackName);

/// <summary>One cut of cars waiting to be classified.</summary>
public sealed record YardClassificationCut(string TrackName);

/// <summary>One train arriving at or departing from the yard.</summary>
public sealed record YardTrain(string TrainName);

/// <summary>The yard's arriving and departing trains.</summary>
public sealed record YardInboundOutbound(IReadOnlyList<YardTrain> Inbound, IReadOnlyList<YardTrain> Outbound);
