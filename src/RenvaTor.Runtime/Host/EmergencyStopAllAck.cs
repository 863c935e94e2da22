namespace RenvaTor.Runtime.Host;

/// <summary>
/// The phone's stop-all answer: whether the layout-wide stop was taken, and the refusal reason
/// when it was not. A stop is never an authorization failure, so it has its own shape.
/// </summary>
internal sealed record EmergencyStopAllAck(bool Accepted, string? Reason);
