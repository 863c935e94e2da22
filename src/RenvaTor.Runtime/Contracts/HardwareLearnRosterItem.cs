namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// One rolling-stock row of the layout's roster as hardware learn offers it. Decoder family and
/// model are null when unset, and ActiveConsistId is null when the item is in no consist.
/// </summary>
public sealed record HardwareLearnRosterItem(
    Guid Id,
    string Name,
    string RoadName,
    string RoadNumber,
    int DccAddress,
    string RollingStockType,
    string Scale,
    string? DecoderFamily,
    string? DecoderModel,
    double OdometerMiles,
    bool HasSpeedProfile,
    bool HasPhoto,
    Guid? ActiveConsistId);
