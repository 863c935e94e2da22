/*
 * Records carrying a chosen operating territory with the source of each choice, and a package
 * inspection paired with optional crew authority inspection.
 */
namespace RenvaTor.Runtime.Core;
using System.Collections.Immutable;

internal sealed record OperatingTerritorySelection(
    Guid? DivisionId,
    Guid? SubdivisionId,
    string SignalingSystemCode,
    SignalSystemSelectionSource RulebookSource,
    string MethodOfOperationCode,
    SignalSystemSelectionSource MethodSource,
    string? RefusalReason = null);

public sealed record PackageAdmissionInspection(
    PackageInspection Package,
    CrewAuthorityInspection? Crew)
{
    /// <summary>
    /// True only when crew inspection exists and reports formal evidence; a null Crew yields false.
    /// </summary>
    public bool HasFormalCrewEvidence =>
        Crew?.IsFormalCrewEvidence == true;
}
