/*
 * Immutable record carrying the flags and two CouplingFace values for a primary and a secondary
 * party; equality compares every field.
 */
namespace NorraTia.Domain.RenvaTor.Coupling;

/// <summary>
/// PermanentEotHardBlocks defaults to false, so callers may omit it.
/// </summary>
public sealed record CouplingFacts(
    bool PrimaryFound,
    bool SecondaryFound,
    bool PrimaryAtMeet,
    bool SecondaryAtMeet,
    bool MeetHeldByThirdTrain,
    bool MeetAuthorityHeldByThirdTrain,
    bool SameFacing,
    bool SecondaryIsSeparatedSet,
    CouplingFace PrimaryFace,
    CouplingFace SecondaryFace,
    bool PermanentEotHardBlocks = false);
