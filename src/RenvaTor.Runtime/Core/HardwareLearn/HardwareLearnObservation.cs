/*
 * One learned hardware sighting on a connection, with its address, confidence and evidence text.
 */
namespace RenvaTor.Runtime.Core.HardwareLearn;

internal sealed record HardwareLearnObservation(
    Guid ConnectionId,
    HardwareLearnCandidateKind Kind,
    string ProtocolAddress,
    double Confidence,
    string EvidenceSource);
