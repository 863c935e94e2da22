namespace RenvaTor.Runtime.Core.Realtime;

/// <summary>Connection state of the ops mirror's hub client.</summary>
internal enum OpsHubConnectionState
{
    /// <summary>
    /// Error is separate from Disconnected so that a failure stays visible to callers.
    /// </summary>
    Disconnected,
    Negotiating,
    Connecting,
    Connected,
    Reconnecting,
    Error,
}
