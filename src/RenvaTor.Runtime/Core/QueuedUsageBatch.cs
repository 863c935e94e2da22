/*
 * Queued usage-facts batch payload with its SHA-256 text; derives the session usage-facts endpoint
 * and a log string listing only batch, session and change IDs.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record QueuedUsageBatch(
    Guid BatchId,
    Guid SessionId,
    Guid ChangeId,
    string Payload,
    string PayloadSha256)
{
    internal string Endpoint => $"/api/rc/sessions/{this.SessionId:D}/usage-facts";

    public override string ToString() => $"Usage batch {this.BatchId:D}, session {this.SessionId:D}, change {this.ChangeId:D}";
}
