/*
 * Holds the immutable records for a finished session's data and a switch cell's throw counts.
 */
namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record OrganizationFinalSession(
    LocalPackageSession Session,
    SessionStatisticsState Statistics,
    string ResultsJson)
{
    /// <summary>
    /// Only the session id is printed, so log output never includes ResultsJson.
    /// </summary>
    public override string ToString() =>
        $"OrganizationFinalSession {{ SessionId = {Session.OpsSessionId}, Results = [redacted] }}";
}

internal sealed record OrganizationSwitchThrowCount(
    Guid LayoutId,
    Guid SwitchCellId,
    Guid? GraphNodeId,
    long Throws,
    DateTimeOffset? LastThrownAtUtc,
    long ReportedThrows,
    string LastReason)
{
    /// <summary>
    /// For example, Throws 5 with ReportedThrows 3 is unreported, and 5 with 5 is not.
    /// </summary>
    internal bool Unreported => Throws > ReportedThrows;
}
