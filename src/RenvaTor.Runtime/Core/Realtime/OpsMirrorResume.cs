namespace RenvaTor.Runtime.Core.Realtime;

/// <summary>
/// How an envelope received at a stream position resumes, given this connection's recorded
/// resume position (reasons: CONFIG-CC-SHADOW-CLOUD-02 "resumes with last position + 1").
/// </summary>
internal enum OpsMirrorResume
{
    /// <summary><c>streamPosition == lastSeen + 1</c> - the next expected live envelope.</summary>
    Live,

    /// <summary><c>streamPosition &lt;= lastSeen</c> - already displayed, ignored.</summary>
    Replay,

    /// <summary><c>streamPosition &gt; lastSeen + 1</c> - this client missed envelopes across a reconnect
    /// (or was very far behind the sink's retention horizon); the cloud's own unified projection is the
    /// sole replay source, so this cursor resets to that envelope rather than guessing what was missed.</summary>
    GapReset,
}
