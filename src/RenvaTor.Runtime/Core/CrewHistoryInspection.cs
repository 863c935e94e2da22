/*
 * Carries one inspected crew history record; only an OperatingSession richness, matched
 * case-insensitively, counts as formal crew evidence.
 */
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal sealed record CrewHistoryInspection(Guid SigningInstallId, bool LocallyAnchored, string SessionRichness, JsonElement State, Guid? CompletedSessionId = null)
{
    public bool IsFormalCrewEvidence => string.Equals(SessionRichness, "OperatingSession", StringComparison.OrdinalIgnoreCase);
}
