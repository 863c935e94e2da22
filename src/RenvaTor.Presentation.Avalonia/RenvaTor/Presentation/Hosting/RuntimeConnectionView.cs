/*
 * Immutable snapshot of a runtime connection's generation, phase, endpoint and failure reason.
 */
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Hosting;

public sealed record RuntimeConnectionView(long Generation, RuntimeConnectionPhase Phase, RuntimeProcessEndpoint? Endpoint, string FailureReason);
