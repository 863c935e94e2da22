/*
 * Ops connection states, plus the authority composition policy: projected by the server or owned
 * by the local engine.
 */
using System.Text.Json;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.Services;

public enum OpsConnectionState
{
    Disconnected,
    Connecting,
    LocalConnected,
    Connected,
    WaitingForAdmission,
    Reconnecting,
    AuthorityLost
}

public enum OpsAuthorityCompositionPolicy
{
    ServerProjected,
    LocalEngineOwner
}
