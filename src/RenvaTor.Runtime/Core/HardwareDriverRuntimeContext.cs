using RenvaTor.Runtime.Core.HardwareLearn;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// What a driver factory in <see cref="HardwareDriverRuntimes"/> builds one connection's runtime
/// from: the connection's identity and open transport, the feedback store and output authority it
/// reports into and writes through, its endpoint, its clock and the learn relay it feeds.
/// </summary>
internal sealed record HardwareDriverRuntimeContext(
    Guid ConnectionId,
    IHardwareTransport Transport,
    SensorFeedbackStore Feedback,
    HardwareOutputAuthority Authority,
    HardwareTransportEndpoint Endpoint,
    TimeProvider? Clock = null,
    HardwareLearnObservationRelay? Observations = null);
