/*
 * Checks an attest-turnout dispatch command before it is accepted, and defines the record that
 * logs each manual switch report with its session, operator, role, job assignment, turnout
 * position and acceptance outcome.
 */
namespace RenvaTor.Runtime.Contracts;

/// <summary>Directed dispatcher attestation plus exact post-action field evidence for a manual switch.</summary>
public static class SimulationManualSwitchProtocol
{
    /// <summary>
    /// Valid rejects any command whose Action differs from this string.
    /// </summary>
    public const string Attest = "attest-turnout";
    public const int MaximumRequests = 128;
    public const int MaximumReports = 256;
    /// <summary>
    /// Evidence is measured in UTF-16 units, so surrogate pairs could never pass anyway.
    /// </summary>
    public const int MaximumEvidenceLength = 240;
    public const double RequestFastMinutes = 4;

    /// <summary>
    /// The command passes only with no train, a Normal or Reverse position, a non-empty request id,
    /// a known role, and evidence that is trimmed with no control or surrogate characters. A
    /// Dispatcher must omit job and generation; any other role needs both, so a Switchman with
    /// generation 0 fails.
    /// </summary>
    public static bool Valid(SimulationDispatchCommand command)
        => command.Action == Attest
        && command.TrainId is null
        && command.Position is "Normal" or "Reverse"
        && command.ManualReport is { } report
        && report.RequestId != Guid.Empty
        && report.Role is "Dispatcher" or "Engineer" or "Conductor" or "Brakeman" or "Switchman"
        && !string.IsNullOrWhiteSpace(report.Evidence)
        && report.Evidence.Length <= MaximumEvidenceLength
        && report.Evidence.Trim() == report.Evidence
        && !report.Evidence.Any(c => char.IsControl(c) || char.IsSurrogate(c))
        && (report.Role == "Dispatcher"
            ? report.JobId is null && report.AssignmentGeneration is null
            : report.JobId is not null && report.JobId != Guid.Empty && report.AssignmentGeneration is > 0);
}

public sealed record SimulationManualSwitchReport(
    long Sequence,
    Guid SessionId,
    DateTimeOffset At,
    Guid OperatorId,
    string Role,
    Guid? JobId,
    long? AssignmentGeneration,
    string TurnoutId,
    string Position,
    Guid? RequestId,
    bool Directed,
    bool Accepted,
    string Reason,
    string Evidence);
