using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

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

public sealed record SimulationInspectionProtection(
    Guid InspectionId,
    Guid TrainId,
    Guid OwnerOperatorId,
    ImmutableArray<Guid> EquipmentIds,
    long AppliedSequence);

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
    public const int MaximumWorks = 32;
    public const int MaximumFindings = 128;
    public const int MaximumEvents = 512;
    public const int MaximumTextLength = 512;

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
    public static bool ValidText(string? text) => !string.IsNullOrWhiteSpace(text)
        && text.Length <= MaximumTextLength
        && text == text.Trim()
        && !text.Any(character => char.IsControl(character)
            && character is not '\n' and not '\r' and not '\t');
}
