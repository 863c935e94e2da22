namespace NorraTia.App.Services;

/// <summary>
/// One piece of hardware a learn session observed: where and as what it was seen, its canonical
/// address and whether it can be saved, and how sure and how often it was observed.
/// </summary>
public sealed record HardwareLearnCandidate(
    Guid ConnectionId,
    string ProtocolId,
    string Kind,
    string ProtocolAddress,
    string CanonicalAddress,
    string CanonicalAddressStatus,
    bool Persistable,
    double Confidence,
    DateTimeOffset FirstObservedAt,
    DateTimeOffset LastObservedAt,
    int ObservationCount,
    IReadOnlyList<string> EvidenceSources);
