using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>Agent-local view of a crew package's authority and validated state.</summary>
public sealed record CrewAuthorityInspection(
    Guid LocalInstallId,
    bool LocallyAnchored,
    string SessionRichness,
    JsonElement State,
    Guid? CompletedSessionId = null)
{
    /// <summary>Whether the session richness is OperatingSession.</summary>
    public bool IsFormalCrewEvidence =>
        string.Equals(SessionRichness, "OperatingSession", StringComparison.OrdinalIgnoreCase);
}
