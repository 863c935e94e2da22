/*
 * Queued session statistics payload with its SHA-256 text; builds its session stats endpoint and a
 * log string that leaves out the payload.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record QueuedSessionStatistics(Guid SessionId, Guid ChangeId, string Payload, string PayloadSha256)
{
    internal string Endpoint => $"/api/rc/sessions/{this.SessionId:D}/stats";

    public override string ToString() => $"Session statistics {this.SessionId:D}, change {this.ChangeId:D}";
}
