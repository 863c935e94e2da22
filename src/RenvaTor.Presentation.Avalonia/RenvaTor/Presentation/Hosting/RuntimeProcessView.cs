namespace RenvaTor.Presentation.Hosting;

/// <summary>
/// The supervisor's process as last seen: its launch generation, phase, the endpoint while it is
/// ready, and why it failed or exited.
/// </summary>
public sealed record RuntimeProcessView(long Generation, RuntimeProcessPhase Phase, RuntimeProcessEndpoint? Endpoint, string? FailureReason);
