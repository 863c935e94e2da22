/*
 * Defines the request and response contracts for the simulation inspection endpoint: the finding,
 * protection and snapshot records a client reads, plus the route, action names, size caps and
 * allowed focus and severity values. ValidCommand checks an incoming command against these lists
 * and passes any command text to ValidText, so changing a list or cap here changes which commands
 * pass.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Each report is paired with its sequence number; the resolution and reinspection pairs are
/// nullable.
/// </summary>
public sealed record SimulationInspectionFinding(
    Guid FindingId,
    Guid InspectionId,
    Guid RollingStockId,
    string Focus,
    string Severity,
    string Report,
    string Status,
    long ReportSequence,
    string? ResolutionReport,
    long? ResolutionSequence,
    string? ReinspectionReport,
    long? ReinspectionSequence);

/// <summary>
/// Links one inspection to a train, its owning operator and the equipment ids covered, along with
/// the sequence at which it was applied.
/// </summary>
public sealed record SimulationInspectionProtection(
    Guid InspectionId,
    Guid TrainId,
    Guid OwnerOperatorId,
    ImmutableArray<Guid> EquipmentIds,
    long AppliedSequence);

/// <summary>
/// Carries both Revision and SavedRevision, alongside the works, findings and protections, a create
/// permission with its reason, and nullable movement and departure refusals.
/// </summary>
public sealed record SimulationInspectionSnapshot(
    Guid SessionId,
    Guid TrainId,
    long Revision,
    long SavedRevision,
    ImmutableArray<SimulationConductorEquipment> Equipment,
    ImmutableArray<SimulationInspectionWork> Work,
    ImmutableArray<SimulationInspectionFinding> Findings,
    ImmutableArray<SimulationInspectionProtection> Protections,
    bool CanCreate,
    string? CreateReason,
    string? MovementRefusal,
    string? DepartureRefusal);

public static class SimulationInspectionProtocol
{
    public const string Path = "/api/v1/simulation-session/inspection";
    /// <summary>
    /// Read and create are the only actions a command may send without an inspection id; a null
    /// InspectionId still passes the Guid.Empty comparison in ValidCommand, so a claim without one
    /// fails only on the later action check.
    /// </summary>
    public const string ReadAction = "read";
    public const string CreateAction = "create";
    public const string ClaimAction = "claim";
    public const string ReleaseAction = "release";
    public const string ProtectAction = "protect";
    public const string ReleaseProtectionAction = "release-protection";
    public const string FocusAction = "focus";
    public const string ObserveAction = "observe";
    public const string RecordResolutionAction = "record-resolution";
    public const string ReinspectAction = "reinspect";
    public const string CompleteAction = "complete";
    /// <summary>
    /// MaximumTextLength is the limit ValidText enforces.
    /// </summary>
    public const int MaximumWorks = 32;
    public const int MaximumFindings = 128;
    public const int MaximumEvents = 512;
    public const int MaximumTextLength = 512;

    /// <summary>
    /// Contains uses default string equality, which is ordinal and case-sensitive, so "brakes" is
    /// rejected while "Brakes" passes.
    /// </summary>
    public static ImmutableArray<string> Focuses { get; } = ImmutableArray.Create(
        "Full",
        "Brakes",
        "Wheels",
        "Couplers",
        "Body",
        "LoadSecurement",
        "HazmatPlacard",
        "AirHose");

    public static ImmutableArray<string> Severities { get; } = ImmutableArray.Create(
        "Minor",
        "Moderate",
        "Critical",
        "Emergency");

    /// <summary>
    /// Accepts only non-blank text of at most MaximumTextLength UTF-16 code units, so a surrogate
    /// pair counts as two. Null, empty and whitespace-only input are rejected.
    /// </summary>
    /// <summary>
    /// A command names a known action, its session and train; ids that are given are non-empty,
    /// focus and severity come from their lists and text is valid text. Every action but read
    /// and create names its inspection, and focus names a focus.
    /// </summary>
    public static bool ValidCommand(SimulationInspectionCommand? command) =>
        command is not null && command.SessionId != Guid.Empty && command.TrainId != Guid.Empty &&
        command.ExpectedRevision >= 0 &&
        command.Action is ReadAction or CreateAction or ClaimAction or ReleaseAction or ProtectAction
            or ReleaseProtectionAction or FocusAction or ObserveAction or RecordResolutionAction
            or ReinspectAction or CompleteAction &&
        command.InspectionId != Guid.Empty && command.CarId != Guid.Empty && command.FindingId != Guid.Empty &&
        command.AssignmentGeneration is null or >= 0 &&
        (command.Focus is null || Focuses.Contains(command.Focus)) &&
        (command.Severity is null || Severities.Contains(command.Severity)) &&
        (command.Text is null || ValidText(command.Text)) &&
        (command.Action is ReadAction or CreateAction || command.InspectionId is not null) &&
        (command.Action != FocusAction || command.Focus is not null);

    public static bool ValidText(string? text) => !string.IsNullOrWhiteSpace(text)
        && text.Length <= MaximumTextLength
        && text == text.Trim()
        && !text.Any(character => char.IsControl(character)
            && character is not '\n' and not '\r' and not '\t');
}
