namespace NorraTia.Domain.Enums.RenvaTor;

/// <summary>
/// Only Compatible allows a couple; every other value names the reason it is refused.
/// </summary>
public enum CoupleEligibilityStatus
{
    Compatible,
    BlockedByReservation,
    BlockedByAuthority,
    NotCoLocated,
    OrientationMismatch,
    ForeignTrainNeedsResolution,
    AlreadySeparated,
    TrainNotFound,
    SessionUnavailable,
    /// <summary>The two trains stand side by side on parallel track, so no way joins their ends.</summary>
    Parallel,
    /// <summary>No single line joins the two trains' ends.</summary>
    NotOnLine,
}

/// <summary>
/// Physical-check warning codes the platform catalog (Compatibility) uses and the
/// coupling check surfaces. Lives in the Domain so the pure readiness model can carry them without a
/// Runtime dependency (reasons: CONFIG-CC-CPL-READINESS-EVAL).
/// </summary>
public enum CoupleWarningCode
{
    /// <summary>
    /// The Unknown codes mean the data is missing, not that the stock is incompatible.
    /// </summary>
    CouplerUnknown,
    CouplerMismatch,
    EotBlocksRemovable,
    EotBlocksPermanent,
    EotUnknown,
    BrakeMismatch,
    BrakeUnknown,
}
